/*
 * Basic block stub whose Label property creates a new label on each read.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit.BlindImpl
{
    class BlindBasicBlock : IBasicBlock
    {
        public ILabel Label => new BlindLabel();
    }
}
