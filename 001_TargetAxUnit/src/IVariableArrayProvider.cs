/*
 * Contract that writes values through a FunctionBuilder, returning an int index, and has a Finish
 * step.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal interface IVariableArrayProvider
    {
        int WriteToIndex(FunctionBuilder fnBuilder, IValue value);
        void Finish();
    }
}
