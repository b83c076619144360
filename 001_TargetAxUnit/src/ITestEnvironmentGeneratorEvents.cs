using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    /// <summary>
    /// Delegate for an Action in the test environment
    /// (everything inside the main function of the target binary)
    /// </summary>
    /// <param name="functionBuilder"></param>
    /// <param name="testCaseId"></param>
    internal delegate void TestExecution(FunctionBuilder functionBuilder, ushort testCaseId);
    /// <summary>
    /// Hook that emits code into the environment function outside any single test case.
    /// </summary>
    internal delegate void TestEnvironment(FunctionBuilder functionBuilder);
    internal delegate void VariableInstantiation(IValue instance, IType instanceType);

    /// <summary>
    /// Implemented by the generator side; each call is forwarded to the matching event.
    /// </summary>
    internal interface ITestEnvironmentGeneratorCallbacks
    {
        void OnBeforeTestExecution(FunctionBuilder functionBuilder, ushort testCaseTestId);
        void OnAfterTestExecution(FunctionBuilder functionBuilder, ushort testCaseTestId);
        void OnTestEnvironmentSetup(FunctionBuilder functionBuilder);
        void OnTestEnvironmentTeardown(FunctionBuilder functionBuilder);
        void OnTestFixtureInstantiation(IValue instance, IType instanceType);
    }

    internal interface ITestEnvironmentGeneratorEvents
    {
        /// <summary>
        /// This event is emitted right before a new test execution begins 
        /// So is the first event to be emitted after OnSetup()
        /// </summary>
        event TestExecution? OnBeforeTestExecutionEvent;
        /// <summary>
        /// This event is emitted after a test case was executed and was not skipped
        /// </summary>
        event TestExecution? OnAfterTestExecutionEvent;
        /// <summary>
        /// This event happens before any of the test cases begins execution
        /// So this is the first event to be emitted
        /// </summary>
        event TestEnvironment? OnTestEnvironmentSetupEvent;
        /// <summary>
        /// This event is emitted after all test cases have been executed
        /// This event is emitted last, right before the application is supposed to get terminated
        /// </summary>
        event TestEnvironment? OnTestEnvironmentTeardownEvent;
        /// <summary>
        /// This event is emitted when a TestCase method is being called, but before any 
        /// TestMethod (so not the TestCase itself) has been called.
        /// </summary>
        event VariableInstantiation? OnTestFixtureInstantiationEvent;
    }
}
