/*
 * Same shape as OnCreateCall but declared separately for virtual calls: a bool result plus a
 * nullable out value.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate bool OnCreateVirtualCall(IBasicBlockBuilder basicBlock, IFunction parent, IFunction callee,
        IReadOnlyCollection<Argument> args, out IValue? retValue);
}
