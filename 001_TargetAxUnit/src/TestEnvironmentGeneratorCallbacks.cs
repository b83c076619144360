/*
 * Bridges the callback interface to the event interface. Each On... method raises the matching
 * event with its arguments unchanged. Because of the null-conditional invoke, a call made while no
 * handler is attached does nothing. Generator code calls the methods, and listeners subscribe
 * through ITestEnvironmentGeneratorEvents.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    /// <summary>
    /// This class is only used internally
    /// </summary>
    internal class TestEnvironmentGeneratorCallbacks : ITestEnvironmentGeneratorCallbacks, ITestEnvironmentGeneratorEvents
    {
        /// <summary>
        /// A multicast event runs its handlers in subscription order, and an exception in one
        /// handler skips the remaining handlers and reaches the caller.
        /// </summary>
        public void OnBeforeTestExecution(FunctionBuilder functionBuilder, ushort testId)
            => OnBeforeTestExecutionEvent?.Invoke(functionBuilder, testId);

        public void OnAfterTestExecution(FunctionBuilder functionBuilder, ushort testId)
            => OnAfterTestExecutionEvent?.Invoke(functionBuilder, testId);

        public void OnTestEnvironmentSetup(FunctionBuilder functionBuilder)
            => OnTestEnvironmentSetupEvent?.Invoke(functionBuilder);

        public void OnTestEnvironmentTeardown(FunctionBuilder functionBuilder)
            => OnTestEnvironmentTeardownEvent?.Invoke(functionBuilder);

        public void OnTestFixtureInstantiation(IValue instance, IType instanceType)
            => OnTestFixtureInstantiationEvent?.Invoke(instance, instanceType);

        /// <summary>
        /// Field-like events: any number of handlers can subscribe, and they stay null until the
        /// first subscription.
        /// </summary>
        public event TestExecution? OnBeforeTestExecutionEvent;
        public event TestExecution? OnAfterTestExecutionEvent;
        public event TestEnvironment? OnTestEnvironmentSetupEvent;
        public event TestEnvironment? OnTestEnvironmentTeardownEvent;
        public event VariableInstantiation? OnTestFixtureInstantiationEvent;
    }
}
