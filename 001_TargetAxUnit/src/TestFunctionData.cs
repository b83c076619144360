/*
 * Holds the facts gathered about one test function: the function itself, its parameter types keyed
 * by name, its test-case data, the global variable that receives its result, and its numeric ID.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    /// <summary>
    /// AxUnit Information about a function
    /// </summary>
    internal class TestFunctionData
    {
        public IFunction TestFunction { get; }
        /// <summary>
        /// The dictionary is stored by reference, so later changes made by the caller are visible
        /// through this property.
        /// </summary>
        public IDictionary<string, IType> ParameterTypes { get; }
        public TestCaseData TestCaseData { get; }
        public IValue TestResultGlobalVariable { get; }
        /// <summary>
        /// Same ushort width as TestCaseMeta.ID.
        /// </summary>
        public ushort TestId { get; }

        public TestFunctionData(IFunction testFunction, IDictionary<string, IType> parameterTypes, TestCaseData testCaseData,
            IValue testResultGlobalVariable, ushort testId)
        {
            TestFunction = testFunction;
            ParameterTypes = parameterTypes;
            TestCaseData = testCaseData;
            TestResultGlobalVariable = testResultGlobalVariable;
            TestId = testId;
        }
    }
}
