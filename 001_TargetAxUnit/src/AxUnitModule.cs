/*
 * Wraps an existing module so that an instrumentation layer observes the program as it is built,
 * while the wrapped module still does the real building. AxUnitModule forwards most calls
 * unchanged. It reports function declarations and the finish step to IInstrumentationCallbacks and
 * hands out AxUnitFunction wrappers. Its type system reports added types and structure members in
 * the same way. Builders and resolvers obtained through the type system are wrapped as well, and
 * on the way back down each AxUnitFunction is unwrapped, so the inner resolvers receive the inner
 * module's function objects. Finish runs the callbacks' finish step before finishing the inner
 * module.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using Attribute = AX.Target.Builder.Itf.Attribute;

namespace Target.AxUnit
{
    /// <summary>
    ///  Instruments an AxUnit test framework onto a Module
    /// </summary>
    class AxUnitModule : IModule, IFinishable
    {
        /// <summary>
        /// The wrapped module, which does the actual building behind the forwarding methods.
        /// </summary>
        IModule Module { get; }
        /// <summary>
        /// The same instance is shared with the debug info builder, the type system wrapper and
        /// each AxUnitFunction created here.
        /// </summary>
        private readonly IInstrumentationCallbacks InstrumentationCallbacks;
        /// <summary>
        /// Built once in the constructor around the inner module's debug info builder, so repeated
        /// GetDebugInfoBuilder calls return the same wrapper.
        /// </summary>
        IDebugInfoBuilder DebugInfoBuilder { get; }

        public AxUnitModule(IModule module, IInstrumentationCallbacks instrumentationCallbacks)
        {
            this.InstrumentationCallbacks = instrumentationCallbacks;
            // The module is checked before the next statement dereferences it to fetch its debug
            // info builder, so a null module raises ArgumentNullException rather than
            // NullReferenceException.
            this.Module = module ?? throw new ArgumentNullException(nameof(module));
            this.DebugInfoBuilder = new AxUnitDebugInfoBuilder(module.GetDebugInfoBuilder(), instrumentationCallbacks);
            // TypeSystem is also wrapped once here, while the Name property reads through to the
            // inner module on every access.
            this.TypeSystem = new AxUnitTypeSystem(this.Module.TypeSystem, instrumentationCallbacks);
        }

        public void Finish()
        {
            // The callbacks finish first, so anything they do on finish happens while the inner
            // module is still unfinished. The cast requires the wrapped module to implement
            // IFinishable; otherwise it throws InvalidCastException.
            this.InstrumentationCallbacks.OnFinish();
            ((IFinishable)this.Module).Finish();
        }

        /// <summary>
        /// Offset-based global creation is delegated without notifying the callbacks.
        /// </summary>
        public IValue CreateGlobalVariable(FullyQualifiedName fullyQualifiedName, IType type, GlobalMemoryArea globalMemory, Offset offset)
        {
            return Module.CreateGlobalVariable(fullyQualifiedName, type, globalMemory, offset);
        }

        public IDebugInfoBuilder GetDebugInfoBuilder()
        {
            return this.DebugInfoBuilder;
        }

        public ICompileTimeBuilder GetCompileTimeBuilder()
        {
            return this.Module.GetCompileTimeBuilder();
        }

        /// <summary>
        /// Entry functions bypass both the inner module and the callbacks. A BlindFunction is built
        /// from the name alone, and the scheduling, parameters and attributes are not used.
        /// </summary>
        public IFunction AddEntryFunction(FullyQualifiedName name, Scheduling scheduling, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
        {
            return new BlindImpl.BlindFunction(in name); // wrapping not needed - no axunit
        }

        /// <summary>
        /// Behaves like AddEntryFunction: the task configuration and signature are not used, and
        /// only a BlindFunction carrying the name is returned.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public IFunction AddEntryFunctionWithTaskConfiguration(FullyQualifiedName name, TaskConfiguration taskConfiguration, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
        {
            return new BlindImpl.BlindFunction(in name); // wrapping not needed - no axunit
        }

        public IFunction AddFunction(FullyQualifiedName fullyQualifiedName, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
        {
            // The callbacks get the first chance to supply the function. Only when they return
            // null is a real function added to the inner module and wrapped in AxUnitFunction, so
            // in the supplied case the inner module never sees this declaration.
            var function = this.InstrumentationCallbacks.OnFunctionDeclaration(fullyQualifiedName, returnParameter, parameters) ?? new AxUnitFunction(this.Module.AddFunction(fullyQualifiedName, returnParameter, parameters, attributes), this.InstrumentationCallbacks);
            // The declared notification fires in both cases. It receives the unwrapped function,
            // so listeners see the inner module's object (or the callback-supplied one) rather
            // than the wrapper, while the caller still gets the wrapper.
            this.InstrumentationCallbacks.OnFunctionDeclared(Unwrap(function), returnParameter, parameters);
            return function;
        }

        /// <summary>
        /// Strips one AxUnitFunction layer; any other function, including a callback-supplied one,
        /// passes through as is.
        /// </summary>
        static IFunction Unwrap(IFunction function) => function is AxUnitFunction axUnitFunction ? axUnitFunction.Function : function;

        /// <summary>
        /// Extern functions skip the OnFunctionDeclaration hook. The inner module always creates
        /// them, listeners are told about the raw function, and the caller gets an AxUnitFunction
        /// wrapper.
        /// </summary>
        public IFunction AddExternFunction(FullyQualifiedName fullyQualifiedName, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
        {
            var function = this.Module.AddExternFunction(fullyQualifiedName, returnParameter, parameters, attributes);
            this.InstrumentationCallbacks.OnFunctionDeclared(function, returnParameter, parameters);
            return new AxUnitFunction(function, this.InstrumentationCallbacks);
        }

        /// <summary>
        /// Prototype functions follow the same order as extern functions: create in the inner
        /// module, notify with the raw function, return it wrapped.
        /// </summary>
        public IFunction AddPrototypeFunction(FullyQualifiedName name, Parameter returnParameter = null, IReadOnlyList<Parameter> parameters = null, AttributeContainer attributes = new AttributeContainer())
        {
            var function = this.Module.AddPrototypeFunction(name, returnParameter, parameters, attributes);
            this.InstrumentationCallbacks.OnFunctionDeclared(function, returnParameter, parameters);
            return new AxUnitFunction(function, this.InstrumentationCallbacks);
        }

        /// <summary>
        /// Global and retentive variables are passed straight to the inner module with no
        /// notification.
        /// </summary>
        public IValue CreateGlobalVariable(FullyQualifiedName fullyQualifiedName, IType type, IInitializer? initializer = null, AttributeContainer attributes = new AttributeContainer())
        {
            return this.Module.CreateGlobalVariable(fullyQualifiedName, type, initializer, attributes);
        }

        [ExcludeFromCodeCoverage]
        public void SetVariableInitializer(FullyQualifiedName name, IInitializer initializer)
        {
            Module.SetVariableInitializer(name, initializer);
        }

        public IValue CreateRetentiveVariable(FullyQualifiedName fullyQualifiedName, IType type, IInitializer? initializer = null)
        {
            return this.Module.CreateRetentiveVariable(fullyQualifiedName, type, initializer);
        }

        //==================== Property forwarding ====================
        public FullyQualifiedName Name => Module.Name;
        /// <summary>
        /// Set in the constructor to the AxUnitTypeSystem wrapper rather than the inner type
        /// system, so types added and structures built through it reach the callbacks.
        /// </summary>
        public ITypeSystem TypeSystem { get; }
    }
    //==================== wrappers - all types need to be wrapped ====================
    class AxUnitTypeSystem : ITypeSystem
    {
        /// <summary>
        /// The inner type system. Creation, lookup and initializer calls return its results
        /// directly; only structured and interface builders come back wrapped.
        /// </summary>
        private readonly ITypeSystem ModuleTypeSystem;
        private readonly IInstrumentationCallbacks InstrumentationCallbacks;

        public AxUnitTypeSystem(ITypeSystem moduleTypeSystem, IInstrumentationCallbacks instrumentationCallbacks)
        {
            ModuleTypeSystem = moduleTypeSystem;
            InstrumentationCallbacks = instrumentationCallbacks;
        }

        public IType CreatePointerType(in FullyQualifiedName name, IType pointeeType)
        {
            return ModuleTypeSystem.CreatePointerType(name, pointeeType);
        }

        public IType CreateStringType(FullyQualifiedName name, IType charType, uint capacity)
        {
            return ModuleTypeSystem.CreateStringType(name, charType, capacity);
        }

        public IStructuredTypeBuilder CreateStructuredTypeBuilder(in FullyQualifiedName name)
        {
            // Wrapped so that each member added to the structure is reported to the callbacks
            // before the inner builder records it.
            return new AxUnitStructuredTypeBuilder(ModuleTypeSystem.CreateStructuredTypeBuilder(name), InstrumentationCallbacks);
        }

        public IArrayTypeBuilder CreateArrayTypeBuilder(in FullyQualifiedName name, IType elementType)
        {
            return ModuleTypeSystem.CreateArrayTypeBuilder(name, elementType);
        }

        public IInterfaceTypeBuilder CreateInterfaceTypeBuilder(in FullyQualifiedName name)
        {
            // Wrapped only so that the resolver produced by Build unwraps AxUnitFunction
            // arguments; this builder sends no notifications.
            return new AxUnitInterfaceTypeBuilder(ModuleTypeSystem.CreateInterfaceTypeBuilder(name));
        }

        public IType CreateAliasType(FullyQualifiedName name, IType baseType)
        {
            return ModuleTypeSystem.CreateAliasType(name, baseType);
        }

        public IType CreateUnboundArrayType(FullyQualifiedName name, int dimensions, IType elementType)
        {
            return ModuleTypeSystem.CreateUnboundArrayType(name, dimensions, elementType);
        }

        public void AddType(IType type)
        {
            // The notification comes before the type is added to the inner type system. If the
            // listener throws, the add never happens.
            InstrumentationCallbacks.OnTypeDeclared(type);
            ModuleTypeSystem.AddType(type);
        }

        public IType GetType(in FullyQualifiedName name)
        {
            return ModuleTypeSystem.GetType(name);
        }

        public IInitializer CreateScalarInitializer(IType type, IReadOnlyList<byte> bytes)
        {
            return ModuleTypeSystem.CreateScalarInitializer(type, bytes);
        }

        public IInitializer CreateArrayInitializer(IType type, IEnumerable<IInitializer> elementInitializers)
        {
            return ModuleTypeSystem.CreateArrayInitializer(type, elementInitializers);
        }

        public IInitializer CreateStructuredTypeInitializer(IType type, IReadOnlyList<(FullyQualifiedName name, IInitializer initializer)> memberInitializers)
        {
            return ModuleTypeSystem.CreateStructuredTypeInitializer(type, memberInitializers);
        }

        public IInitializer CreateReferenceInitializer(IType referenceType, IValue referencedValue)
        {
            return ModuleTypeSystem.CreateReferenceInitializer(referenceType, referencedValue);
        }

        public IInitializer CreateStringInitializer(IType stringType, byte[] initialValue)
        {
            return ModuleTypeSystem.CreateStringInitializer(stringType, initialValue);
        }

        /// <summary>
        /// Built-in scalar types are exposed directly from the inner type system, unwrapped.
        /// </summary>
        public IType Bool => ModuleTypeSystem.Bool;
        public IType Byte8 => ModuleTypeSystem.Byte8;
        public IType Byte16 => ModuleTypeSystem.Byte16;
        public IType Byte32 => ModuleTypeSystem.Byte32;
        public IType Byte64 => ModuleTypeSystem.Byte64;
        public IType Int8 => ModuleTypeSystem.Int8;
        public IType Int16 => ModuleTypeSystem.Int16;
        public IType Int32 => ModuleTypeSystem.Int32;
        public IType Int64 => ModuleTypeSystem.Int64;
        public IType UInt8 => ModuleTypeSystem.UInt8;
        public IType UInt16 => ModuleTypeSystem.UInt16;
        public IType UInt32 => ModuleTypeSystem.UInt32;
        public IType UInt64 => ModuleTypeSystem.UInt64;
        public IType Float => ModuleTypeSystem.Float;
        public IType Double => ModuleTypeSystem.Double;
        public IType Char => ModuleTypeSystem.Char;
        public IType WChar => ModuleTypeSystem.WChar;
    }

    /// <summary>
    /// Delegates to the inner interface builder, and its fluent setters return the wrapper so that
    /// chained calls stay on it.
    /// </summary>
    class AxUnitInterfaceTypeBuilder : IInterfaceTypeBuilder
    {
        IInterfaceTypeBuilder InterfaceTypeBuilder;
        public AxUnitInterfaceTypeBuilder(IInterfaceTypeBuilder interfaceTypeBuilder)
        {
            InterfaceTypeBuilder = interfaceTypeBuilder;
        }

        public IInterfaceTypeBuilder AddAttribute(in Attribute attribute)
        {
            InterfaceTypeBuilder.AddAttribute(attribute);
            return this;
        }

        public IInterfaceTypeBuilder AddBaseInterface(IType @interface)
        {
            InterfaceTypeBuilder.AddBaseInterface(@interface);
            return this;
        }

        public (IType Type, IVirtualFunctionResolver ImplementationResolver) Build()
        {
            var (type, virtualFunctionResolver) = InterfaceTypeBuilder.Build();
            // The type is returned unchanged; only the resolver is wrapped, so functions later
            // resolved for this interface reach the inner resolver unwrapped.
            return (type, new AxUnitVirtualFunctionResolver(virtualFunctionResolver));
        }

        public IType GetForwardDeclaration()
        {
            return InterfaceTypeBuilder.GetForwardDeclaration();
        }

        public IInterfaceTypeBuilder SetFunctionCount(int count)
        {
            InterfaceTypeBuilder.SetFunctionCount(count);
            return this;
        }
    }

    /// <summary>
    /// Structured type builder wrapper that reports every member added, start members included,
    /// with the type's forward declaration as the owner.
    /// </summary>
    class AxUnitStructuredTypeBuilder : IStructuredTypeBuilder
    {
        readonly IStructuredTypeBuilder StructuredTypeBuilder;
        readonly IInstrumentationCallbacks InstrumentationCallbacks;
        public AxUnitStructuredTypeBuilder(IStructuredTypeBuilder structuredTypeBuilder, IInstrumentationCallbacks instrumentationCallbacks)
        {
            StructuredTypeBuilder = structuredTypeBuilder;
            InstrumentationCallbacks = instrumentationCallbacks;
        }

        public IStructuredTypeBuilder AddAttribute(in Attribute attribute)
        {
            StructuredTypeBuilder.AddAttribute(attribute);
            return this;
        }

        public IClassDescriptorBuilder GetClassDescriptorBuilder()
        {
            // Wrapped so that the implementation and virtual function resolvers obtained from the
            // class descriptor also unwrap AxUnitFunction instances.
            return new AxUnitClassDescriptionBuilder(StructuredTypeBuilder.GetClassDescriptorBuilder());
        }

        public IStructuredTypeBuilder AddStartMember(string name, IType memberType, IInitializer? defaultInitializer = null)
        {
            // The owner passed to the callback is the forward declaration, since the built type
            // exists only after Build. The callback runs before the inner builder adds the member.
            InstrumentationCallbacks.OnMemberDeclared(GetForwardDeclaration(), name, memberType);
            StructuredTypeBuilder.AddStartMember(name, memberType, defaultInitializer);
            return this;
        }

        public IStructuredTypeBuilder AddMember(string name, IType memberType, IInitializer? defaultInitializer = null)
        {
            InstrumentationCallbacks.OnMemberDeclared(GetForwardDeclaration(), name, memberType);
            StructuredTypeBuilder.AddMember(name, memberType, defaultInitializer);
            return this;
        }

        public IStructuredTypeBuilder AddMemberAttribute(in Attribute attribute, string name)
        {
            StructuredTypeBuilder.AddMemberAttribute(attribute, name);
            return this;
        }

        public IType GetForwardDeclaration()
        {
            return StructuredTypeBuilder.GetForwardDeclaration();
        }

        public IType Build()
        {
            return StructuredTypeBuilder.Build();
        }
    }

    /// <summary>
    /// Forwards class descriptor construction, wrapping both the per-interface implementation
    /// resolver and the resolver returned by Build.
    /// </summary>
    class AxUnitClassDescriptionBuilder : IClassDescriptorBuilder
    {
        readonly IClassDescriptorBuilder ClassDescriptorBuilder;
        public AxUnitClassDescriptionBuilder(IClassDescriptorBuilder classDescriptorBuilder)
        {
            ClassDescriptorBuilder = classDescriptorBuilder;
        }

        public IClassDescriptorBuilder SetBaseClass(IType baseClass)
        {
            ClassDescriptorBuilder.SetBaseClass(baseClass);
            return this;
        }

        public IImplementationResolver AddInterface(IType interfaceType)
        {
            return new AxUnitImplementationResolver(ClassDescriptorBuilder.AddInterface(interfaceType));
        }

        public IClassDescriptorBuilder SetVirtualFunctionCount(int count)
        {
            ClassDescriptorBuilder.SetVirtualFunctionCount(count);
            return this;
        }

        public IVirtualFunctionResolver Build()
        {
            return new AxUnitVirtualFunctionResolver(ClassDescriptorBuilder.Build());
        }
    }

    /// <summary>
    /// Unwraps functions before they are bound as interface implementations.
    /// </summary>
    class AxUnitImplementationResolver : IImplementationResolver
    {
        IImplementationResolver ImplementationResolver;
        public AxUnitImplementationResolver(IImplementationResolver implementationResolver)
        {
            ImplementationResolver = implementationResolver;
        }

        public void BindImplementations(IType interfaceType, IEnumerable<(int vsid, IFunction function)> implementations)
        {
            // Select is deferred, so each pair is unwrapped only as the inner resolver enumerates
            // the sequence, and vsids pass through as given. Example: (2, an AxUnitFunction
            // wrapping f) reaches the inner resolver as (2, f).
            ImplementationResolver.BindImplementations(interfaceType, implementations.Select(p => (p.vsid, p.function is AxUnitFunction axUnitFunction ? axUnitFunction.Function : p.function)));
        }
    }

    /// <summary>
    /// Unwraps functions before virtual function resolution, in the same way as the implementation
    /// resolver.
    /// </summary>
    class AxUnitVirtualFunctionResolver : IVirtualFunctionResolver
    {
        readonly IVirtualFunctionResolver VirtualFunctionResolver;
        public AxUnitVirtualFunctionResolver(IVirtualFunctionResolver virtualFunctionResolver)
        {
            VirtualFunctionResolver = virtualFunctionResolver;
        }

        public void ResolveVirtualFunctions(IEnumerable<(int vsid, IFunction function)> functions)
        {
            // The unwrapping is deferred in the same way, and non-wrapper functions pass through
            // untouched.
            VirtualFunctionResolver.ResolveVirtualFunctions(functions.Select(p => (p.vsid, p.function is AxUnitFunction axUnitFunction ? axUnitFunction.Function : p.function)));
        }
    }
}
