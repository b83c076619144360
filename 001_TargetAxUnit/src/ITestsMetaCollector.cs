using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    public interface ITestsMetaCollector
    {
        void AddTest(TestCaseMeta testcase);
        /// <summary>
        /// Name of the flag recorded as the name of the test-cases element in the metadata file.
        /// </summary>
        void SetTestsExecutedAddress(string finishedFlagName);
        // Should be called after all Test Cases were added (aka when the file is finished)
        void Finish();

        /// <summary>
        /// Written as the array-size attribute for the assert locations.
        /// </summary>
        void SetFailedAssertStorageSize(int arraySize);
        void SetFailedAssertVariableName(string assertBufferName);

        /// <summary>
        /// Returns the id that assert code uses to report its location; ids are dense and start at
        /// 0.
        /// </summary>
        ushort AddAssertLocation(DebugLocation debugLocation);
    }
}
