/*
 * Redirects calls to mocked functions, methods and function blocks in generated test code through
 * generated dispatcher functions. Register groups the analyzer's mock records by mockee, then
 * hooks instrumentation events that record signatures, type members, test fixtures and the payload
 * type. Once implementation starts, it builds one dispatcher per mockee. Each mockee owns one slot
 * in two global arrays: a UInt16 that selects which implementation runs, where 0 means the real
 * one, and a payload reference. Intrinsic Mock calls in test code write these slots, every test
 * resets them first, and each dispatcher reads them to call either the mockee or the chosen mock.
 */
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;
using System.Collections.Generic;
using System.Linq;
using VarIndex = System.Int32;

namespace Target.AxUnit
{
    class MockingInstrumentation
    {
        /// <summary>
        /// Module into which globals and dispatcher functions are emitted.
        /// </summary>
        private readonly IModule Module;
        private readonly ITypeSystem TypeSystem;
        /// <summary>
        /// Built on first access, so it holds the Dispatcher values as they are at that moment. It
        /// must not be read before CreateDispatcherFunctionsOnStartImplementation has filled them
        /// in.
        /// </summary>
        private readonly System.Lazy<Dictionary<IFunction, IFunction>> MockeeToDispatcherMap;
        /// <summary>
        /// Maps a mock call's source location, written as "file:line", to every (slot index, mock)
        /// pair registered at that location. A Mock intrinsic is matched to its dispatcher slots
        /// through this key.
        /// </summary>
        private readonly System.Linq.ILookup<string, (int, MockInformation.Mock)> MockInfosLookup;
        /// <summary>
        /// One per MockInformation, so one per distinct mockee. This sets the extent of both global
        /// slot arrays.
        /// </summary>
        private readonly int CountOfDispatcherVariables;

        /// <summary>
        /// Descriptors of the AxUnit intrinsics that CreateIntrinsicEmitter recognises. The two
        /// Mock overloads differ only by the optional payload parameter.
        /// </summary>
        private readonly IAxUnitFunctionDeclaration MockFunctionDeclaration;
        private readonly IAxUnitFunctionDeclaration MockWithPayloadFunctionDeclarationWith;
        private readonly IAxUnitFunctionDeclaration GetPayloadFunctionDeclaration;

        /// <summary>
        /// Stays null until OnTypeDeclared sees the payload reference type. The payload globals,
        /// test resets and dispatchers all depend on it.
        /// </summary>
        private IType PayloadType;
        private IValue PayloadDefaultVaule;
        private const string PayloadPrefix = "axunit_mock_payload";

        private readonly IValue GlobalDispatcherCurrentImplVar; // contains an index which dispatcher gets chosen from a mock
        private readonly IType GlobalDispatcherCurrentImplVarType;
        private IValue GlobalDispatcherCurrentPayloadVar; // contains an index which payload variable is used
        private IType GlobalDispatcherCurrentPayloadVarType;

        /// <summary>
        /// Return parameter and parameter list of every declared function, recorded so a dispatcher
        /// can copy a mockee's signature and match the mock's parameters.
        /// </summary>
        private readonly Dictionary<IFunction, (Parameter, IReadOnlyList<Parameter>)> FunctionParameterMap = new Dictionary<IFunction, (Parameter, IReadOnlyList<Parameter>)>();

        /// <summary>
        /// Members of each declared type, in declaration order. Function block dispatchers use this
        /// list to copy instance state field by field.
        /// </summary>
        private readonly Dictionary<IType, IList<(string, IType)>> TypeMemberMap = new Dictionary<IType, IList<(string, IType)>>();
        /// <summary>
        /// Instance variable per test fixture type. Method dispatchers pass it as "this" to a mock.
        /// </summary>
        private readonly Dictionary<IType, IValue> TestFixturesMap = new Dictionary<IType, IValue>();

        // Global value holding the a specific payload depending on the current function
        private Dictionary<IFunction, IValue> PayloadMap = new Dictionary<IFunction, IValue>();

