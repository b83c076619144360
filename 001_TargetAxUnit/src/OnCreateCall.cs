/*
 * Callback type for a call from a parent to a callee with arguments, returning a bool and a
 * nullable out value.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate bool OnCreateCall(IBasicBlockBuilder basicBlock, IFunction parent, IFunction callee,
        IReadOnlyCollection<Argument> args, out IValue? retValue);
}
