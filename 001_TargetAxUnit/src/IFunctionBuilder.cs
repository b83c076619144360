/*
 * Defines a ushort section type ID with FailedAssert set to 1, the possible test states, and the
 * kinds of mocking target.
 */
using AxUnit.Analyzer;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    public enum SectionTypeID : ushort
    {
        FailedAssert = 1,
    }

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
}
