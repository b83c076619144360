// Stand-in for the compiler's target builder interface assembly (AX.Target.Builder.Itf), which
// cannot be had: only the members that Target.AxUnit uses, shaped after the classes that implement
// or forward them.
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf.DebugInfo;

namespace AX.Target.Builder.Itf
{
    /// <summary>A dotted name such as "AxUnit.Assert.Equal": qualifiers AxUnit, Assert and local name Equal.</summary>
    public readonly struct FullyQualifiedName : IEquatable<FullyQualifiedName>
    {
        private readonly string[] m_Qualifiers;

        public FullyQualifiedName(string dottedName)
        {
            var parts = (dottedName ?? string.Empty).Split('.');
            LocalName = parts[parts.Length - 1];
            m_Qualifiers = parts.Take(parts.Length - 1).ToArray();
        }

        public FullyQualifiedName(string name, IEnumerable<string> qualifiers)
        {
            LocalName = name;
            m_Qualifiers = qualifiers?.ToArray() ?? Array.Empty<string>();
        }

        public string LocalName { get; }
        public IReadOnlyList<string> Qualifiers => m_Qualifiers ?? Array.Empty<string>();

        public override string ToString() => string.Join(".", Qualifiers.Concat(new[] { LocalName ?? string.Empty }));
        public bool Equals(FullyQualifiedName other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FullyQualifiedName other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(FullyQualifiedName left, FullyQualifiedName right) => left.Equals(right);
        public static bool operator !=(FullyQualifiedName left, FullyQualifiedName right) => !left.Equals(right);
        public static implicit operator FullyQualifiedName(string dottedName) => new FullyQualifiedName(dottedName);
    }

    public interface IBuilder
    {
        IModule AddModule(in FullyQualifiedName name);
        string TargetId { get; }
        SemanticVersioning.Version AbiVersion { get; }
    }

    /// <summary>A builder that takes data from the compiler's analyzers, under ResultName.</summary>
    public interface IBuilderWithTargetData
    {
        string ResultName { get; }
        void SetData(object result);
    }

    public interface IFinishable
    {
        void Finish();
    }

    public interface IAttributable
    {
        IEnumerable<Attribute> GetAttributes();
        bool TryGetAttribute(string key, out Attribute attribute);
        void AddAttribute(in Attribute attribute);
    }

    public interface IModule
    {
        FullyQualifiedName Name { get; }
        ITypeSystem TypeSystem { get; }
        IDebugInfoBuilder GetDebugInfoBuilder();
        ICompileTimeBuilder GetCompileTimeBuilder();
        IFunction AddEntryFunction(FullyQualifiedName name, Scheduling scheduling, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());
        IFunction AddEntryFunctionWithTaskConfiguration(FullyQualifiedName name, TaskConfiguration taskConfiguration, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());
        IFunction AddFunction(FullyQualifiedName fullyQualifiedName, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());
        IFunction AddExternFunction(FullyQualifiedName fullyQualifiedName, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());
        IFunction AddPrototypeFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer());
        IValue CreateGlobalVariable(FullyQualifiedName fullyQualifiedName, IType type, GlobalMemoryArea globalMemory, Offset offset);
        IValue CreateGlobalVariable(FullyQualifiedName fullyQualifiedName, IType type, IInitializer? initializer = null, AttributeContainer attributes = new AttributeContainer());
        void SetVariableInitializer(FullyQualifiedName name, IInitializer initializer);
        IValue CreateRetentiveVariable(FullyQualifiedName fullyQualifiedName, IType type, IInitializer? initializer = null);
    }

    public interface IFunction : IAttributable
    {
        FullyQualifiedName Name { get; }
        IBasicBlock CreateAssemblerBlock(string assembler);
        void AddBasicBlock(IBasicBlock basicBlock);
        IBasicBlockBuilder CreateBasicBlockBuilder();
        IValue CreateStaticNamedValue(string name, IType type, IInitializer initializer = null);
        IValue CreateImmediate(IType type, IReadOnlyList<byte> value);
        IValue CreateNamedValue(string name, IType type, IInitializer initializer = null);
        IValue CreateExternNamedValue(FullyQualifiedName name, IType type);
        IValue CreateRetentiveNamedValue(string name, IType type, IInitializer initializer = null);
        void SetValueInitializer(string name, IInitializer initializer);
        void Finish();
    }

    public interface IBasicBlock
    {
        ILabel Label { get; }
    }

    public interface ILabel { }

    public interface IValue { }

    public interface IType
    {
        FullyQualifiedName Name { get; }
    }

    public interface IInitializer { }

    public interface ICompileTimeBuilder { }

