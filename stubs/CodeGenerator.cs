// Stand-in for the compiler's own code generators ("1500" and "llvm"), which cannot be had: it keeps
// what it is given (types, globals with their initializers, functions with their parameters and
// blocks of instructions, resolver bindings and debug info) and, when the module finishes, writes it
// all as a plain text listing, one file named after the module, into the output. It generates no code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AX.IoAbstraction.File;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using Attribute = AX.Target.Builder.Itf.Attribute;

namespace AX.Stubs
{
    public class ListingBuilder : IBuilder
    {
        private readonly IOutput m_Output;

        public ListingBuilder(string targetId, IOutput output)
        {
            TargetId = targetId;
            m_Output = output;
        }

        public string TargetId { get; }
        public SemanticVersioning.Version AbiVersion { get; } = new SemanticVersioning.Version("1.0.0");

        public IModule AddModule(in FullyQualifiedName name) => new ListingModule(name, TargetId, m_Output);
    }

    internal static class Text
    {
        public static string Of(IType type) => type?.Name.ToString() ?? "?";
        public static string Of(IValue value) => value?.ToString() ?? "?";
        public static string Of(DebugLocation l) => $"{l.SourceName}:{l.StartLine}:{l.StartColumn}-{l.EndLine}:{l.EndColumn}";
        public static string Bytes(IEnumerable<byte> bytes) => "[" + string.Join(" ", bytes.Select(b => b.ToString("X2"))) + "]";

        /// <summary>A function by its name, marked when it is not one that this generator made.</summary>
        public static string Of(IFunction function) => function is ListingFunction ? function.Name.ToString() : $"{function?.Name} (not this generator's: {function?.GetType().Name})";
    }

    internal class ListingType : IType
    {
        public ListingType(FullyQualifiedName name, string kind)
        {
            Name = name;
            Kind = kind;
        }

        public FullyQualifiedName Name { get; }
        public string Kind { get; set; }
        public List<string> Members { get; } = new List<string>();
        public override string ToString() => Kind == null ? Name.ToString() : $"type {Name} = {Kind}" + (Members.Count > 0 ? " { " + string.Join("; ", Members) + " }" : "");
    }

    internal class ListingValue : IValue, IInitializer, ILabel
    {
        private readonly string m_Text;
        public ListingValue(string text) => m_Text = text;
        public override string ToString() => m_Text;
    }

    internal class ListingModule : IModule, IFinishable, ITypeSystem
    {
        private readonly string m_TargetId;
        private readonly IOutput m_Output;
        private readonly List<ListingType> m_Types = new List<ListingType>();
        private readonly List<(string Kind, FullyQualifiedName Name, IType Type)> m_Globals = new List<(string, FullyQualifiedName, IType)>();
        private readonly Dictionary<FullyQualifiedName, IInitializer> m_Initializers = new Dictionary<FullyQualifiedName, IInitializer>();
        private readonly List<ListingFunction> m_Functions = new List<ListingFunction>();
        private readonly ListingDebugInfo m_DebugInfo;

        public ListingModule(FullyQualifiedName name, string targetId, IOutput output)
        {
            Name = name;
            m_TargetId = targetId;
            m_Output = output;
            m_DebugInfo = new ListingDebugInfo(Notes);
            foreach (var scalar in new[] { "Bool", "Byte8", "Byte16", "Byte32", "Byte64", "Int8", "Int16", "Int32", "Int64", "UInt8", "UInt16", "UInt32", "UInt64", "Float", "Double", "Char", "WChar" })
                m_Scalars[scalar] = new ListingType(scalar, null);
        }

        public FullyQualifiedName Name { get; }
        public ITypeSystem TypeSystem => this;

        /// <summary>Resolver bindings and debug info, in the order they were given.</summary>
        internal List<string> Notes { get; } = new List<string>();

        public IDebugInfoBuilder GetDebugInfoBuilder() => m_DebugInfo;
        public ICompileTimeBuilder GetCompileTimeBuilder() => null;

        private IFunction Add(string kind, FullyQualifiedName name, Parameter returnParameter, IReadOnlyList<Parameter> parameters)
        {
            var function = new ListingFunction(kind, name, returnParameter, parameters);
            m_Functions.Add(function);
            return function;
        }

