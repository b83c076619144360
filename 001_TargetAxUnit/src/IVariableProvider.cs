/*
 * Contract that hands out variables one at a time through GetNext.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    public interface IVariableProvider
    {
        IVariable GetNext();
    }
}
