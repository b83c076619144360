using AxUnit.Analyzer;
using AX.Target.Builder.Itf;
using static AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    /// <summary>
    /// Backed by ushort, so section IDs must fit in 16 bits.
    /// </summary>
    public enum SectionTypeID : ushort
    {
        FailedAssert = 1,
    }

    /// <summary>
    /// Test outcome; ToBeExecuted is the default value zero.
    /// </summary>
    public enum TestStates
    {
        ToBeExecuted,
        Succeeded,
        Failed,
        Skip,
        Ignore,
    }

    internal enum MockingTarget
    {
        Fc,
        Fb,
        Method,
    }

    internal delegate void TestEnvironment(FunctionBuilder functionBuilder);
    /// <summary>
    /// Test IDs are ushort, limiting tests to 65535 plus zero.
    /// </summary>
    internal delegate void TestExecution(FunctionBuilder functionBuilder, ushort testId);

    internal delegate void VariableInstantiation(IValue variable, IType variableType);
}
