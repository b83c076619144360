/*
 * Function stub that keeps only its FullyQualifiedName. Value factories return new BlindValues,
 * the builder factory returns a new BlindBasicBlockBuilder, and block, attribute and initializer
 * registrations are discarded.
 */
using AX.Target.Builder.Itf;
using System.Collections.Generic;
using System.Linq;

namespace Target.AxUnit.BlindImpl
{
    internal class BlindFunction : IFunction
    {
        public BlindFunction(in FullyQualifiedName name) => Name = name;

        /// <summary>
        /// The assembler text is ignored; the result is an empty block built by a new
        /// BlindBasicBlockBuilder.
        /// </summary>
        public IBasicBlock CreateAssemblerBlock(string assembler) => CreateBasicBlockBuilder().Build();

        /// <summary>
        /// The block is not stored, so nothing added here can be retrieved later.
        /// </summary>
        public void AddBasicBlock(IBasicBlock basicBlock) { }

        public IValue CreateStaticNamedValue(string name, IType type, IInitializer? initializer = null) => new BlindValue();

        public IValue CreateImmediate(IType type, IReadOnlyList<byte> value) => new BlindValue();

        public void Finish() { }

        public IBasicBlockBuilder CreateBasicBlockBuilder() => new BlindBasicBlockBuilder();

        public IValue CreateNamedValue(string name, IType type, IInitializer? initializer = null) => new BlindValue();

        public IValue CreateExternNamedValue(FullyQualifiedName name, IType type) => new BlindValue();

        public FullyQualifiedName Name { get; }

        public IEnumerable<Attribute> GetAttributes() => Enumerable.Empty<Attribute>();

        /// <summary>
        /// No attribute is ever stored, so this always returns false and sets attribute to default;
        /// callers must check the bool before using attribute.
        /// </summary>
        public bool TryGetAttribute(string key, out Attribute attribute)
        {
            attribute = default!;
            return false;
        }

        public void AddAttribute(in Attribute attribute) { }
        public void SetValueInitializer(string name, IInitializer initializer)
        {
        }

        public IValue CreateRetentiveNamedValue(string name, IType type, IInitializer? initializer = null)
        {
            return new BlindValue();
        }

        /// <summary>
        /// The explicit interface member forwards to the public no-op, so calls through
        /// IAttributable behave exactly like direct calls.
        /// </summary>
        void IAttributable.AddAttribute(in Attribute attribute) => AddAttribute(attribute);
    }
}
