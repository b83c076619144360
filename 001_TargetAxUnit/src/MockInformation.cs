using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    /**
     * Tracks the information about each call to a mockable function
     */
    class MockInformation
    {
        /**
         * This class tracks the information of the function that is mocked and also its mocks
         * 
         * @param dispatcherVariablesIndex Index into the variable array of the dispatcher that is filled with the path of the current mock. (see documentation variable array) 
         */
        public MockInformation(int dispatcherVariablesIndex, MockingTarget mockingTarget)
        {
            this.DispatcherVariablesIndex = dispatcherVariablesIndex;
            this.MockingTarget = mockingTarget;
        }

        /** 
         * Creates a new Mock for this mockee
         * 
         * @param callLocation File&nbsp;path and line of the other code location
         * @return The Mock that was created.
         */
        public Mock AddMockCall(string callLocation)
        {
            // Numbers start at 1 and follow the count; a repeated location replaces its entry
            // without raising the count, so the next number can repeat one already given.
            var mock = new Mock() { Nr = (uint)(this.Mocks.Count + 1) };
            // One mock per call location: a second call for the same "path:line" overwrites the
            // first.
            this.Mocks[callLocation] = mock;
            return mock;
        }
        
        /**
         * The function that is used to check the state of the mock
         */
        public IFunction Dispatcher { get; set; }

        /**
         * The function that is being mocked
         */
        public IFunction Mockee { get; set; }

        /**
         * Access to all mocks
         * A location ("path:line") is given on which a corresponding IFunction (the mock) is returned.
         * @see documentation variable array
         */
        public readonly IDictionary<string, Mock> Mocks = new Dictionary<string, Mock>();
        
        /**
         * Index into the variable array of the dispatcher that is filled with the current path of the mock. 
         * @see documentation variable array
         */
        public readonly int DispatcherVariablesIndex;
        public readonly MockingTarget MockingTarget;

        /**
         * Contains the information of the mock
         */
        public class Mock
        {
            /// <summary>
            /// One-based number assigned by AddMockCall.
            /// </summary>
            public uint Nr;
            /// <summary>
            /// Left unset by AddMockCall; the caller assigns it.
            /// </summary>
            public IFunction MockFn;
        }
    }
}
