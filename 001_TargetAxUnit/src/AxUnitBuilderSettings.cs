/*
 * Options for a test build: coverage defaults off, initial state Skip.
 */
namespace Target.AxUnit
{
    public class AxUnitBuilderSettings
    {
        public bool CreateCoverage { get; set; } = false;
        public TestStates InitialTestState { get; set; } = TestStates.Skip;
    }
}