        public IFunction AddEntryFunction(FullyQualifiedName name, Scheduling scheduling, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
            => Add($"{scheduling?.Kind} entry function", name, returnParameter, parameters);
        public IFunction AddEntryFunctionWithTaskConfiguration(FullyQualifiedName name, TaskConfiguration taskConfiguration, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
            => Add("task entry function", name, returnParameter, parameters);
        public IFunction AddFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
            => Add("function", name, returnParameter, parameters);
        public IFunction AddExternFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
            => Add("extern function", name, returnParameter, parameters);
        public IFunction AddPrototypeFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
            => Add("prototype function", name, returnParameter, parameters);

        private IValue Global(string kind, FullyQualifiedName name, IType type, IInitializer initializer)
        {
            m_Globals.Add((kind, name, type));
            if (initializer != null)
                m_Initializers[name] = initializer;
            return new ListingValue("@" + name);
        }

        public IValue CreateGlobalVariable(FullyQualifiedName name, IType type, GlobalMemoryArea globalMemory, Offset offset) => Global("global", name, type, null);
        public IValue CreateGlobalVariable(FullyQualifiedName name, IType type, IInitializer? initializer = null, AttributeContainer attributes = new AttributeContainer()) => Global("global", name, type, initializer);
        public IValue CreateRetentiveVariable(FullyQualifiedName name, IType type, IInitializer? initializer = null) => Global("retentive", name, type, initializer);
        public void SetVariableInitializer(FullyQualifiedName name, IInitializer initializer) => m_Initializers[name] = initializer;

        public void Finish()
        {
            var lines = new List<string> { $"module {Name} for target {m_TargetId}" };
            lines.AddRange(m_Types.Select(t => t.ToString()));
            lines.AddRange(m_Globals.Select(g => $"{g.Kind} @{g.Name} : {Text.Of(g.Type)}" + (m_Initializers.TryGetValue(g.Name, out var init) ? $" = {init}" : "")));
            lines.AddRange(Notes);
            foreach (var function in m_Functions)
                lines.AddRange(function.Lines());
            using (var writer = new StreamWriter(m_Output.CreateOrOpenStream(Name + ".lst", true, false)))
                lines.ForEach(writer.WriteLine);
        }

        //==================== type system ====================
        private readonly Dictionary<string, ListingType> m_Scalars = new Dictionary<string, ListingType>();

        public IType Bool => m_Scalars["Bool"];
        public IType Byte8 => m_Scalars["Byte8"];
        public IType Byte16 => m_Scalars["Byte16"];
        public IType Byte32 => m_Scalars["Byte32"];
        public IType Byte64 => m_Scalars["Byte64"];
        public IType Int8 => m_Scalars["Int8"];
        public IType Int16 => m_Scalars["Int16"];
        public IType Int32 => m_Scalars["Int32"];
        public IType Int64 => m_Scalars["Int64"];
        public IType UInt8 => m_Scalars["UInt8"];
        public IType UInt16 => m_Scalars["UInt16"];
        public IType UInt32 => m_Scalars["UInt32"];
        public IType UInt64 => m_Scalars["UInt64"];
        public IType Float => m_Scalars["Float"];
        public IType Double => m_Scalars["Double"];
        public IType Char => m_Scalars["Char"];
        public IType WChar => m_Scalars["WChar"];

        internal ListingType Keep(ListingType type)
        {
            if (!m_Types.Contains(type))
                m_Types.Add(type);
            return type;
        }

        public IType CreatePointerType(in FullyQualifiedName name, IType pointeeType) => Keep(new ListingType(name, "ref_to " + Text.Of(pointeeType)));
        public IType CreateStringType(FullyQualifiedName name, IType charType, uint capacity) => Keep(new ListingType(name, $"string of {Text.Of(charType)} [{capacity}]"));
        public IType CreateAliasType(FullyQualifiedName name, IType baseType) => Keep(new ListingType(name, "alias of " + Text.Of(baseType)));
        public IType CreateUnboundArrayType(FullyQualifiedName name, int dimensions, IType elementType) => Keep(new ListingType(name, $"array [{string.Join(", ", Enumerable.Repeat("*", dimensions))}] of {Text.Of(elementType)}"));
        public IStructuredTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name) => new StructuredTypeBuilder(this, name);
        public IArrayTypeBuilder CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType) => new ArrayTypeBuilder(this, name, elementType);
        public IInterfaceTypeBuilder CreateInterfaceTypeBuilder(in FullyQualifiedName name) => new InterfaceTypeBuilder(this, name);

