/*
 * A function whose call code is produced by a delegate rather than by an ordinary call.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    using EmitIntrinsicDelegate = System.Func<AX.Target.Builder.Itf.DebugInfo.DebugLocation, IFunction, IBasicBlockBuilder, System.Collections.Generic.IReadOnlyCollection<Argument>, IValue>;

    internal interface IIntrinsicFunction : IFunction
    {
        EmitIntrinsicDelegate EmitIntrinsic { get; }
    }
}