    public interface IBasicBlockBuilder
    {
        ILabel Label { get; }
        IBasicBlock Build();
        void SetCurrentInstructionLocation(DebugLocation location);
        void AddInlineAssembler(string assembler);
        IValue CreateNullValue(IType type);
        IValue CreateValue(IType type);
        IValue CreateAdd(IType type, IValue lhs, IValue rhs);
        IValue CreateSub(IType type, IValue lhs, IValue rhs);
        IValue CreateMul(IType type, IValue lhs, IValue rhs);
        IValue CreateDiv(IType type, IValue lhs, IValue rhs);
        IValue CreateMod(IType type, IValue lhs, IValue rhs);
        IValue CreateExpt(IType resultType, IType rhsType, IValue lhs, IValue rhs);
        IValue CreateAnd(IType type, IValue lhs, IValue rhs);
        IValue CreateOr(IType type, IValue lhs, IValue rhs);
        IValue CreateXOr(IType type, IValue lhs, IValue rhs);
        IValue CreateBitwiseNegation(IType type, IValue lhs);
        IValue CreateRotateLeft(IType inputType, IValue inputValue, IType countType, IValue countValue);
        IValue CreateRotateRight(IType inputType, IValue inputValue, IType countType, IValue countValue);
        IValue CreateShiftLeft(IType inputType, IValue inputValue, IType countType, IValue countValue);
        IValue CreateShiftRight(IType inputType, IValue inputValue, IType countType, IValue countValue);
        IValue CreateCompareEqual(IType type, IValue lhs, IValue rhs);
        IValue CreateCompareNotEqual(IType type, IValue lhs, IValue rhs);
        IValue CreateCompareGreaterThan(IType type, IValue lhs, IValue rhs);
        IValue CreateCompareGreaterEqualThan(IType type, IValue lhs, IValue rhs);
        IValue CreateCompareLessThan(IType type, IValue lhs, IValue rhs);
        IValue CreateCompareLessEqualThan(IType type, IValue lhs, IValue rhs);
        IValue CreateConvert(IType resultType, IType inputType, IValue inputValue);
        IValue CreateDynamicConvert(IType resultType, IType inputType, IValue inputValue);
        IValue CreateUnsafeConvert(IType resultType, IType inputType, IValue inputValue);
        IValue CreateAddressOf(IType type, IValue operand);
        IValue CreateDereference(IType type, IValue operand);
        IValue CreateMemberAccess(IType type, IValue instance, string member);
        IValue CreateArrayAccess(IType arrayType, IValue arrayInstance, IEnumerable<(IType type, IValue value)> indices);
        IValue CreateCall(IFunction callee, IReadOnlyCollection<Argument> arguments);
        IValue CreateVirtualCall(IFunction callee, IReadOnlyCollection<Argument> arguments);
        IValue CreateIntrinsicCall(string intrinsicName, IReadOnlyCollection<Argument> arguments);
        void CreateAssign(IType type, IValue target, IValue source);
        void CreateReturn();
        void CreateGoto(ILabel blockLabel);
        void CreateIfThenElse(IValue conditionValue, ILabel thenBlockLabel, ILabel elseBlockLabel);
        void CreateSwitch(IType typeOfSelector, IValue selector, IDictionary<IValue, ILabel> dictValue2Label, ILabel defaultBlockLabel);
    }