        public void AddType(IType type)
        {
            if (type is ListingType listingType)
                Keep(listingType);
        }

        public IType GetType(in FullyQualifiedName name)
        {
            var wanted = name;
            return m_Types.FirstOrDefault(t => t.Name == wanted);
        }

        public IInitializer CreateScalarInitializer(IType type, IReadOnlyList<byte> bytes) => new ListingValue($"{Text.Of(type)} {Text.Bytes(bytes)}");
        public IInitializer CreateArrayInitializer(IType type, IEnumerable<IInitializer> elementInitializers) => new ListingValue($"{Text.Of(type)} [{string.Join(", ", elementInitializers)}]");
        public IInitializer CreateStructuredTypeInitializer(IType type, IReadOnlyList<(FullyQualifiedName name, IInitializer initializer)> memberInitializers)
            => new ListingValue($"{Text.Of(type)} ({string.Join(", ", memberInitializers.Select(m => $"{m.name} := {m.initializer}"))})");
        public IInitializer CreateReferenceInitializer(IType referenceType, IValue referencedValue) => new ListingValue($"{Text.Of(referenceType)} ref {Text.Of(referencedValue)}");
        public IInitializer CreateStringInitializer(IType stringType, byte[] initialValue) => new ListingValue($"{Text.Of(stringType)} {Text.Bytes(initialValue)}");

        private class ArrayTypeBuilder : IArrayTypeBuilder
        {
            private readonly ListingModule m_Module;
            private readonly FullyQualifiedName m_Name;
            private readonly IType m_ElementType;
            private readonly List<string> m_Dimensions = new List<string>();

            public ArrayTypeBuilder(ListingModule module, FullyQualifiedName name, IType elementType)
            {
                m_Module = module;
                m_Name = name;
                m_ElementType = elementType;
            }

            public IArrayTypeBuilder AddDimension(int lowerBound, int upperBound)
            {
                m_Dimensions.Add($"{lowerBound}..{upperBound}");
                return this;
            }

            public IType Build() => m_Module.Keep(new ListingType(m_Name, $"array [{string.Join(", ", m_Dimensions)}] of {Text.Of(m_ElementType)}"));
        }

        /// <summary>The forward declaration is the type that Build returns, with the members added meanwhile.</summary>
        private class StructuredTypeBuilder : IStructuredTypeBuilder, IClassDescriptorBuilder
        {
            private readonly ListingModule m_Module;
            private readonly ListingType m_Type;

            public StructuredTypeBuilder(ListingModule module, FullyQualifiedName name)
            {
                m_Module = module;
                m_Type = new ListingType(name, "struct");
            }

            public IStructuredTypeBuilder AddAttribute(in Attribute attribute)
            {
                m_Type.Members.Add($"attribute {attribute.Key} = {attribute.Value}");
                return this;
            }

            public IStructuredTypeBuilder AddStartMember(string name, IType memberType, IInitializer? defaultInitializer = null) => AddMember(name, memberType, defaultInitializer);

            public IStructuredTypeBuilder AddMember(string name, IType memberType, IInitializer? defaultInitializer = null)
            {
                m_Type.Members.Add($"{name} : {Text.Of(memberType)}" + (defaultInitializer == null ? "" : $" = {defaultInitializer}"));
                return this;
            }

            public IStructuredTypeBuilder AddMemberAttribute(in Attribute attribute, string name)
            {
                m_Type.Members.Add($"attribute {attribute.Key} = {attribute.Value} on {name}");
                return this;
            }

            public IClassDescriptorBuilder GetClassDescriptorBuilder()
            {
                m_Type.Kind = "class";
                return this;
            }

            public IType GetForwardDeclaration() => m_Type;
            public IType Build() => m_Module.Keep(m_Type);

            public IClassDescriptorBuilder SetBaseClass(IType baseClass)
            {
                m_Type.Members.Add("extends " + Text.Of(baseClass));
                return this;
            }

            public IImplementationResolver AddInterface(IType interfaceType)
            {
                m_Type.Members.Add("implements " + Text.Of(interfaceType));
                return new Resolver(m_Module.Notes, $"class {m_Type.Name}");
            }

            public IClassDescriptorBuilder SetVirtualFunctionCount(int count)
            {
                m_Type.Members.Add($"virtual functions {count}");
                return this;
            }

