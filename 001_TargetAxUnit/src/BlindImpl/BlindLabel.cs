/*
 * Label with no members; it is told apart only by reference identity.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit.BlindImpl
{
    class BlindLabel : ILabel
    {
    }
}
