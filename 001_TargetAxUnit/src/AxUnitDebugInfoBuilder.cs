/*
 * Wraps a debug-info builder so every function or method given debug info through it is reported
 * to the callbacks' declaration-location hook. GetRootScope returns a DebugScope around the real
 * root. Namespace scopes and class builders created from it are wrapped again with the same
 * callback and null scope, so functions declared through them at any depth are reported. A
 * BlindFunction is still reported, but its debug info goes to the null scope from
 * NullDebugInfoBuilder instead of the real builder. Other entries pass straight through.
 */
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    class AxUnitDebugInfoBuilder : IDebugInfoBuilder
    {
        private readonly IInstrumentationCallbacks InstrumentationCallbacks;

        private IDebugInfoBuilder Builder { get; }
        private IDebugScope NullScope { get; }

        public AxUnitDebugInfoBuilder(IDebugInfoBuilder builder, IInstrumentationCallbacks instrumentationCallbacks)
        {
            InstrumentationCallbacks = instrumentationCallbacks;
            Builder = builder;
            // Taken once here and handed to every scope and class wrapper created from this
            // builder.
            NullScope = NullDebugInfoBuilder.Instance.GetRootScope();
        }

        public IDebugScope GetRootScope()
        {
            // Builds a new wrapper on each call, with OnSetDeclarationLocation as the delegate it
            // invokes.
            return new DebugScope(Builder.GetRootScope(), InstrumentationCallbacks.OnSetDeclarationLocation, NullScope);
        }

        /// <summary>
        /// Static so that the nested scope and class wrappers can call it.
        /// </summary>
        private static IFunction Unwrap(IFunction function)
        {
            var asAxUnitFunction = function as AxUnitFunction;
            if (asAxUnitFunction != null)
                return asAxUnitFunction.Function;
            else
                return function;
        }


        private sealed class DebugScope : IDebugScope
        {
            private IDebugScope Scope { get; }
            private System.Action<DebugLocation, IFunction> OnFunction { get; }
            private IDebugScope NullScope { get; }

            public DebugScope(IDebugScope scope, System.Action<DebugLocation, IFunction> onFunction, IDebugScope nullScope)
            {
                Scope = scope;
                OnFunction = onFunction;
                NullScope = nullScope;
            }

            public IDebugScope AddNamespaceDI(string name)
            {
                return new DebugScope(Scope.AddNamespaceDI(name), OnFunction, NullScope);
            }

            public void AddGlobalVariableDI(string name, IType type, DebugLocation location)
            {
                Scope.AddGlobalVariableDI(name, type, location);
            }

            public IFunctionDIBuilder AddFunctionDI(IFunction function, DebugLocation location)
            {
                // The callback fires before the branch, so blind functions are reported too, in
                // unwrapped form. A BlindFunction reaches the null scope as is; any other function
                // is unwrapped before reaching the real scope.
                OnFunction(location, Unwrap(function));
                if (function is Target.AxUnit.BlindImpl.BlindFunction)
                    return NullScope.AddFunctionDI(function, location);
                else
                    return Scope.AddFunctionDI(Unwrap(function), location);
            }

            public IClassDIBuilder AddClassDI(IType classType, DebugLocation location)
            {
                // Wrapping the class builder is what lets methods declared on classes reach the
                // callback. Struct and enum builders are returned unwrapped.
                return new ClassDIBuilder(Scope.AddClassDI(classType, location), OnFunction, NullScope);
            }

            public IStructDIBuilder AddStructDI(IType structType, DebugLocation location)
            {
                return Scope.AddStructDI(structType, location);
            }

            public void AddArrayDI(IType arrayType, DebugLocation location)
            {
                Scope.AddArrayDI(arrayType, location);
            }

            public void AddStringDI(IType stringType, DebugLocation location)
            {
                Scope.AddStringDI(stringType, location);
            }

            public IEnumDIBuilder AddEnumDI(IType enumType, DebugLocation location)
            {
                return Scope.AddEnumDI(enumType, location);
            }

            public void AddScalarDI(IType scalarType, string typeName)
            {
                Scope.AddScalarDI(scalarType, typeName);
            }

            public void AddRetentiveVariableDI(string name, IType type, DebugLocation location)
            {
                Scope.AddRetentiveVariableDI(name, type, location);
            }
        }

        /// <summary>
        /// Implements IStructDIBuilder as well, although the code here only creates it from
        /// AddClassDI.
        /// </summary>
        private sealed class ClassDIBuilder : IClassDIBuilder, IStructDIBuilder
        {
            private IClassDIBuilder Builder { get; }
            private System.Action<DebugLocation, IFunction> OnFunction { get; }
            private IDebugScope NullScope { get; }

            public ClassDIBuilder(IClassDIBuilder builder, System.Action<DebugLocation, IFunction> onFunction, IDebugScope nullScope)
            {
                Builder = builder;
                OnFunction = onFunction;
                NullScope = nullScope;
            }

            public void AddMemberDI(string name, DebugLocation location)
            {
                Builder.AddMemberDI(name, location);
            }

            public IFunctionDIBuilder AddMethodDI(IFunction method, DebugLocation location)
            {
                // Applies the same reporting and BlindFunction routing as
                // DebugScope.AddFunctionDI, but to methods.
                OnFunction(location, Unwrap(method));
                if (method is Target.AxUnit.BlindImpl.BlindFunction)
                    return NullScope.AddFunctionDI(method, location);
                else
                    return Builder.AddMethodDI(Unwrap(method), location);
            }

            public void Build()
            {
                Builder.Build();
            }
        }
    }
}