            IVirtualFunctionResolver IClassDescriptorBuilder.Build() => new Resolver(m_Module.Notes, $"class {m_Type.Name}");
        }

        private class InterfaceTypeBuilder : IInterfaceTypeBuilder
        {
            private readonly ListingModule m_Module;
            private readonly ListingType m_Type;

            public InterfaceTypeBuilder(ListingModule module, FullyQualifiedName name)
            {
                m_Module = module;
                m_Type = new ListingType(name, "interface");
            }

            public IInterfaceTypeBuilder AddAttribute(in Attribute attribute)
            {
                m_Type.Members.Add($"attribute {attribute.Key} = {attribute.Value}");
                return this;
            }

            public IInterfaceTypeBuilder AddBaseInterface(IType @interface)
            {
                m_Type.Members.Add("extends " + Text.Of(@interface));
                return this;
            }

            public IInterfaceTypeBuilder SetFunctionCount(int count)
            {
                m_Type.Members.Add($"functions {count}");
                return this;
            }

            public IType GetForwardDeclaration() => m_Type;

            public (IType Type, IVirtualFunctionResolver ImplementationResolver) Build()
                => (m_Module.Keep(m_Type), new Resolver(m_Module.Notes, $"interface {m_Type.Name}"));
        }

        /// <summary>Notes each binding it is given, as "bind OWNER [INTERFACE] vsid -> function".</summary>
        private class Resolver : IImplementationResolver, IVirtualFunctionResolver
        {
            private readonly List<string> m_Notes;
            private readonly string m_Owner;

            public Resolver(List<string> notes, string owner)
            {
                m_Notes = notes;
                m_Owner = owner;
            }

            public void BindImplementations(IType interfaceType, IEnumerable<(int vsid, IFunction function)> implementations)
                => m_Notes.AddRange(implementations.Select(i => $"bind {m_Owner} for {Text.Of(interfaceType)}: {i.vsid} -> {Text.Of(i.function)}"));

            public void ResolveVirtualFunctions(IEnumerable<(int vsid, IFunction function)> functions)
                => m_Notes.AddRange(functions.Select(f => $"resolve {m_Owner}: {f.vsid} -> {Text.Of(f.function)}"));
        }
    }

    /// <summary>Notes the debug info it is given, as "debug ..." lines; every scope is this same builder.</summary>
    internal class ListingDebugInfo : IDebugInfoBuilder, IDebugScope, IFunctionDIBuilder, IEnumDIBuilder, IClassDIBuilder
    {
        private readonly List<string> m_Notes;

        public ListingDebugInfo(List<string> notes) => m_Notes = notes;

        private ListingDebugInfo Note(string text)
        {
            m_Notes.Add("debug " + text);
            return this;
        }

        public IDebugScope GetRootScope() => this;
        public IDebugScope AddNamespaceDI(string name) => Note("namespace " + name);
        public void AddGlobalVariableDI(string name, IType type, DebugLocation location) => Note($"global {name} : {Text.Of(type)} at {Text.Of(location)}");
        public void AddRetentiveVariableDI(string name, IType type, DebugLocation location) => Note($"retentive {name} : {Text.Of(type)} at {Text.Of(location)}");
        public IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location) => Note($"function {Text.Of(function)} at {Text.Of(location)}");
        public IClassDIBuilder AddClassDI(IType classType, DebugLocation location) => Note($"class {Text.Of(classType)} at {Text.Of(location)}");
        public IStructDIBuilder AddStructDI(IType structType, DebugLocation location) => Note($"struct {Text.Of(structType)} at {Text.Of(location)}");
        public IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location) => Note($"enum {Text.Of(enumType)} at {Text.Of(location)}");
        public void AddArrayDI(IType arrayType, DebugLocation location) => Note($"array {Text.Of(arrayType)} at {Text.Of(location)}");
        public void AddStringDI(IType stringType, DebugLocation location) => Note($"string {Text.Of(stringType)} at {Text.Of(location)}");
        public void AddScalarDI(IType scalarType, string typeName) => Note($"scalar {Text.Of(scalarType)} as {typeName}");
        public void AddMemberDI(string name, DebugLocation location) => Note($"member {name} at {Text.Of(location)}");
        public IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location) => Note($"method {Text.Of(method)} at {Text.Of(location)}");
        public void Build() { }
    }
}