        /// <summary>
        /// Private because Register is the only place that builds an instance. Register wires it to
        /// the events in the same step.
        /// </summary>
        private MockingInstrumentation(IModule module, List<MockInformation> mockInfos)
        {
            this.Module = module;
            this.TypeSystem = module.TypeSystem;

            // Flattens every mockee's mock calls into (call key, slot index, mock) entries. A key
            // that appears under several mockees yields several entries.
            this.MockInfosLookup = mockInfos.SelectMany(mi => mi.Mocks.Select(mo => (mi, mo))).ToLookup(mimo => mimo.mo.Key, mimo => (mimo.mi.DispatcherVariablesIndex, mimo.mo.Value));
            this.MockeeToDispatcherMap = new System.Lazy<Dictionary<IFunction, IFunction>>(() => mockInfos.ToDictionary(p => p.Mockee, p => p.Dispatcher));
            this.CountOfDispatcherVariables = mockInfos.Count();

            this.MockFunctionDeclaration = new AxUnitFunctionDeclaration("AxUnit.Mocking.Mock", null, ("mockeeFn", "string"), ("mockFn", "string"));
            this.MockWithPayloadFunctionDeclarationWith = new AxUnitFunctionDeclaration("AxUnit.Mocking.Mock", null, ("mockeeFn", "string"), ("mockFn", "string"), ("payload", "ref_to AxUnit.Mocking.IPayload"));
            this.GetPayloadFunctionDeclaration = new AxUnitFunctionDeclaration("AxUnit.Mocking.GetPayload", "ref_to AxUnit.Mocking.IPayload");

            var dispatcherCurrentImplTypeName = (FullyQualifiedName)"axunit_dispatcher_current_impl_type";
            // The element type is UInt16, and each element holds the Nr of the selected mock for
            // one mockee.
            this.GlobalDispatcherCurrentImplVarType = Module.TypeSystem.CreateArrayTypeBuilder(ref dispatcherCurrentImplTypeName, TypeSystem.UInt16).AddDimension(0, CountOfDispatcherVariables).Build();
            this.GlobalDispatcherCurrentImplVar = module.CreateGlobalVariable("axunit_dispatcher_current_impl_var", GlobalDispatcherCurrentImplVarType, null);
        }

        /// <summary>
        /// Entry point. It groups the mock records, creates the shared instance and subscribes its
        /// handlers. Targets that are only known later, such as IFunction objects, are bound
        /// through deferred actions that run on function declaration.
        /// </summary>
        public static void Register(IInstrumentationEvents instrumentationCallbacks, IModule module, IEnumerable<global::AxUnit.Analyzer.Mocking.MockInformation> mockRelevantFunctions, ITestEnvironmentGeneratorEvents testEnvGeneratorEvents)
        {
            var functionDeclToAction = new FunctionDeclarationToAction();
            var mockInfos = new List<MockInformation>();
            var count_info = 0;

            // Each group holds all mock records that replace the same mockee declaration. The
            // group's position becomes that mockee's slot index.
            foreach (var mockGroup in mockRelevantFunctions
                                            .GroupBy(call => call.MockeeFnDeclaration, call => call)
                                            .ToArray()) // Makes this "lazy" evaluation eager.
            {
                // The target kind (method, FC or FB) is taken from the group's first record. All
                // calls in the group are treated as that kind.
                var mockInfo = new MockInformation(count_info++, mockGroup.First().MockingTarget.AsTarget());
                mockInfos.Add(mockInfo);

                // The mockee's IFunction does not exist yet. The action fills it in when its
                // declaration is reported.
                functionDeclToAction.AddAction(mockGroup.Key, functiontarget =>
                {
                    mockInfo.Mockee = functiontarget;
                });

                foreach (var mock in mockGroup)
                {
                    // The key uses a 1-based line: the 0-based StartLinePosition.Line of 11
                    // becomes "file:12". It must match the "SourceName:StartLine" key that
                    // CreateEmitMockSetup builds from debug info.
                    var call = mockInfo.AddMockCall($"{mock.CallLocation.Filename}:{mock.CallLocation.StartLinePosition.Line + 1}");
                    functionDeclToAction.AddAction(mock.MockFnDeclaration, functiontarget =>
                    {
                        call.MockFn = functiontarget;
                    });
                }
            }

            var instance = new MockingInstrumentation(module, mockInfos);
            // Dispatchers can only be built at implementation start. By then every mockee, mock
            // function, signature, member list and fixture has been reported through the events
            // below.
            instrumentationCallbacks.OnImplementationStartEvent += () => instance.CreateDispatcherFunctionsOnStartImplementation(mockInfos, module);
            // Plain and virtual calls use the same redirect, so both kinds of call to a mockee
            // reach its dispatcher.
            instrumentationCallbacks.OnCreateCallEvent += instance.OnCreateMockeeCall;
            instrumentationCallbacks.OnCreateVirtualCallEvent += instance.OnCreateMockeeCall;
            instrumentationCallbacks.OnFunctionDeclaredEvent += instance.OnFunctionDeclared;
            // Runs after the instance's own handler, which records the signature. It binds the
            // mockee and mock functions into mockInfos.
            instrumentationCallbacks.OnFunctionDeclaredEvent += functionDeclToAction.OnFunctionDeclared;
            instrumentationCallbacks.OnTypeDeclaredEvent += instance.OnTypeDeclared;
            instrumentationCallbacks.OnMemberDeclaredEvent += instance.OnMembersDeclared;
            testEnvGeneratorEvents.OnBeforeTestExecutionEvent += instance.OnBeforeTestExecution;
            testEnvGeneratorEvents.OnTestFixtureInstantiationEvent += instance.OnTestFixtureInstantiation;
            IntrinsicEmitter.Register(instrumentationCallbacks, instance.CreateIntrinsicEmitter);
        }

