/*
 * Callback type pairing a debug location with a function.
 */
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    internal delegate void OnSetDeclarationLocation(DebugLocation debugLocation, IFunction function);
}