    public interface ITypeSystem
    {
        IType Bool { get; }
        IType Byte8 { get; }
        IType Byte16 { get; }
        IType Byte32 { get; }
        IType Byte64 { get; }
        IType Int8 { get; }
        IType Int16 { get; }
        IType Int32 { get; }
        IType Int64 { get; }
        IType UInt8 { get; }
        IType UInt16 { get; }
        IType UInt32 { get; }
        IType UInt64 { get; }
        IType Float { get; }
        IType Double { get; }
        IType Char { get; }
        IType WChar { get; }
        IType CreatePointerType(in FullyQualifiedName name, IType pointeeType);
        IType CreateStringType(FullyQualifiedName name, IType charType, uint capacity);
        IType CreateAliasType(FullyQualifiedName name, IType baseType);
        IType CreateUnboundArrayType(FullyQualifiedName name, int dimensions, IType elementType);
        IStructuredTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name);
        IArrayTypeBuilder CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType);
        IInterfaceTypeBuilder CreateInterfaceTypeBuilder(in FullyQualifiedName name);
        void AddType(IType type);
        IType GetType(in FullyQualifiedName name);
        IInitializer CreateScalarInitializer(IType type, IReadOnlyList<byte> bytes);
        IInitializer CreateArrayInitializer(IType type, IEnumerable<IInitializer> elementInitializers);
        IInitializer CreateStructuredTypeInitializer(IType type, IReadOnlyList<(FullyQualifiedName name, IInitializer initializer)> memberInitializers);
        IInitializer CreateReferenceInitializer(IType referenceType, IValue referencedValue);
        IInitializer CreateStringInitializer(IType stringType, byte[] initialValue);
    }

    public interface IArrayTypeBuilder
    {
        IArrayTypeBuilder AddDimension(int lowerBound, int upperBound);
        IType Build();
    }

    public interface IStructuredTypeBuilder
    {
        IStructuredTypeBuilder AddAttribute(in Attribute attribute);
        IStructuredTypeBuilder AddStartMember(string name, IType memberType, IInitializer? defaultInitializer = null);
        IStructuredTypeBuilder AddMember(string name, IType memberType, IInitializer? defaultInitializer = null);
        IStructuredTypeBuilder AddMemberAttribute(in Attribute attribute, string name);
        IClassDescriptorBuilder GetClassDescriptorBuilder();
        IType GetForwardDeclaration();
        IType Build();
    }

    public interface IInterfaceTypeBuilder
    {
        IInterfaceTypeBuilder AddAttribute(in Attribute attribute);
        IInterfaceTypeBuilder AddBaseInterface(IType @interface);
        IInterfaceTypeBuilder SetFunctionCount(int count);
        IType GetForwardDeclaration();
        (IType Type, IVirtualFunctionResolver ImplementationResolver) Build();
    }

    public interface IClassDescriptorBuilder
    {
        IClassDescriptorBuilder SetBaseClass(IType baseClass);
        IImplementationResolver AddInterface(IType interfaceType);
        IClassDescriptorBuilder SetVirtualFunctionCount(int count);
        IVirtualFunctionResolver Build();
    }

    public interface IImplementationResolver
    {
        void BindImplementations(IType interfaceType, IEnumerable<(int vsid, IFunction function)> implementations);
    }

    public interface IVirtualFunctionResolver
    {
        void ResolveVirtualFunctions(IEnumerable<(int vsid, IFunction function)> functions);
    }

    public class Parameter
    {
        public Parameter(IType type, string name)
        {
            Type = type;
            Name = name;
        }

        public IType Type { get; }
        public string Name { get; }
    }

    public class Argument
    {
        public Argument(string parameterName, IValue value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }
        public IValue Value { get; }
    }

    public readonly struct Attribute
    {
        public Attribute(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
    }

    public struct AttributeContainer { }

    public struct GlobalMemoryArea { }

    public struct Offset { }

    public class TaskConfiguration { }

    public class Scheduling
    {
        private Scheduling(string kind) => Kind = kind;

        public string Kind { get; }

        public static Scheduling NewCyclic() => new Scheduling("cyclic");
    }
}

namespace AX.Target.Builder.Itf.DebugInfo
{
    public readonly struct DebugLocation
    {
        public DebugLocation(string sourceName, int startLine, int startColumn, int endLine, int endColumn)
        {
            SourceName = sourceName;
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
        }

        public static DebugLocation None => new DebugLocation(string.Empty, 0, 0, 0, 0);

        public string SourceName { get; }
        public int StartLine { get; }
        public int StartColumn { get; }
        public int EndLine { get; }
        public int EndColumn { get; }
    }

    public interface IDebugInfoBuilder
    {
        IDebugScope GetRootScope();
    }

    public interface IDebugScope
    {
        IDebugScope AddNamespaceDI(string name);
        void AddGlobalVariableDI(string name, IType type, DebugLocation location);
        void AddRetentiveVariableDI(string name, IType type, DebugLocation location);
        IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location);
        IClassDIBuilder AddClassDI(IType classType, DebugLocation location);
        IStructDIBuilder AddStructDI(IType structType, DebugLocation location);
        IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location);
        void AddArrayDI(IType arrayType, DebugLocation location);
        void AddStringDI(IType stringType, DebugLocation location);
        void AddScalarDI(IType scalarType, string typeName);
    }

    public interface IFunctionDIBuilder { }

    public interface IEnumDIBuilder { }

    public interface IStructDIBuilder
    {
        void AddMemberDI(string name, DebugLocation location);
        void Build();
    }

    public interface IClassDIBuilder : IStructDIBuilder
    {
        IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location);
    }

    /// <summary>A debug info builder whose scopes take everything and keep nothing.</summary>
    public sealed class NullDebugInfoBuilder : IDebugInfoBuilder, IDebugScope, IFunctionDIBuilder, IEnumDIBuilder, IClassDIBuilder
    {
        public static NullDebugInfoBuilder Instance { get; } = new NullDebugInfoBuilder();

        private NullDebugInfoBuilder() { }

        public IDebugScope GetRootScope() => this;
        public IDebugScope AddNamespaceDI(string name) => this;
        public void AddGlobalVariableDI(string name, IType type, DebugLocation location) { }
        public void AddRetentiveVariableDI(string name, IType type, DebugLocation location) { }
        public IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location) => this;
        public IClassDIBuilder AddClassDI(IType classType, DebugLocation location) => this;
        public IStructDIBuilder AddStructDI(IType structType, DebugLocation location) => this;
        public IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location) => this;
        public void AddArrayDI(IType arrayType, DebugLocation location) { }
        public void AddStringDI(IType stringType, DebugLocation location) { }
        public void AddScalarDI(IType scalarType, string typeName) { }
        public void AddMemberDI(string name, DebugLocation location) { }
        public IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location) => this;
        public void Build() { }
    }
}
