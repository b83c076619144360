/*
 * IntrinsicFunction is nested in IntrinsicEmitter: a BlindFunction that also implements
 * IIntrinsicFunction and carries the emit callback passed at construction. The callback property
 * has only a getter, so it cannot be swapped after the object is built.
 */
using AX.Target.Builder.Itf;
using System;
using System.Collections.Generic;
using AX.Target.Builder.Itf.DebugInfo;
using Attr = AX.Target.Builder.Itf.Attribute;

namespace Target.AxUnit
{
    internal partial class IntrinsicEmitter
    {
        internal class IntrinsicFunction
            : BlindImpl.BlindFunction, IIntrinsicFunction
        {
            public IntrinsicFunction(in FullyQualifiedName name,
                Func<DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue> emitFunc)
                : base(in name)
            {
                EmitIntrinsic = emitFunc;
            }

            public Func<DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue> EmitIntrinsic { get; }

            /// <summary>
            /// The explicit IAttributable implementation forwards to the class's own AddAttribute
            /// with the same in argument.
            /// </summary>
            void IAttributable.AddAttribute(in Attr attribute) => AddAttribute(in attribute);
        }
    }
}