        /// <summary>
        /// The latest variable for a type wins if the same fixture type is instantiated more than
        /// once.
        /// </summary>
        private void OnTestFixtureInstantiation(IValue variable, IType variabletype)
        {
            this.TestFixturesMap[variabletype] = variable;
        }

        /// <summary>
        /// Appends in the order the events arrive. Member order decides the order of field copies
        /// in function block dispatchers.
        /// </summary>
        private void OnMembersDeclared(IType parent, string memberName, IType memberType)
        {
            if (!this.TypeMemberMap.TryGetValue(parent, out var memberlist))
            {
                memberlist = new List<(string, IType)>();
                this.TypeMemberMap.Add(parent, memberlist);
            }
            memberlist.Add((memberName, memberType));
        }

        private void OnTypeDeclared(IType type)
        {
            var name = type.Name;
            // Matched case-insensitively by its full name. Only this one type triggers creation of
            // the payload default global and the per-slot payload array.
            if (name.ToString().Equals("ref_to AxUnit.Mocking.IPayload", System.StringComparison.InvariantCultureIgnoreCase))
            {
                this.PayloadType = type;
                this.PayloadDefaultVaule = Module.CreateGlobalVariable("axunit_payload_default_value", PayloadType, null);
                var dispatcherCurrentPayloadTypeName = (FullyQualifiedName)"axunit_dispatcher_current_payload_type";
                this.GlobalDispatcherCurrentPayloadVarType = Module.TypeSystem.CreateArrayTypeBuilder(ref dispatcherCurrentPayloadTypeName, PayloadType).AddDimension(0, CountOfDispatcherVariables).Build();
                this.GlobalDispatcherCurrentPayloadVar = Module.CreateGlobalVariable("axunit_dispatcher_current_payload_var", GlobalDispatcherCurrentPayloadVarType, null);
            }
        }

