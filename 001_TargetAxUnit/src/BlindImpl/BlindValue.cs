/*
 * Empty value returned by every value factory of the Blind types.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit.BlindImpl
{
    class BlindValue : IValue
    {
    }
}
