/*
 * Wraps a function so that its basic blocks are instrumented and the types of its named values are
 * recorded. Most members forward to the inner Function. CreateBasicBlockBuilder signals that an
 * implementation starts and hands out an AxUnitBasicBlock with this wrapper as parent.
 * CreateNamedValue and CreateExternNamedValue record each value's type in ParameterTypes by name.
 * Finish and the attribute members cast the inner function to IFinishable or IAttributable, so
 * they throw InvalidCastException if it does not implement them.
 */
using AX.Target.Builder.Itf;
using System.Collections.Generic;

namespace Target.AxUnit
{
    class AxUnitFunction : IFunction, IAttributable, IFinishable
    {
        private IInstrumentationCallbacks InstrumentationCallbacks { get; }
        public IFunction Function { get; }
        /// <summary>
        /// Keyed by value name, so a repeated name overwrites the earlier type. Extern values are
        /// keyed by FullyQualifiedName.ToString().
        /// </summary>
        public readonly IDictionary<string, IType> ParameterTypes = new Dictionary<string, IType>();

        public AxUnitFunction(IFunction function, IInstrumentationCallbacks instrumentationCallbacks)
        {
            Function = function ?? throw new System.ArgumentNullException(nameof(function));
            InstrumentationCallbacks = instrumentationCallbacks;
        }

        public void Finish()
        {
            ((IFinishable)Function).Finish();
        }

        public IBasicBlock CreateAssemblerBlock(string assembler)
        {
            return Function.CreateAssemblerBlock(assembler);
        }

        public void AddBasicBlock(IBasicBlock basicBlock)
        {
            Function.AddBasicBlock(basicBlock);
        }

        /// <summary>
        /// Static and retentive named values are not recorded in ParameterTypes, unlike those made
        /// by CreateNamedValue.
        /// </summary>
        public IValue CreateStaticNamedValue(string name, IType type, IInitializer initializer = null)
        {
            return Function.CreateStaticNamedValue(name, type, initializer);
        }

        public IValue CreateImmediate(IType type, IReadOnlyList<byte> value)
        {
            return Function.CreateImmediate(type, value);
        }

        public IBasicBlockBuilder CreateBasicBlockBuilder()
        {
            // Fires on every call, before the block builder is created, so the callbacks see it
            // ahead of that block's OnBasicBlockBegin from the AxUnitBasicBlock constructor.
            InstrumentationCallbacks.OnImplementationStart();
            return new AxUnitBasicBlock(Function.CreateBasicBlockBuilder(), InstrumentationCallbacks, this);
        }

        public IValue CreateNamedValue(string name, IType type, IInitializer initializer = null)
        {
            ParameterTypes[name] = type;
            return Function.CreateNamedValue(name, type, initializer);
        }

        public IValue CreateExternNamedValue(FullyQualifiedName name, IType type)
        {
            ParameterTypes[name.ToString()] = type;
            return Function.CreateExternNamedValue(name.ToString(), type);
        }

        public FullyQualifiedName Name => Function.Name;

        public IEnumerable<Attribute> GetAttributes()
            => ((IAttributable)Function).GetAttributes();

        public bool TryGetAttribute(string key, out Attribute attribute)
            => ((IAttributable)Function).TryGetAttribute(key, out attribute);

        public void AddAttribute(in Attribute attribute)
            => ((IAttributable)Function).AddAttribute(attribute);

        public void SetValueInitializer(string name, IInitializer initializer)
        {
            Function.SetValueInitializer(name, initializer);
        }

        public IValue CreateRetentiveNamedValue(string name, IType type, IInitializer initializer = null)
        {
            return Function.CreateRetentiveNamedValue(name, type, initializer);
        }

        /// <summary>
        /// The explicit interface member forwards to the public AddAttribute, which reaches the
        /// inner function through the cast.
        /// </summary>
        void IAttributable.AddAttribute(in Attribute attribute) => AddAttribute(attribute);
    }
}
