/*
 * Callback type taking a basic block builder and its parent function, returning nothing.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate void OnBasicBlockBegin(IBasicBlockBuilder basicBlockBuilder, IFunction parent);
}
