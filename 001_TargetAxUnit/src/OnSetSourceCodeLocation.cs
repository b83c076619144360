/*
 * Callback type pairing a debug location with a basic block and its parent function.
 */
using AX.Target.Builder.Itf.DebugInfo;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate void OnSetSourceCodeLocation(DebugLocation debugLocation, IBasicBlockBuilder basicBlock,
        IFunction parent);
}
