using AX.Target.Builder.Itf;
using AX.ST.Semantic.Model.Declarations;
using AxUnit.Analyzer;
using System;
using System.Collections.Generic;
using System.Linq;
using SemanticVersioning;
using AX.ST.Semantic.Model.Declarations.Types;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    class TestEnvironmentGenerator
    {
        public TestEnvironmentGenerator(ITestsMetaCollector testsMetaCollector, IModule module, Lazy<IValue> globalAssertValue, TestStates initialTestState, ITestEnvironmentGeneratorCallbacks generatorCallbacks)
        {
            GeneratorCallbacks = generatorCallbacks;
            InitialTestState = initialTestState;
            TestsMetaCollector = testsMetaCollector;
            Module = module;
            GlobalAssertValue = globalAssertValue;
            // One byte holding the initial test state, shared as the initializer of every per-test
            // result variable.
            TestVariableInitializer = module.TypeSystem.CreateScalarInitializer(module.TypeSystem.UInt8, new byte[] { (byte)InitialTestState });
            // Lazy, so the executed-tests counter global is only created once a first test is
            // added (forced in AddTestFunction).
            TestsExecutedGlobalVariable = new Lazy<IValue>(() => CreateGlobalVariable(TESTS_EXECUTED_GLOBAL_VARIABLE_NAME, TypeSystem.Int16));
        }

        readonly ITestEnvironmentGeneratorCallbacks GeneratorCallbacks;

        public TestStates InitialTestState { get; }

        IModule Module { get; }
        
        ITypeSystem TypeSystem => Module.TypeSystem;

        
        const string TESTS_EXECUTED_GLOBAL_VARIABLE_NAME = "axunit_TestsExecuted";
        Lazy<IValue> TestsExecutedGlobalVariable { get; }
        Lazy<IValue> GlobalAssertValue { get; }
        ITestsMetaCollector TestsMetaCollector { get; }
        
        /// <summary>
        /// Kept in insertion order; a test's index here is also its test id.
        /// </summary>
        List<TestFunctionData> Tests { get; } = new List<TestFunctionData>();
        /// <summary>
        /// One fixture instance global plus one default-value global per fixture type, filled in
        /// OnBodyGenerationStart before the runner is emitted.
        /// </summary>
        readonly Dictionary<IType, TestFixtureInstances> FixtureTypeToInstanceMap = new Dictionary<IType, TestFixtureInstances>();
        /// <summary>
        /// Parameter types per function, keyed by parameter name; a "this" entry is what marks a
        /// test as a method on a fixture rather than a plain function.
        /// </summary>
        readonly Dictionary<IFunction, IDictionary<string, IType>> FunctionParameterTypes = new Dictionary<IFunction, IDictionary<string, IType>>();
        /// <summary>
        /// Builds one generator instance and hooks its handlers to the instrumentation events;
        /// every registered action and handler closes over that same instance.
        /// </summary>
        public static void Register(IInstrumentationEvents instrumentationCallbacks, IEnumerable<AxUnitTestDeclaration> testCases, ITestsMetaCollector testsMetaCollector, IModule module, Lazy<IValue> globalAssertValue, TestStates initialTestState, ITestEnvironmentGeneratorCallbacks generatorCallbacks)
        {
            var instance = new TestEnvironmentGenerator(testsMetaCollector, module, globalAssertValue, initialTestState, generatorCallbacks);
            DebugLocationToAction debugLocationToAction = new DebugLocationToAction();
            foreach (AxUnitTestDeclaration testCase in testCases)
            {                
                debugLocationToAction.AddAction(testCase.FileName, testCase.Line, (function, _) =>
                {
                    foreach (var pragma in testCase.Pragmas)
                    {
                        instance.AddTestFunction(function, new TestCaseData(testCase, pragma));
                    }
                });
            }

            // With at least one test case the lazy assert global is created here; with none it is
            // never created by this class.
            if (testCases.Any())
            {
                var _ = globalAssertValue.Value;
            }

            // Forwards only the source name and start line of each declaration location, which is
            // how the actions above are matched.
            instrumentationCallbacks.OnSetDeclarationLocationEvent += (debugLocation, function) => debugLocationToAction.OnLocation(debugLocation.SourceName, debugLocation.StartLine, function);
            instrumentationCallbacks.OnBeforeImplementationStartEvent += instance.OnBodyGenerationStart;
            instrumentationCallbacks.OnFunctionDeclaredEvent += instance.OnFunctionDeclared;
        }

        void OnFunctionDeclared(AX.Target.Builder.Itf.IFunction function, Parameter returnParameter, IReadOnlyList<Parameter> parameters)
        {
            // A null parameter list maps to an empty dictionary, so the function counts as a plain
            // test. A repeated declaration of the same function overwrites the earlier entry.
            FunctionParameterTypes[function] = parameters == null ? new Dictionary<string, IType>() : parameters.ToDictionary(p => p.Name, p => p.Type);
        }

        void AddTestFunction(IFunction testFunction, TestCaseData testCaseData)
        {
            // Forces creation of the counter global so it exists whenever any test exists.
            var _ = TestsExecutedGlobalVariable.Value;

            // The check only fires once Count already exceeds 65535, so ids 0 through 65535 can be
            // assigned.
            if (Tests.Count > ushort.MaxValue) throw new InvalidOperationException("AxUnit can currently handle" + ushort.MaxValue + "tests");
            // The id is the test's position in Tests, e.g. the third added test gets id 2 and
            // result variable "axunit_Test_2_Result".
            var testId = (ushort)Tests.Count;

            var resultVariableName = "axunit_" + string.Format("Test_{0}_Result", testId);

            // The meta collector receives the same name the result global is created under below,
            // which links the reported test to its result byte.
            PushTestMeta(testId, testCaseData, resultVariableName);


            var testResultGlobalVariable = CreateGlobalVariable(resultVariableName, TypeSystem.UInt8, TestVariableInitializer);
            // Indexing FunctionParameterTypes throws if the function's declaration event has not
            // been seen yet.
            Tests.Add(new TestFunctionData(testFunction, FunctionParameterTypes[testFunction], testCaseData, testResultGlobalVariable, testId));
        }

        /// <summary>
        /// Creates the global and also registers it in the root debug scope under the same plain
        /// name, with no source location.
        /// </summary>
        IValue CreateGlobalVariable(string name, IType type, IInitializer initializer = null)
        {
            var value = Module.CreateGlobalVariable(new FullyQualifiedName(name), type, initializer);
            Module.GetDebugInfoBuilder().GetRootScope().AddGlobalVariableDI(name, type, DebugLocation.None);
            return value;
        }

        /// <summary>
        /// Pairs the global a fixture method runs against with a second global holding its initial
        /// state.
        /// </summary>
        private struct TestFixtureInstances
        {
            public IValue TestFixtureInstance;

            /// <summary>
            /// Copied into TestFixtureInstance before every method test, so each method test starts
            /// from the fixture's initial state.
            /// </summary>
            public IValue DefaultValue;

            public TestFixtureInstances(IValue testFixtureInstance, IValue defaultValue)
            {
                TestFixtureInstance = testFixtureInstance;
                DefaultValue = defaultValue;
            }
        }

        /// <summary>
        /// Emits the runner. Each cycle it sets the assert global to TRUE, runs setup on the first
        /// cycle, and exits once the counter reaches the test count. Otherwise it runs the first
        /// test whose result byte is zero, stores Succeeded or Failed, and increments the counter.
        /// </summary>
        void CreateTestEnvironment()
        {
            var testEnvFc = Module.AddFunction(new FullyQualifiedName("axunit_TestEnvironment"));

            // A cyclic entry function whose only body is a call to the runner function, so the
            // runner executes once per cycle.
            var entryFp = new FunctionBuilder(Module.AddEntryFunction(new FullyQualifiedName("axunit_TestEnvironmentOB"), Scheduling.NewCyclic()));
            entryFp.Create(b => b.CreateCall(testEnvFc, Array.Empty<Argument>()));
            entryFp.CreateReturn();
            entryFp.Finish();

            var funcBuilder = new FunctionBuilder(testEnvFc);

            var trueValue = funcBuilder.CreateImmediate(TypeSystem.Bool, new byte[] { 1 });
            var zeroInt16 = funcBuilder.CreateImmediate(TypeSystem.Int16, BitConverter.GetBytes((Int16)0));
            var nrOfTests = funcBuilder.CreateImmediate(TypeSystem.Int16, BitConverter.GetBytes((Int16)Tests.Count));
            // Tests are split by the presence of "this": plain functions are checked first, then
            // fixture methods, each group in id order.
            var testFunctions = Tests.Where(t => !t.ParameterTypes.ContainsKey("this")).ToArray();
            var testMethods = Tests.Where(t => t.ParameterTypes.ContainsKey("this")).ToArray();
            var zeroUInt = funcBuilder.CreateImmediate(TypeSystem.UInt8, BitConverter.GetBytes((Int16)0));
            var succeededValue = funcBuilder.CreateImmediate(TypeSystem.UInt8, BitConverter.GetBytes((Int16)TestStates.Succeeded));
            var failedValue = funcBuilder.CreateImmediate(TypeSystem.UInt8, BitConverter.GetBytes((Int16)TestStates.Failed));

            // Reset every cycle; after a test call, a value still equal to TRUE counts as success
            // and anything else as failure.
            funcBuilder.Create(b => b.CreateAssign(TypeSystem.Bool, GlobalAssertValue.Value, trueValue));

            // The counter is zero only before the first test block has completed, so setup runs on
            // the first cycle.
            funcBuilder.CreateIfThenElse(
                funcBuilder.Create(b => b.CreateCompareEqual(TypeSystem.Int16, TestsExecutedGlobalVariable.Value, zeroInt16)),
                (thenBuilder) =>
                {
                    GeneratorCallbacks.OnTestEnvironmentSetup(thenBuilder);
                },
                DoNothing);

            // E.g. with three tests, three cycles increment the counter to 3, and from then on
            // every cycle returns here without running anything.
            funcBuilder.CreateIfThenElse(
                funcBuilder.Create(b => b.CreateCompareGreaterEqualThan(TypeSystem.Int16, TestsExecutedGlobalVariable.Value, nrOfTests)),
                (exitBasicBlockBuilder) =>
                {
                    exitBasicBlockBuilder.CreateReturn();
                },
                (testCasesBlock) =>
                {
                    // End of the test cases block
                    var finishedLabel = testCasesBlock.GenerateLabelName();

                    // Execute tests that are not a method
                    for (short i = 0; i < testFunctions.Length; i++)
                    {
                        var testCase = testFunctions[i];
                        var testCaseData = testCase.TestCaseData;
                        var testResultsGlobalVariable = testCase.TestResultGlobalVariable;
                        // A zero result byte marks a test that has not yet been run.
                        var testResultIsZero = testCasesBlock.Create(b => b.CreateCompareEqual(TypeSystem.UInt8, zeroUInt, testResultsGlobalVariable));

                        // Only pending tests execute; the goto at the end of the branch skips all
                        // later tests, so one test runs per cycle.
                        funcBuilder.CreateIfThenElse(
                            testResultIsZero, 
                            (toExecuteBlock) =>
                            {
                                var testFunction = testCase.TestFunction;

                                GeneratorCallbacks.OnBeforeTestExecution(testCasesBlock, testCase.TestId);

                                var arguments = CreateArgumentsFromParameters(testCase.ParameterTypes, testCaseData.Parameters, funcBuilder);

                                toExecuteBlock.Create(b => b.CreateCall(testFunction, arguments));

                                GeneratorCallbacks.OnAfterTestExecution(funcBuilder, testCase.TestId);

                                // The outcome is read from the assert global right after the call
                                // and written once, so this test's result byte stops being zero
                                // and it is skipped in later cycles.
                                toExecuteBlock.CreateIfThenElse(
                                    toExecuteBlock.Create(b => b.CreateCompareEqual(TypeSystem.Bool, trueValue, GlobalAssertValue.Value)),
                                    (testSucceededBlock) =>
                                    {
                                        // Test succeeded
                                        testSucceededBlock.Create(b => b.CreateAssign(TypeSystem.UInt8, testResultsGlobalVariable, succeededValue));
                                    },
                                    (testFailedBlock) =>
                                    {
                                        // Test has failed
                                        testFailedBlock.Create(b => b.CreateAssign(TypeSystem.UInt8, testResultsGlobalVariable, failedValue));
                                    });


                                // Jumps past all remaining tests to the counter increment.
                                toExecuteBlock.CreateGoto(finishedLabel);
                            },
                            DoNothing);
                    }

                    // Execute tests that are methods
                    for (short i = 0; i < testMethods.Length; i++)
                    {
                        var testCase = testMethods[i];
                        var testCaseData = testCase.TestCaseData;
                        var testResultsGlobalVariable = testCase.TestResultGlobalVariable;
                        var testResultIsZero = testCasesBlock.Create(b => b.CreateCompareEqual(TypeSystem.UInt8, zeroUInt, testResultsGlobalVariable));

                        funcBuilder.CreateIfThenElse(
                            testResultIsZero,
                            (toExecuteBlock) =>
                            {
                                var testFunction = testCase.TestFunction;
                                var arguments = CreateArgumentsFromParameters(testCase.ParameterTypes, testCaseData.Parameters, funcBuilder);
                                // Restores the shared fixture instance from its default-value
                                // copy, so state left by an earlier method test does not carry
                                // over.
                                toExecuteBlock.Create(b => b.CreateAssign(testCase.ParameterTypes["this"], FixtureTypeToInstanceMap[testCase.ParameterTypes["this"]].TestFixtureInstance, FixtureTypeToInstanceMap[testCase.ParameterTypes["this"]].DefaultValue));
                                // The fixture instance is passed as the "this" argument, in first
                                // position.
                                arguments.Insert(0, new Argument("this", FixtureTypeToInstanceMap[testCase.ParameterTypes["this"]].TestFixtureInstance));
                                GeneratorCallbacks.OnBeforeTestExecution(testCasesBlock, testCase.TestId);

                                toExecuteBlock.Create(b => b.CreateCall(testFunction, arguments));

                                GeneratorCallbacks.OnAfterTestExecution(funcBuilder, testCase.TestId);

                                toExecuteBlock.CreateIfThenElse(
                                    toExecuteBlock.Create(b => b.CreateCompareEqual(TypeSystem.Bool, trueValue, GlobalAssertValue.Value)),
                                    (testSucceededBlock) =>
                                    {
                                        // Test succeeded
                                        testSucceededBlock.Create(b => b.CreateAssign(TypeSystem.UInt8, testResultsGlobalVariable, succeededValue));
                                    },
                                    (testFailedBlock) =>
                                    {
                                        // Test has failed
                                        testFailedBlock.Create(b => b.CreateAssign(TypeSystem.UInt8, testResultsGlobalVariable, failedValue));
                                    });
                                // Same as for plain functions: one test per cycle, then the
                                // counter increment.
                                toExecuteBlock.CreateGoto(finishedLabel);
                            },
                            DoNothing);
                        
                    }

                    // Reached by goto after a test has run, or by falling through when no test is
                    // pending; either way the counter goes up by one and the function returns.
                    testCasesBlock.CreateLabel(finishedLabel);
                    testCasesBlock.Create(b => b.CreateAssign(TypeSystem.Int16, TestsExecutedGlobalVariable.Value, testCasesBlock.Create(b => b.CreateAdd(TypeSystem.Int16, TestsExecutedGlobalVariable.Value, testCasesBlock.CreateImmediate(TypeSystem.Int16, BitConverter.GetBytes((Int16)1))))));
                    testCasesBlock.CreateReturn();
                });

            funcBuilder.CreateReturn();
            funcBuilder.Finish();
            
            // Gives the collector the name of the counter global, under which it was also
            // registered in debug info.
            TestsMetaCollector.SetTestsExecutedAddress(TESTS_EXECUTED_GLOBAL_VARIABLE_NAME);
        }

        public void OnBodyGenerationStart()
        {
            // Fixture globals are created first because the emitted method tests look them up in
            // FixtureTypeToInstanceMap.
            TestFunctionData[] testMethods = Tests.Where(t => t.ParameterTypes.ContainsKey("this")).ToArray();
            // GroupBy removes duplicates, so several methods on one fixture type share one
            // instance.
            IEnumerable<IType> neededFixtures = testMethods.Select(m => m.ParameterTypes["this"]).GroupBy(t => t).Select(g => g.Key);
            foreach (IType fixture in neededFixtures)
            {
                AddToTestFixtureInstances(fixture);
            }

            // With no tests, no runner or entry function is emitted.
            if(Tests.Any())
            {
                CreateTestEnvironment();
            }            
        }

        /// <summary>
        /// Does nothing for a type already in the map. Otherwise it creates two globals with the
        /// same empty structured initializer, one as the working instance and one as the default
        /// copy.
        /// </summary>
        void AddToTestFixtureInstances(IType testFixtureClass)
        {
            if (!FixtureTypeToInstanceMap.ContainsKey(testFixtureClass))
            {
                IInitializer initializer = TypeSystem.CreateStructuredTypeInitializer(testFixtureClass, new (FullyQualifiedName, IInitializer)[] { });
                IValue testFixtureInstance = CreateGlobalVariable("axunit_testfixture_instance_" + testFixtureClass.Name, testFixtureClass, initializer);
                IValue defaultValue = CreateGlobalVariable("axunit_testfixture_instance_default_values" + testFixtureClass.Name, testFixtureClass, initializer);

                FixtureTypeToInstanceMap[testFixtureClass] = new TestFixtureInstances(testFixtureInstance, defaultValue);
                // Lets the callbacks act on the newly created fixture instance global.
                GeneratorCallbacks.OnTestFixtureInstantiation(testFixtureInstance, testFixtureClass);
            }
        }


        public IInitializer TestVariableInitializer { get; }

        /// <summary>
        /// Records id, method name, result variable name, parameter text and source location for
        /// the test, in the same order ids are assigned.
        /// </summary>
        void PushTestMeta(ushort testId, TestCaseData testCaseData, string resultVariableName)
        {
            var meta = new TestCaseMeta(testId, testCaseData.TestMethodName, resultVariableName)
            {
                Parameter = testCaseData.ParameterString,
                SourceLocation = testCaseData.SourceLocation
            };
            TestsMetaCollector.AddTest(meta);
        }

        void DoNothing(FunctionBuilder obj)
        {
        }

        List<Argument> CreateArgumentsFromParameters(IDictionary<string, IType> parameterTypes, IEnumerable<AxUnitParameterDeclaration> parameterDecleration, FunctionBuilder caller)
        {
            var arguments = new List<Argument>();
            foreach (var parameterArg in parameterDecleration)
            {
                IValue argValue = CreateArgumentValue(parameterArg, parameterTypes[parameterArg.Name], caller);

                var arg = new Argument(parameterArg.Name, argValue);

                arguments.Add(arg);
            }

            return arguments;
        }

        /// <summary>
        /// When ConvertNeeded is set, the raw bytes are emitted as an immediate of the literal's
        /// own type and converted to the parameter type. Otherwise the bytes are used directly as
        /// the parameter type.
        /// </summary>
        IValue CreateArgumentValue(AxUnitParameterDeclaration parameterDecl, IType argumentType, FunctionBuilder caller)
        {
            if (parameterDecl.ConvertNeeded)
            {
                var immValueType = GetType(parameterDecl.ArgumentType);
                var immValue = caller.CreateImmediate(immValueType, parameterDecl.ArgumentValue);
                return caller.CreateConvert(argumentType, immValueType, immValue);
            }
            else
            {
                return caller.CreateImmediate(argumentType, parameterDecl.ArgumentValue);
            }
        }

        /// <summary>
        /// Lazily built cache from declarations to type-system types, created by GetTypeMap and
        /// extended with string types by AddTypeToTypeSystem.
        /// </summary>
        Dictionary<ITypeDeclaration, IType> m_TypeMap;

        Dictionary<ITypeDeclaration, IType> GetTypeMap()
        {
            if (m_TypeMap != null) return m_TypeMap;
            // Maps elementary declarations to types of the same bit width and signedness, e.g. Int
            // to Int16 and UDInt to UInt32.
            m_TypeMap = new Dictionary<ITypeDeclaration, IType>
            {
                [PredefinedTypeDeclarations.Bool] = Module.TypeSystem.Bool,

                [PredefinedTypeDeclarations.Byte] = Module.TypeSystem.Byte8,
                [PredefinedTypeDeclarations.Word] = Module.TypeSystem.Byte16,
                [PredefinedTypeDeclarations.DWord] = Module.TypeSystem.Byte32,
                [PredefinedTypeDeclarations.LWord] = Module.TypeSystem.Byte64,

                [PredefinedTypeDeclarations.SInt] = Module.TypeSystem.Int8,
                [PredefinedTypeDeclarations.Int] = Module.TypeSystem.Int16,
                [PredefinedTypeDeclarations.DInt] = Module.TypeSystem.Int32,
                [PredefinedTypeDeclarations.LInt] = Module.TypeSystem.Int64,

                [PredefinedTypeDeclarations.USInt] = Module.TypeSystem.UInt8,
                [PredefinedTypeDeclarations.UInt] = Module.TypeSystem.UInt16,
                [PredefinedTypeDeclarations.UDInt] = Module.TypeSystem.UInt32,
                [PredefinedTypeDeclarations.ULInt] = Module.TypeSystem.UInt64,

                [PredefinedTypeDeclarations.Real] = Module.TypeSystem.Float,
                [PredefinedTypeDeclarations.LReal] = Module.TypeSystem.Double,

                [PredefinedTypeDeclarations.Char] = Module.TypeSystem.Char,
                [PredefinedTypeDeclarations.WChar] = Module.TypeSystem.WChar,
            };

            return m_TypeMap;
        }

        /// <summary>
        /// Returns the cached type if present. Otherwise it creates and caches a string type for a
        /// string declaration with an 8- or 16-bit character type. For any other case it returns
        /// null.
        /// </summary>
        IType AddTypeToTypeSystem(ITypeDeclaration typeDecl)
        {
            var map = GetTypeMap();
            if (!map.TryGetValue(typeDecl, out var type))
            {     
                switch(typeDecl)
                {
                    case IStringTypeDeclaration stringDecl:
                        // A null character type or any other bit width leaves type null, which is
                        // returned.
                        switch(stringDecl.CharType?.BitWidth)
                        {
                            case 16:
                                type = Module.TypeSystem.CreateStringType(typeDecl.FullyQualifiedName!.Value, Module.TypeSystem.WChar, (uint)stringDecl.Capacity);
                                // m_TypeMap is the same dictionary as map, since GetTypeMap has
                                // already run.
                                m_TypeMap.Add(typeDecl, type);
                                break;
                            case 8:
                                type = Module.TypeSystem.CreateStringType(typeDecl.FullyQualifiedName!.Value, Module.TypeSystem.Char, (uint)stringDecl.Capacity);
                                m_TypeMap.Add(typeDecl, type);
                                break;
                            default:
                                break;
                        }
                        break;
                    default:
                        return null;
                }                  
            }
            return type;
        }

        IType GetType(ITypeDeclaration typeDecl)
        {
            // Lookup order is the module's type system by fully qualified name, then the
            // elementary or string mapping. If both give null, it throws.
            return TypeSystem.GetType(typeDecl.FullyQualifiedName!.Value) ?? AddTypeToTypeSystem(typeDecl) ?? throw new InvalidOperationException("No type to map " + typeDecl.FullyQualifiedName + " in type system");
        }
    }
}
