/*
 * Callback type that receives a single type and returns nothing.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate void OnTypeDeclared(IType type);
}