        /// <summary>
        /// Emitted at the start of each test. It zeroes every selector slot, so all mockees run
        /// their real implementation again, and clears every payload slot. Mocks set by an earlier
        /// test therefore do not leak into this one.
        /// </summary>
        private void OnBeforeTestExecution(FunctionBuilder functionBuilder, ushort testId)
        {
            var zeroValue = functionBuilder.CreateImmediate(TypeSystem.UInt16, System.BitConverter.GetBytes((ushort)0));
            // With three mockees this emits three pairs of assignments, for slots 0, 1 and 2.
            for (var i = 0; i < CountOfDispatcherVariables; ++i)
            {
                var index = new[] { (TypeSystem.Int32, functionBuilder.CreateImmediate(TypeSystem.Int32, System.BitConverter.GetBytes(i))) };

                var dispatcherVariable = functionBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentImplVarType, this.GlobalDispatcherCurrentImplVar, index));
                functionBuilder.Create(b => b.CreateAssign(TypeSystem.UInt16, dispatcherVariable, zeroValue));

                var payloadVariable = functionBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentPayloadVarType, this.GlobalDispatcherCurrentPayloadVar, index));
                // Requires PayloadType and the payload globals, so the payload type must already
                // be declared.
                functionBuilder.Create(b => b.CreateAssign(this.PayloadType, payloadVariable, this.PayloadDefaultVaule));
            }
        }

        private void OnFunctionDeclared(IFunction function, Parameter returnparameter, IReadOnlyList<Parameter> parameters)
        {
            FunctionParameterMap[function] = (returnparameter, parameters);
        }

        /// <summary>
        /// Returning true tells the instrumentation that the call was emitted here, as a call to
        /// the dispatcher with the same arguments. Returning false leaves the call to a callee that
        /// is not mocked unchanged.
        /// </summary>
        private bool OnCreateMockeeCall(IBasicBlockBuilder basicBlock, IFunction parent, IFunction callee, IReadOnlyCollection<Argument> args, out IValue retValue)
        {
            // The first lookup builds the lazy mockee-to-dispatcher map.
            if (MockeeToDispatcherMap.Value.TryGetValue(callee, out var dispatcher))
            {
                retValue = basicBlock.CreateCall(dispatcher, args);
                return true;
            }
            else
            {
                retValue = null;
                return false;
            }
        }

        /// <summary>
        /// Returns an emitter only for the AxUnit Mock and GetPayload intrinsics. It returns null
        /// for any other declaration.
        /// </summary>
        private System.Func<AX.Target.Builder.Itf.DebugInfo.DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue> CreateIntrinsicEmitter(IAxUnitFunctionDeclaration functionDeclaration)
        {
            if (MockFunctionDeclaration.Equals(functionDeclaration) || MockWithPayloadFunctionDeclarationWith.Equals(functionDeclaration)) return CreateEmitMockSetup();
            if (GetPayloadFunctionDeclaration.Equals(functionDeclaration)) return CreateEmitGetPayload();
            return null;
        }

        /// <summary>
        /// Emits no code. GetPayload evaluates to the payload global that belongs to the calling
        /// function, which the dispatcher fills just before it calls that mock function.
        /// </summary>
        private System.Func<AX.Target.Builder.Itf.DebugInfo.DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue> CreateEmitGetPayload()
        {
            return (debugLocation, caller, basicBlock, arguments) =>
            {
                // Looked up by the caller, so GetPayload only finds a payload when it is used
                // inside a registered mock function.
                if (PayloadMap.TryGetValue(caller, out var payload)) return payload;
                else return PayloadDefaultVaule; // should not be happens
            };
        }

        /// <summary>
        /// Emits the effect of a Mock call in test code. It selects the mock registered for this
        /// call site in every slot mapped to the location, and it stores the payload argument if
        /// one is given.
        /// </summary>
        private System.Func<AX.Target.Builder.Itf.DebugInfo.DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue> CreateEmitMockSetup()
        {
            return (debugLocation, caller, basicBlock, arguments) =>
            {
                var dispatchers = MockInfosLookup[$"{debugLocation.SourceName}:{(debugLocation.StartLine)}"];
                foreach (var (nr, call) in dispatchers)
                {
                    var index = new[] { (TypeSystem.Int32, caller.CreateImmediate(TypeSystem.Int32, System.BitConverter.GetBytes(nr))) };
                    var dispatcher = basicBlock.CreateArrayAccess(this.GlobalDispatcherCurrentImplVarType, this.GlobalDispatcherCurrentImplVar, index);
                    // Writes the mock's Nr into the slot. From now on the dispatcher with this
                    // slot index calls that mock instead of the mockee.
                    basicBlock.CreateAssign(TypeSystem.UInt16, dispatcher, caller.CreateImmediate(TypeSystem.UInt16, System.BitConverter.GetBytes((ushort)call.Nr)));

                    // The payload argument is present only in the three-parameter overload. With
                    // the two-parameter form the slot keeps its current payload.
                    var arg = arguments.Where(a => a.ParameterName == "payload").Select(a => a.Value).FirstOrDefault();
                    if (arg != null)
                    {
                        var payloadVariables = basicBlock.CreateArrayAccess(this.GlobalDispatcherCurrentPayloadVarType, this.GlobalDispatcherCurrentPayloadVar, index);
                        basicBlock.CreateAssign(PayloadType, payloadVariables, arg);
                    }
                }
                // Mock is emitted as a statement and yields no value.
                IValue ret = null;
                return ret;
            };
        }

        /// <summary>
        /// Runs at implementation start. It first creates one payload global per distinct mock
        /// function, then one dispatcher per mockee, chosen by target kind.
        /// </summary>
        private void CreateDispatcherFunctionsOnStartImplementation(List<MockInformation> mockInfos, IModule module)
        {
            // Feeds the numbering of dispatcher names. It advances only when one of the three
            // known target kinds creates a dispatcher.
            uint number = 0;
            // The HashSet removes duplicates, so a mock function used for several mockees or call
            // sites shares a single payload global.
            var hashset = new HashSet<IFunction>(mockInfos.SelectMany(mo => mo.Mocks.Select(mock => mock.Value.MockFn)));
            foreach (var func in hashset)
            {
                // Names are numbered by the map's current size: the first function gets
                // axunit_mock_payload0, the second axunit_mock_payload1, and so on.
                PayloadMap.Add(func, module.CreateGlobalVariable(PayloadPrefix + PayloadMap.Count.ToString(), this.PayloadType, null));
            }
            foreach (var mockInfo in mockInfos)
            {
                // A target kind that is not listed here leaves Dispatcher unset.
                switch (mockInfo.MockingTarget)
                {
                    case MockingTarget.Method:
                        mockInfo.Dispatcher = CreateMethodDispatcherFunction(module, number++, mockInfo.Mockee!, mockInfo.DispatcherVariablesIndex, mockInfo.Mocks.Values);
                        break;
                    case MockingTarget.Fc:
                        mockInfo.Dispatcher = CreateFcDispatcherFunction(module, number++, mockInfo.Mockee!, mockInfo.DispatcherVariablesIndex, mockInfo.Mocks.Values);
                        break;
                    case MockingTarget.Fb:
                        mockInfo.Dispatcher = CreateFbDispatcherFunction(module, number++, mockInfo.Mockee!, mockInfo.DispatcherVariablesIndex, mockInfo.Mocks.Values);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a dispatcher with the mockee's exact signature. With selector 0 it forwards all
        /// parameters to the mockee. Otherwise it calls the mock whose Nr equals the selector, with
        /// the fixture instance as "this". No match calls nothing.
        /// </summary>
        private IFunction CreateMethodDispatcherFunction(IModule module, uint nr, IFunction mockeeFn, VarIndex dispatcher_var_index, ICollection<MockInformation.Mock> mockInformation)
        {
            var mockeeParams = FunctionParameterMap[mockeeFn];
            var dispatcher = module.AddFunction($"axunit_dispatcher_{nr}_{mockeeFn.Name}", mockeeParams.Item1, mockeeParams.Item2);
            var funcBuilder = new FunctionBuilder(dispatcher);
            var index = new[] { (TypeSystem.Int32, funcBuilder.CreateImmediate(TypeSystem.Int32, System.BitConverter.GetBytes(dispatcher_var_index))) };
            var dispatcherCurrentImplVar = funcBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentImplVarType, this.GlobalDispatcherCurrentImplVar, index));
            var dispatcherPayloadVar = funcBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentPayloadVarType, this.GlobalDispatcherCurrentPayloadVar, index));
            // The return value is only a named value when the mockee declares a return parameter.
            // Void mockees skip every result assignment.
            var retArg = mockeeParams.Item1 == null ? null : dispatcher.CreateNamedValue(mockeeParams.Item1.Name, mockeeParams.Item1.Type);

            funcBuilder.CreateIfThenElse(
                funcBuilder.Create(b => b.CreateCompareEqual(module.TypeSystem.UInt16, dispatcherCurrentImplVar, funcBuilder.CreateImmediate(module.TypeSystem.UInt16, System.BitConverter.GetBytes((ushort)0)))),
                then =>
                {
                    // Forwards each parameter of the dispatcher by name, including "this",
                    // unchanged to the real mockee.
                    var args = mockeeParams.Item2.Select(p => new Argument(p.Name, dispatcher.CreateNamedValue(p.Name, p.Type))).ToArray();
                    var retValue = then.Create(b => b.CreateCall(mockeeFn, args));
                    if (retArg != null) then.Create(b => b.CreateAssign(mockeeParams.Item1.Type, retArg, retValue));
                },
                fb =>
                {
                    foreach (var call in mockInformation)
                    {
                        // The mock runs on the test fixture that declares it, so the fixture type
                        // must have been instantiated. Otherwise the dictionary lookup throws.
                        var instanceTypeOfMock = FunctionParameterMap[call.MockFn].Item2.First(p => p.Name == "this").Type;
                        var testFixture = TestFixturesMap[instanceTypeOfMock];
                        var args = (new[] { new Argument("this", testFixture) })
                                        .Concat(mockeeParams.Item2.Where(p => p.Name != "this").Select(p => new Argument(p.Name, dispatcher.CreateNamedValue(p.Name, p.Type))))
                                        .ToArray();

                        // One independent if per mock, compared against its Nr. Setting the
                        // selector to 2 runs only the branch of the mock with Nr 2.
                        fb.CreateIfThenElse(fb.Create(b => b.CreateCompareEqual(module.TypeSystem.UInt16, dispatcherCurrentImplVar, fb.CreateImmediate(module.TypeSystem.UInt16, System.BitConverter.GetBytes(call.Nr)))),
                            then: then =>
                            {
                                // Copies the slot's payload into the mock function's own payload
                                // global before the call, so GetPayload inside the mock sees it.
                                then.Create(b => b.CreateAssign(PayloadType, PayloadMap[call.MockFn], dispatcherPayloadVar));
                                var retValue = then.Create(b => b.CreateCall(call.MockFn, args));
                                if (retArg != null) then.Create(b => b.CreateAssign(mockeeParams.Item1.Type, retArg, retValue));
                            },
                            @else: _ => { }
                        );
                    }
                }
            );
            funcBuilder.CreateReturn();
            funcBuilder.Finish();
            return dispatcher;
        }

        /// <summary>
        /// Dispatcher for a plain function. Unlike the method and FB forms, each mock receives only
        /// the mockee arguments whose names match its own parameters.
        /// </summary>
        private IFunction CreateFcDispatcherFunction(IModule module, uint nr, IFunction mockeeFn, VarIndex dispatcher_var_index, ICollection<MockInformation.Mock> mockInformation)
        {
            var mockeeParams = FunctionParameterMap[mockeeFn];
            var dispatcher = module.AddFunction($"dispatcher_{nr}_{mockeeFn.Name}", mockeeParams.Item1, mockeeParams.Item2);
            var funcBuilder = new FunctionBuilder(dispatcher);
            // Forwarded unchanged when the selector is 0.
            var args = mockeeParams.Item2.Select(p => new Argument(p.Name, dispatcher.CreateNamedValue(p.Name, p.Type))).ToArray();
            var retArg = mockeeParams.Item1 == null ? null : dispatcher.CreateNamedValue(mockeeParams.Item1.Name, mockeeParams.Item1.Type);
            var index = new[] { (TypeSystem.Int32, funcBuilder.CreateImmediate(TypeSystem.Int32, System.BitConverter.GetBytes(dispatcher_var_index))) };
            var dispatcherCurrentImplVar = funcBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentImplVarType, this.GlobalDispatcherCurrentImplVar, index));
            var dispatcherPayloadVar = funcBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentPayloadVarType, this.GlobalDispatcherCurrentPayloadVar, index));

            funcBuilder.CreateIfThenElse(
                funcBuilder.Create(b => b.CreateCompareEqual(module.TypeSystem.UInt16, dispatcherCurrentImplVar, funcBuilder.CreateImmediate(module.TypeSystem.UInt16, System.BitConverter.GetBytes((ushort)0)))),
                then =>
                {
                    var retValue = then.Create(b => b.CreateCall(mockeeFn, args));
                    if (retArg != null) then.Create(b => b.CreateAssign(mockeeParams.Item1.Type, retArg, retValue));
                },
                fb =>
                {
                    foreach (var call in mockInformation)
                    {
                        var mockParams = FunctionParameterMap[call.MockFn];
                        var mockArgs = new List<Argument>();
                        foreach (var mockPara in mockParams.Item2)
                        {
                            // First throws if the mock declares a parameter name that the mockee
                            // lacks. A mock may omit mockee parameters, but it cannot add new
                            // ones.
                            var mockeePara = mockeeParams.Item2.Where(p => p.Name == mockPara.Name).First();
                            mockArgs.Add(new Argument(mockeePara.Name, dispatcher.CreateNamedValue(mockeePara.Name, mockeePara.Type)));
                        }

                        fb.CreateIfThenElse(fb.Create(b => b.CreateCompareEqual(module.TypeSystem.UInt16, dispatcherCurrentImplVar, fb.CreateImmediate(module.TypeSystem.UInt16, System.BitConverter.GetBytes(call.Nr)))),
                            then: then =>
                            {
                                // Hands the current slot payload to the mock function's payload
                                // global before calling it.
                                then.Create(b => b.CreateAssign(PayloadType, PayloadMap[call.MockFn], dispatcherPayloadVar));
                                var retValue = then.Create(b => b.CreateCall(call.MockFn, mockArgs));
                                if (retArg != null) then.Create(b => b.CreateAssign(mockeeParams.Item1.Type, retArg, retValue));
                            },
                            @else: _ => { }
                        );
                    }
                }
            );
            funcBuilder.CreateReturn();
            funcBuilder.Finish();

            return dispatcher;
        }

        /// <summary>
        /// Dispatcher for a function block. The mock runs on a temporary instance of its own type.
        /// Mockee state is copied into it before the call and copied back after, so field changes
        /// made by the mock are visible on the mockee instance.
        /// </summary>
        private IFunction CreateFbDispatcherFunction(IModule module, uint nr, IFunction mockeeFn, VarIndex dispatcher_var_index, ICollection<MockInformation.Mock> mockInformation)
        {
            var mockeeParams = FunctionParameterMap[mockeeFn];
            var instanceTypeOfMockeeFb = mockeeParams.Item2.First(p => p.Name == "this").Type;
            // Requires the mockee FB's members to have been reported. The field copies walk this
            // list.
            var memberListOfMockeeFb = TypeMemberMap[instanceTypeOfMockeeFb];
            var dispatcher = module.AddFunction($"dispatcher_{nr}_{mockeeFn.Name}", mockeeParams.Item1, mockeeParams.Item2);
            var funcBuilder = new FunctionBuilder(dispatcher);
            var index = new[] { (TypeSystem.Int32, funcBuilder.CreateImmediate(TypeSystem.Int32, System.BitConverter.GetBytes(dispatcher_var_index))) };
            var dispatcherCurrentImplVar = funcBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentImplVarType, this.GlobalDispatcherCurrentImplVar, index));
            var dispatcherPayloadVar = funcBuilder.Create(b => b.CreateArrayAccess(this.GlobalDispatcherCurrentPayloadVarType, this.GlobalDispatcherCurrentPayloadVar, index));
            var retArg = mockeeParams.Item1 == null ? null : dispatcher.CreateNamedValue(mockeeParams.Item1.Name, mockeeParams.Item1.Type);
            funcBuilder.CreateIfThenElse(
                funcBuilder.Create(b => b.CreateCompareEqual(module.TypeSystem.UInt16, dispatcherCurrentImplVar, funcBuilder.CreateImmediate(module.TypeSystem.UInt16, System.BitConverter.GetBytes((ushort)0)))),
                then =>
                {
                    var args = mockeeParams.Item2.Select(p => new Argument(p.Name, dispatcher.CreateNamedValue(p.Name, p.Type))).ToArray();
                    var retValue = then.Create(b => b.CreateCall(mockeeFn, args));
                    if (retArg != null) then.Create(b => b.CreateAssign(mockeeParams.Item1.Type, retArg, retValue));
                },
                fb =>
                {
                    // Stands for the mockee instance the dispatcher was called on.
                    var instanceOfMockeeFb = dispatcher.CreateNamedValue("this", instanceTypeOfMockeeFb);
                    foreach (var mock in mockInformation)
                    {
                        var instanceTypeOfMockFb = FunctionParameterMap[mock.MockFn].Item2.First(p => p.Name == "this").Type;
                        // The name includes the mock's Nr, so each mock branch gets its own
                        // distinct temporary, e.g. "tmp_instance_3".
                        var tmpInstanceOfMockFb = dispatcher.CreateNamedValue("tmp_instance_" + mock.Nr, instanceTypeOfMockFb);
                        var args = (new[] { new Argument("this", tmpInstanceOfMockFb) })
                                        .Concat(mockeeParams.Item2.Where(p => p.Name != "this").Select(p => new Argument(p.Name, dispatcher.CreateNamedValue(p.Name, p.Type))))
                                        .ToArray();

                        fb.CreateIfThenElse(fb.Create(b => b.CreateCompareEqual(module.TypeSystem.UInt16, dispatcherCurrentImplVar, fb.CreateImmediate(module.TypeSystem.UInt16, System.BitConverter.GetBytes(mock.Nr)))),
                            then: then =>
                            {
                                then.Create(b => b.CreateAssign(PayloadType, PayloadMap[mock.MockFn], dispatcherPayloadVar));

                                // Copies in, calls, then copies back. The order matters because
                                // the mock reads the current mockee state and its writes must
                                // reach the mockee instance.
                                CreateCopySequence(memberListOfMockeeFb, then, instanceTypeOfMockFb, tmpInstanceOfMockFb, instanceTypeOfMockeeFb, instanceOfMockeeFb);
                                var retValue = then.Create(b => b.CreateCall(mock.MockFn, args));
                                // Copies the same member names in the other direction, so the
                                // mock's instance type needs every member of the mockee FB.
                                CreateCopySequence(memberListOfMockeeFb, then, instanceTypeOfMockeeFb, instanceOfMockeeFb, instanceTypeOfMockFb, tmpInstanceOfMockFb);
                                if (retArg != null) then.Create(b => b.CreateAssign(mockeeParams.Item1.Type, retArg, retValue));
                            },
                            @else: _ => { }
                        );
                    }
                }
            );
            funcBuilder.CreateReturn();
            funcBuilder.Finish();
            return dispatcher;
        }

        /// <summary>
        /// Emits one assignment per listed member, lhs.member := rhs.member, using the member's
        /// declared type. An empty list emits nothing.
        /// </summary>
        private static void CreateCopySequence(IList<(string, IType)> memberListOfMockeeFb, FunctionBuilder then, IType lhsType, IValue lhsValue, IType rhsType, IValue rhsValue)
        {
            foreach (var member in memberListOfMockeeFb)
            {
                // The same member name is accessed on both sides. Only the surrounding types
                // differ.
                var lhs = then.Create(b => b.CreateMemberAccess(lhsType, lhsValue, member.Item1));
                var rhs = then.Create(b => b.CreateMemberAccess(rhsType, rhsValue, member.Item1));
                then.Create(b => b.CreateAssign(member.Item2, lhs, rhs));
            }
        }
    }
}
