/*
 * Generates target code for the AxUnit assertion intrinsics Equal, NotEqual, GreaterThan and
 * LessThan, and records failed assertions in a global byte buffer. Register builds the emitter,
 * hooks its callbacks into instrumentation and test-environment events, and creates the buffer
 * globals. Each assertion call site becomes a comparison that is ANDed into a shared boolean,
 * followed by a call to a generated writer function. On failure, that writer appends a record at
 * the section position if the record fits. After each test, a header is written at the test
 * position, and the positions move on. The writer and converter functions declared as
 * AxUnit.WriteToArray and AxUnit.ToByteArray are collected as they are declared, and the writers
 * can only be built once they exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AxUnit.Analyzer;


namespace Target.AxUnit
{
    using System.Linq.Expressions;
    using static IntrinsicEmitter;

    /// <summary>
    /// The constructor is private, so instances come only from Register. All state belongs to one
    /// module: the globals, the generated writer functions and the lookup tables filled by
    /// OnFunctionDeclared are shared by every assertion this instance emits.
    /// </summary>
    class AssertIntrinsicEmitter 
       
    {
        /// <summary>
        /// Receives the buffer size and buffer variable name at construction. It also hands out an
        /// id for each assertion's debug location, and the generated code writes that id into the
        /// buffer.
        /// </summary>
        private readonly ITestsMetaCollector TestMetaCollector;
        /// <summary>
        /// Names of the module globals created in CreateAssertBuffer. The buffer name is also
        /// reported to the metadata collector, so the buffer can be found by that name.
        /// </summary>
        private const string GlobalAssert_buffer_name = "axunit_assertionData";
        private const string GlobalSectionPos_name = "axunit_globalSectionPosName";
        private const string GlobalTestIDPos_name = "axunit_globalTestIdPos";
        private const string Assert_Buffer_Size = "axunit_assertionData_Size";
        /// <summary>
        /// Name of the unbound byte array type used for the left and right value parameters of the
        /// full writer function.
        /// </summary>
        private const string Assert_Data_Name = "axunit_assertData";
        /// <summary>
        /// Full names of the four assertion intrinsics. They are the names in the declaration keys
        /// built by DeclAssertFunction, and ConvertToComparerTypeID maps them to comparer ids 1 to
        /// 4.
        /// </summary>
        private const string equal = "AxUnit.Assert.Equal";
        private const string notEqual = "AxUnit.Assert.NotEqual";
        private const string greaterThan  = "AxUnit.Assert.GreaterThan";
        private const string lessThan = "AxUnit.Assert.LessThan";
        

        private IModule Module { get; }
        /// <summary>
        /// Shared boolean that every emitted assertion ANDs its comparison into, so it stays true
        /// only while all assertions so far have passed. The Lazy is first read when the first
        /// assertion is emitted.
        /// </summary>
        private Lazy<IValue> GlobalAssertValue { get; }
        private IValue GlobalAssertBuffer { get; set; }
        private IType AssertDataType { get; set; }

        
        /// <summary>
        /// Buffer offset of the current test's header. After a test that stored records, it is
        /// moved to the section position, so the next test's header starts where those records
        /// ended.
        /// </summary>
        private IValue GlobalTestIDPos { get; set; }

        
        /// <summary>
        /// Offset where the next failed-assertion record is written. The writer functions advance
        /// it, and OnAfterTestExecution derives the test length from it.
        /// </summary>
        private IValue GlobalSectionPos { get; set; }

       
        /// <summary>
        /// Runtime copy of ArraySize, set in OnTestEnvironmentSetup. Each writer compares the end
        /// offset of a record against it before writing.
        /// </summary>
        private IValue GlobalAssertBufferSize { get; set; }
       
        /// <summary>
        /// Offsets, lengths, ids and the buffer size are all UInt16, so no position can exceed
        /// 65535; ArraySize stays well below that.
        /// </summary>
        private IType UInt16Type => Module.TypeSystem.UInt16;
        
        private IType ByteType => Module.TypeSystem.Byte8;

       
        private IType GlobalAssertBufferType { get; set; }

       
        /// <summary>
        /// Buffer length in bytes, fixed at construction from the test count. It sets the array
        /// bounds and the value stored in the size global.
        /// </summary>
        private int ArraySize { get; }

      
        /// <summary>
        /// Maps each supported assertion declaration to the generator for its comparison and to its
        /// operand type. InitSupportedFunctions fills it and CreateIntrinsicEmitter reads it.
        /// </summary>
        private readonly IDictionary<IAxUnitFunctionDeclaration, (OperatorCreateFunction, IType)> OperatorCreateFunctions = new Dictionary<IAxUnitFunctionDeclaration, (OperatorCreateFunction, IType)>();
        /// <summary>
        /// Emits a comparison of lhs and rhs of the given type into the block and returns the
        /// boolean result value.
        /// </summary>
        delegate IValue OperatorCreateFunction(IBasicBlockBuilder basicBlock, IType type, IValue lhs, IValue rhs);

        
        /// <summary>
        /// AxUnit.ToByteArray functions keyed by the type of their value parameter. They turn each
        /// assertion operand into bytes before the operand is stored.
        /// </summary>
        private Dictionary<IType, IFunction> ConvertToByteArray_functions = new Dictionary<IType, IFunction>();

        /// <summary>
        /// AxUnit.WriteToArray functions keyed by the type of their value parameter. Each call
        /// takes offset, value and buffer, and the emitted code stores its result as the new
        /// offset.
        /// </summary>
        private Dictionary<IType, IFunction> WriteToBuffer = new Dictionary<IType, IFunction>();

        /// <summary>
        /// Unbound byte array type that the fixed-size buffer is converted to before it is passed
        /// as the buffer argument of a write function.
        /// </summary>
        private IType WriteToBufferParamType { get; }

        /// <summary>
        /// Generated writer for operand types with a fixed byte size, which also stores both
        /// operand values. It is built in OnImplementationStart.
        /// </summary>
        private IFunction AssertlocationWriterFunction { get; set; }

        /// <summary>
        /// Generated writer for all other operand types, which stores only the location id, the
        /// comparer byte and the datatype byte.
        /// </summary>
        private IFunction AssertlocationWriterFunction_UnsupportedDataTypes { get; set; }

        /// <summary>
        /// Computes the buffer size, registers the supported assertion declarations, and reports
        /// size and buffer name to the metadata collector. The globals are not created here;
        /// Register creates them afterwards through CreateAssertBuffer.
        /// </summary>
        private AssertIntrinsicEmitter(IModule module, Lazy<IValue> globalAssertValue, int testCaseCount, ITestsMetaCollector testMetaCollector)
        {
            TestMetaCollector = testMetaCollector;
            ArraySize = testCaseCount * 50 + 100; //100 is the space for the header; one assert result (index of assert, 4 bytes) should be  equal to 50 bytes;
            // The size is capped at 10000 bytes. For example, 20 tests give 20*50+100 = 1100,
            // while 200 tests give 10100 and are cut to 10000.
            if(ArraySize > 10000)
            {
                ArraySize = 10000;
            }
            Module = module;
            WriteToBufferParamType = module.TypeSystem.CreateUnboundArrayType((FullyQualifiedName)"$WriteToBufferT", 1, module.TypeSystem.Byte8);
            GlobalAssertValue = globalAssertValue;
            InitSupportedFunctions();
            testMetaCollector.SetFailedAssertStorageSize(ArraySize);
            testMetaCollector.SetFailedAssertVariableName(GlobalAssert_buffer_name);
        }

        /// <summary>
        /// Builds the emitter and wires it up. CreateAssertBuffer runs before any event handler is
        /// attached, so the globals exist when the setup, after-test and writer-building code
        /// refers to them. Assertion call sites reach the emitter through the
        /// CreateIntrinsicEmitter callback.
        /// </summary>
        public static void Register(
            IInstrumentationEvents instrumentationEvents,
            IModule module,
            Lazy<IValue> assertVariable,
            int testCaseCount,
            ITestEnvironmentGeneratorEvents testEnvironmentGeneratorEvents,
            ITestsMetaCollector testMetaCollector)
        {
            var intrEmitter = new AssertIntrinsicEmitter(module, assertVariable, testCaseCount, testMetaCollector);
            IntrinsicEmitter.Register(instrumentationEvents, new IntrinsicEmitterCallbackFactory(intrEmitter.CreateIntrinsicEmitter));

            intrEmitter.CreateAssertBuffer();
            // OnImplementationStart builds the writers from the WriteToArray functions that
            // OnFunctionDeclared has collected up to that point. If the UInt16, byte or byte-array
            // writer is still absent then, building throws.
            instrumentationEvents.OnImplementationStartEvent += intrEmitter.OnImplementationStart;
            instrumentationEvents.OnFunctionDeclaredEvent += intrEmitter.OnFunctionDeclared;
            // OnBeforeTestExecution emits nothing; only the after-test hook writes per-test data.
            testEnvironmentGeneratorEvents.OnBeforeTestExecutionEvent += intrEmitter.OnBeforeTestExecution;
            testEnvironmentGeneratorEvents.OnAfterTestExecutionEvent += intrEmitter.OnAfterTestExecution;
            testEnvironmentGeneratorEvents.OnTestEnvironmentSetupEvent += intrEmitter.OnTestEnvironmentSetup;
           
        }

        /// <summary>
        /// Creates the buffer array type, the unbound data type, the four globals and their debug
        /// info. The buffer spans indices 0 to ArraySize-1, for example 0 to 1099 when ArraySize is
        /// 1100.
        /// </summary>
        private void CreateAssertBuffer()
        {
            var typeSystem = Module.TypeSystem;
            GlobalAssertBufferType = typeSystem.CreateArrayTypeBuilder(
                    (FullyQualifiedName)"axunit_assertionData_type", this.ByteType)
                .AddDimension(0, this.ArraySize - 1)
                .Build();
            // AssertDataType is added to the type system so it can serve as a parameter type of
            // the full writer function.
            this.AssertDataType = Module.TypeSystem.CreateUnboundArrayType((FullyQualifiedName)Assert_Data_Name, 1, this.ByteType);
            this.Module.TypeSystem.AddType(AssertDataType);
           
            this.GlobalAssertBuffer = Module.CreateGlobalVariable((FullyQualifiedName)GlobalAssert_buffer_name, GlobalAssertBufferType);
            this.GlobalTestIDPos = Module.CreateGlobalVariable(new FullyQualifiedName(GlobalTestIDPos_name), UInt16Type);
            this.GlobalSectionPos = Module.CreateGlobalVariable(new FullyQualifiedName(GlobalSectionPos_name), UInt16Type);
            // The size global is UInt16, and ArraySize is capped at 10000, so the size fits.
            this.GlobalAssertBufferSize =Module.CreateGlobalVariable((FullyQualifiedName)Assert_Buffer_Size, Module.TypeSystem.UInt16);

            // Debug info is registered for the two scalar types, the buffer array type, the buffer
            // and the two position globals.
            var moduleScope = this.Module.GetDebugInfoBuilder().GetRootScope();
            moduleScope.AddScalarDI(UInt16Type, $"{UInt16Type}");
            moduleScope.AddScalarDI(ByteType, $"{ByteType}");
            this.Module.GetDebugInfoBuilder().GetRootScope().AddArrayDI(GlobalAssertBufferType, DebugLocation.None);
            this.Module.GetDebugInfoBuilder().GetRootScope().AddGlobalVariableDI(GlobalAssert_buffer_name, GlobalAssertBufferType, DebugLocation.None);
            this.Module.GetDebugInfoBuilder().GetRootScope().AddGlobalVariableDI(GlobalSectionPos_name, UInt16Type, DebugLocation.None);
            this.Module.GetDebugInfoBuilder().GetRootScope().AddGlobalVariableDI(GlobalTestIDPos_name, UInt16Type, DebugLocation.None);
        }

        /// <summary>
        /// Registers the four assertion declarations for one operand type, each with two parameters
        /// of that type, named expected/actual or left/right. Indexer assignment replaces an entry
        /// registered twice instead of throwing. CreateIntrinsicEmitter finds an entry only when
        /// the incoming declaration compares equal to one of these keys.
        /// </summary>
        private void DeclAssertFunction(IType type)
        {
            OperatorCreateFunctions[new global::AxUnit.Analyzer.Mocking.AxUnitFunctionDeclaration(equal,null,("expected",type.Name.ToString()),("actual",type.Name.ToString()))]= (CreateEqual, type);
            OperatorCreateFunctions[new global::AxUnit.Analyzer.Mocking.AxUnitFunctionDeclaration(notEqual, null, ("expected", type.Name.ToString()), ("actual", type.Name.ToString()))] = (CreateNotEqual, type);
            OperatorCreateFunctions[new global::AxUnit.Analyzer.Mocking.AxUnitFunctionDeclaration(greaterThan, null, ("left", type.Name.ToString()), ("right", type.Name.ToString()))] = (CreateGreaterThan, type);
            OperatorCreateFunctions[new global::AxUnit.Analyzer.Mocking.AxUnitFunctionDeclaration(lessThan, null,  ("left", type.Name.ToString()), ("right", type.Name.ToString()))] = (CreateLessThan, type);
        }

      

        /// <summary>
        /// Only these types get assertion intrinsics. The integer, floating, Bool and byte-width
        /// types have fixed sizes in GetFixedArraySize_ForDataValue. STRING and WSTRING do not, so
        /// their failed assertions are recorded without the compared values.
        /// </summary>
        private void InitSupportedFunctions()
        {
            DeclAssertFunction(Module.TypeSystem.Int16);
            DeclAssertFunction(Module.TypeSystem.Bool);
            DeclAssertFunction(Module.TypeSystem.Int8);
            DeclAssertFunction(Module.TypeSystem.Int32);
            DeclAssertFunction(Module.TypeSystem.Int64);
            DeclAssertFunction(Module.TypeSystem.UInt8);

            DeclAssertFunction(Module.TypeSystem.UInt16);
            DeclAssertFunction(Module.TypeSystem.UInt32);
            DeclAssertFunction(Module.TypeSystem.UInt64);
            DeclAssertFunction(Module.TypeSystem.Float);
            DeclAssertFunction(Module.TypeSystem.Double);

            DeclAssertFunction(Module.TypeSystem.Byte8);
            DeclAssertFunction(Module.TypeSystem.Byte16);
            DeclAssertFunction(Module.TypeSystem.Byte32);
            DeclAssertFunction(Module.TypeSystem.Byte64);

            // Both string types have length 254 and use Char and WChar as elements.
            // GetDatatypeValue returns 0 for them, because it compares only against the element
            // types.
            var stringtype = Module.TypeSystem.CreateStringType((FullyQualifiedName)"STRING", Module.TypeSystem.Char, 254);
            DeclAssertFunction(stringtype);
            var wstring = Module.TypeSystem.CreateStringType((FullyQualifiedName)"WSTRING", Module.TypeSystem.WChar, 254);
            DeclAssertFunction(wstring);

           
          
        }

        /// <summary>
        /// The four comparison generators differ only in which builder call they make. Each returns
        /// the boolean value that CreateEmitAssert folds into the shared result.
        /// </summary>
        private IValue CreateGreaterThan(IBasicBlockBuilder basicBlock, IType type, IValue lhs, IValue rhs)
        {
           return basicBlock.CreateCompareGreaterThan(type, lhs, rhs);
        }

        private IValue CreateLessThan(IBasicBlockBuilder basicBlock, IType type, IValue lhs, IValue rhs)
        {
            return basicBlock.CreateCompareLessThan(type, lhs, rhs);
        }

        private IValue CreateNotEqual(IBasicBlockBuilder basicBlock, IType type, IValue lhs, IValue rhs)
        {
          return  basicBlock.CreateCompareNotEqual(type, lhs, rhs);
        }

        private IValue CreateEqual(IBasicBlockBuilder basicBlock, IType type, IValue lhs, IValue rhs)
        {
           return basicBlock.CreateCompareEqual(type, lhs, rhs);
        }

        /// <summary>
        /// Emits setup code that stores the buffer size and places the section position seven bytes
        /// past the test position. This leaves room for the header written after the first test: a
        /// UInt16 length, a UInt16 test id, a byte section id and a UInt16 section length.
        /// </summary>
        private void OnTestEnvironmentSetup(FunctionBuilder functionBuilder)
        {
            // The cast to ushort keeps the value, since ArraySize is at most 10000.
            functionBuilder.Create(b => b.CreateAssign(UInt16Type, GlobalAssertBufferSize, functionBuilder.CreateImmediate(UInt16Type, BitConverter.GetBytes((ushort)this.ArraySize))));
            var immidiate_7 = functionBuilder.CreateImmediate(UInt16Type, ShortBytes(7)); // zero offset for testLength
            functionBuilder.Create(b => b.CreateAssign(UInt16Type,
                                                      GlobalSectionPos, 
                                                      b.CreateAdd(UInt16Type, GlobalTestIDPos, immidiate_7)));
        }

        /// <summary>
        /// Collects writer and converter functions by the type of their parameter named value,
        /// matched without regard to case. First throws if such a function has no value parameter,
        /// and Dictionary.Add throws if a second function with the same value type is declared.
        /// </summary>
        private void OnFunctionDeclared(IFunction function, Parameter returnParameter, IReadOnlyList<Parameter> parameters)
        {
            if (function.Name == (FullyQualifiedName)"AxUnit.WriteToArray")
            {
                var valueParameter = parameters.First(a => a.Name.ToLower() == "value");
                WriteToBuffer.Add(valueParameter.Type, function);
            }

            if (function.Name == (FullyQualifiedName)"AxUnit.ToByteArray")
            {
                var valueParameter = parameters.First(d => d.Name.ToLower() == "value");
                ConvertToByteArray_functions.Add(valueParameter.Type, function);
            }
        }

        /// <summary>
        /// Builds both writer functions once implementation starts. Both use the buffer globals and
        /// look up their write functions in WriteToBuffer.
        /// </summary>
        private void OnImplementationStart()
        {
            this.AssertlocationWriterFunction = CreateAssertFunction();
            this.AssertlocationWriterFunction_UnsupportedDataTypes =  CreateAssertFunction_For_UnsupportedDataTypes();
        }

        private void OnBeforeTestExecution(FunctionBuilder functionBuilder, ushort testId)
        {
        }

        /// <summary>
        /// Emits the code that closes a test's record. If no byte writer or no UInt16 writer was
        /// collected, nothing is emitted. At runtime, the header is written only when the section
        /// position has moved past the seven bytes reserved after the test position, that is, when
        /// at least one failed assertion was stored.
        /// </summary>
        private void OnAfterTestExecution(FunctionBuilder functionBuilder, ushort testId)
        {
            if (WriteToBuffer.TryGetValue(this.ByteType, out var writeToArray_byte))
            {
                if (!WriteToBuffer.TryGetValue(this.UInt16Type, out var writeToArrayFunc_uint16))
                {
                    return;
                }

               
               
                var immidiate_7 = functionBuilder.CreateImmediate(UInt16Type, ShortBytes(7));
                var globalTestID_plus_7 = functionBuilder.Create(b => b.CreateAdd(UInt16Type, immidiate_7, GlobalTestIDPos));
                
                // For example, with the test position at 100, a section position of 107 means
                // nothing was stored and the header is skipped, while 121 means 14 bytes of
                // records follow the header.
                var comparison = functionBuilder.Create(b => b.CreateCompareNotEqual(UInt16Type, GlobalSectionPos, globalTestID_plus_7));
                functionBuilder.CreateIfThenElse(comparison,
                    thenBuilder =>
                    {
                        // Length from the header start to the current section position. With the
                        // example above it is 121-100 = 21.
                        var testLength = thenBuilder.Create(b => b.CreateSub(UInt16Type, GlobalSectionPos, GlobalTestIDPos));
                        var immidiate_4 = functionBuilder.CreateImmediate(UInt16Type, ShortBytes(4)); // one fixed array size is 4 bytes (32 bit arraysize variable)
                        // With the example above, 21-4 gives an assert section length of 17.
                        var assertSectionLength = thenBuilder.Create(b => b.CreateSub(UInt16Type, testLength, immidiate_4)); // the currentSectionPos includes in its offset also for "end of section" marker
                                                                                                                                            // -> remove the 4 byte "end of section" marker of the length itself


                        var globalAssertBufferArg =
                            thenBuilder.Create(b => b.CreateConvert(this.WriteToBufferParamType, GlobalAssertBufferType, GlobalAssertBuffer));
                        // Each header write stores its result into the test position, so the next
                        // write uses that value as its offset. The order is length, test id,
                        // section id 1, then assert section length.
                        thenBuilder.Create(b => b.CreateAssign(
                                                       UInt16Type,
                                                       GlobalTestIDPos,
                                                       b.CreateCall(writeToArrayFunc_uint16,
                                                       new List<Argument>
                                                       {
                                                        new Argument("offset", GlobalTestIDPos),
                                                        new Argument("value", testLength),
                                                        new Argument("buffer", globalAssertBufferArg)
                                                       })));

                        // The test id comes from the event and is written as a UInt16 immediate.
                        var testid_immidiate = thenBuilder.CreateImmediate(UInt16Type,  ShortBytes(testId));


                        thenBuilder.Create(b => b.CreateAssign(
                                                       UInt16Type,
                                                       GlobalTestIDPos,
                                                       b.CreateCall(writeToArrayFunc_uint16,
                                                       new List<Argument>
                                                       {
                                                           new Argument("offset", GlobalTestIDPos),
                                                           new Argument("value", testid_immidiate),
                                                           new Argument("buffer", globalAssertBufferArg)
                                                       })));

                        var immitidate_sectionID_failedAssert = thenBuilder.CreateImmediate(this.ByteType, ShortBytes((ushort)1));
                        thenBuilder.Create(b => b.CreateAssign(
                                                       UInt16Type,
                                                       GlobalTestIDPos,
                                                       b.CreateCall(writeToArray_byte,
                                                       new List<Argument>
                                                       {
                                                            new Argument("offset", GlobalTestIDPos),
                                                            new Argument("value", immitidate_sectionID_failedAssert),
                                                            new Argument("buffer", globalAssertBufferArg)
                                                       })));

						thenBuilder.Create(b => b.CreateAssign(
													   UInt16Type,
													    GlobalTestIDPos,
													   b.CreateCall(writeToArrayFunc_uint16,
													   new List<Argument>
													   {
															new Argument("offset", GlobalTestIDPos),
															new Argument("value", assertSectionLength),
															new Argument("buffer", globalAssertBufferArg)
													   })));

						// The next test's header starts where this test's records ended, so tests
						// are laid out back to back in the buffer.
						thenBuilder.Create(b => b.CreateAssign(UInt16Type, GlobalTestIDPos, GlobalSectionPos));

						functionBuilder.Create(b => b.CreateAssign(Module.TypeSystem.UInt16, GlobalSectionPos, b.CreateAdd(UInt16Type, GlobalSectionPos, immidiate_7)));
                    },
                    _ =>
                    {
                    });
            }
        }

        

        /// <summary>
        /// Returns the code generator for one assertion call site. It emits the comparison, folds
        /// it into the shared boolean, and gets a location id. It then calls the full writer with
        /// both operands serialized for fixed-size types, or the short writer otherwise. Generation
        /// throws when a fixed-size type lacks a datatype code or a ToByteArray converter.
        /// </summary>
        private Func<DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue> CreateEmitAssert(OperatorCreateFunction createOpFunction, IType type, string compareType)
        {
            // Lambda arguments are the call's debug location, the calling function used for
            // immediates, the block to emit into, and the call's arguments.
            return (debugLocation, caller, basicBlock, arguments) =>
            {
                // Comparer id from the assertion's full name: 1 for Equal, 2 for NotEqual, 3 for
                // GreaterThan, 4 for LessThan.
                var comparerTypeID =
                    caller.CreateImmediate(this.ByteType, ShortBytes(ConvertToComparerTypeID(compareType)));
                // The first two arguments are used as left and right operands in the given order,
                // so the call must carry at least two arguments.
                var argumentsArray = arguments.ToArray();

                var operatorCreateFunctionResult =
                    createOpFunction(basicBlock, type, argumentsArray[0].Value, argumentsArray[1].Value);

                // Nothing emitted here sets the shared boolean back to true, so one failed
                // assertion keeps it false for all later ANDs.
                var and = basicBlock.CreateAnd(Module.TypeSystem.Bool, operatorCreateFunctionResult, this.GlobalAssertValue.Value);
                basicBlock.CreateAssign(Module.TypeSystem.Bool, this.GlobalAssertValue.Value, and);

                // Each call site gets its own location id, and the record stores that id so a
                // failure can be traced back to its debug location.
                var assertLocationId = TestMetaCollector.AddAssertLocation(debugLocation);

                // A nonzero size means both operands are serialized into the record. A size of 0
                // sends STRING, WSTRING and any other such type to the short record.
                int dataValueFixedArraySize = GetFixedArraySize_ForDataValue(type);
                if(dataValueFixedArraySize != 0)
                {
                    //supported data type 
                    var valueArraySize = caller.CreateImmediate(this.UInt16Type, ShortBytes((ushort)dataValueFixedArraySize));
                    // Per-type byte array types are looked up by name first, so later assertions
                    // on the same type reuse the types built by the first one. Int32, for example,
                    // yields two arrays with indices 0 to 3.
                    var valueLeft_arrayType_name = $"valueLeftSideType_{type.Name}";
                    var valueRight_arrayType_name = $"valueRightSideType_{type.Name}";
                    var valueLeftArrayType = Module.TypeSystem.GetType((FullyQualifiedName)valueLeft_arrayType_name) ??
                             Module.TypeSystem.CreateArrayTypeBuilder((FullyQualifiedName)valueLeft_arrayType_name, Module.TypeSystem.Byte8)
                                 .AddDimension(0, dataValueFixedArraySize - 1)
                                 .Build();
                    var valueRightArrayType = Module.TypeSystem.GetType((FullyQualifiedName)valueRight_arrayType_name) ??
                             Module.TypeSystem.CreateArrayTypeBuilder((FullyQualifiedName)valueRight_arrayType_name, Module.TypeSystem.Byte8)
                                 .AddDimension(0, dataValueFixedArraySize - 1)
                                 .Build();

                    // Two values hold the serialized operands for this call site.
                    var assertLeft = basicBlock.CreateValue(valueLeftArrayType);
                    var assertRight = basicBlock.CreateValue(valueRightArrayType);

                    var datatypeValue = GetDatatypeValue(type);

                    // Every type with a fixed size here also has a nonzero code in
                    // GetDatatypeValue, so this exception fires only if the two lookup methods
                    // disagree.
                    if(datatypeValue == 0)
                    {
                        //0 is not allowed for a valid datatype
                        throw  new Exception("Specific information for this datatype is not supported!");
                    }

                    var assertDataTypeImm = caller.CreateImmediate(ByteType, ShortBytes(datatypeValue));

                    // Both operands go through the same ToByteArray function and are copied into
                    // their byte arrays. A fixed-size type without a converter stops code
                    // generation with an exception.
                    if (ConvertToByteArray_functions.TryGetValue(type, out var toByteArrayfunction))
                    {
                        var datasLeft_converted = basicBlock.CreateCall(toByteArrayfunction, new List<Argument>
                        {
                            new Argument("value", argumentsArray[0].Value)
                        });

                        basicBlock.CreateAssign(valueLeftArrayType, assertLeft, datasLeft_converted);

                        var datasRight_converted = basicBlock.CreateCall(toByteArrayfunction, new List<Argument>
                        {
                            new Argument("value", argumentsArray[1].Value)
                        });

                        basicBlock.CreateAssign(valueRightArrayType, assertRight, datasRight_converted);
                    }else
                    {
                        throw new Exception($"Could not find {toByteArrayfunction} in ByteArrayConverter.st!");
                    }

                    // The arrays are converted to the unbound AssertDataType to match the
                    // parameter types of the full writer.
                    var assert_resultData_Left = basicBlock.CreateConvert(this.AssertDataType, valueLeftArrayType, assertLeft);
                    var assert_resultData_Right = basicBlock.CreateConvert(this.AssertDataType, valueRightArrayType, assertRight);


                    // The comparison result is passed to the writer, which writes only when the
                    // assertion failed. lengthOfValueArray is the size of one operand, and the
                    // writer's space check counts it twice.
                    basicBlock.CreateCall(AssertlocationWriterFunction, new List<Argument>
                    {
                        new Argument("assertResult", operatorCreateFunctionResult),
                        new Argument("assertLocationId", caller.CreateImmediate(UInt16Type, BitConverter.GetBytes(assertLocationId))),
                        new Argument("comparerTypeId", comparerTypeID),
                        new Argument("assertDataType", assertDataTypeImm),
                        new Argument("assertDataLeft", assert_resultData_Left),
                        new Argument("assertDataRight", assert_resultData_Right),
                        new Argument("lengthOfValueArray", valueArraySize)
                    });
                }else
                {
                    //unsupported data types like struct or array
                    var datatypeValue = GetDatatypeValue(type);
                    // For STRING and WSTRING this code is 0, and the short record stores it as it
                    // is.
                    var assertDataTypeImm = caller.CreateImmediate(ByteType, ShortBytes(datatypeValue));
                    basicBlock.CreateCall(AssertlocationWriterFunction_UnsupportedDataTypes, new List<Argument>
                    {
                        new Argument("assertResult", operatorCreateFunctionResult),
                        new Argument("assertLocationId", caller.CreateImmediate(UInt16Type, BitConverter.GetBytes(assertLocationId))),
                        new Argument("comparerTypeId", comparerTypeID),
                        new Argument("assertDataType", assertDataTypeImm),
                    });
                }

               

                // The emitted assertion gives no value to the surrounding code.
                return null;
            };
        }

        /// <summary>
        /// Builds the short writer. It has the same name as the full one but only four parameters.
        /// At runtime it does nothing when assertResult is true. Otherwise it writes the UInt16
        /// location id, the comparer byte and the datatype byte at the section position, but only
        /// if those four bytes end within the buffer size. A record that does not fit is dropped
        /// with no signal.
        /// </summary>
        private IFunction CreateAssertFunction_For_UnsupportedDataTypes()
        {
            var function = this.Module.AddFunction(
                            (FullyQualifiedName)"axunit_AssertLocationWriter",
                            null,
                            new[]
                            {
                                new Parameter(this.Module.TypeSystem.Bool, "assertResult"),  // result in byte value
                                new Parameter(UInt16Type, "assertLocationId"),
                                new Parameter(ByteType, "comparerTypeId"),
                                new Parameter(ByteType, "assertDataType")
                               
                            });
            // Named values read the function's parameters by the names declared above, so these
            // names must match them exactly.
            var ctx = new FunctionBuilder(function);

            var assertResultValue = function.CreateNamedValue("assertResult", this.Module.TypeSystem.Bool);
            var assertLocationIdValue = function.CreateNamedValue("assertLocationId", UInt16Type);

            var comparerTypeID = function.CreateNamedValue("comparerTypeId", ByteType);
            var assertDataTypeValue = function.CreateNamedValue("assertDataType", ByteType);         

            #region "Option: Provide ASSERT results buffer space"
            // The negated result is true only for a failed assertion, which selects the branch
            // that writes.
            var result = ctx.Create(b => b.CreateBitwiseNegation(this.Module.TypeSystem.Bool, assertResultValue));
            
            
            // The record is 4 bytes: a 2 byte id, a 1 byte comparer and a 1 byte datatype. It must
            // fit between the current position and the end of the buffer.
            var neededSpaceInGlobalAssertBuffer = ctx.CreateImmediate(UInt16Type, ShortBytes(4));
            neededSpaceInGlobalAssertBuffer = ctx.Create(b => b.CreateAdd(UInt16Type, neededSpaceInGlobalAssertBuffer, GlobalSectionPos));
            var neddedSpaceDoesNotExceedArrayBoundary = ctx.Create(b => b.CreateCompareGreaterEqualThan(UInt16Type, GlobalAssertBufferSize, neededSpaceInGlobalAssertBuffer));
 
                // These lookups run while the function is built, so a missing write function stops
                // code generation here rather than failing at runtime.
                if (!WriteToBuffer.TryGetValue(UInt16Type, out var writeToArrayFunc_uint16)) throw new Exception("Could not find a vital function in ByteArrayConverter.st!");
                if (!WriteToBuffer.TryGetValue(ByteType, out var writeToArrayFunc_byte)) throw new Exception("Could not find a vital function in ByteArrayConverter.st!");
                
                
                // The outer branch tests for failure and the inner branch for space; both else
                // branches are left empty.
                ctx.CreateIfThenElse(result,
                    thenBuilder =>
                    {
                        thenBuilder.CreateIfThenElse(neddedSpaceDoesNotExceedArrayBoundary,
                            thenBuilder2 =>
                            {
                                // The fixed buffer is converted once per record to the unbound
                                // parameter type, and all writes in the record share that value.
                                var globalAssertBufferArg =
                                    thenBuilder2.Create(b => b.CreateConvert(this.WriteToBufferParamType, GlobalAssertBufferType, GlobalAssertBuffer));

                                // Each write stores its result into the section position, so the
                                // next field is written where this one ended.
                                thenBuilder2.Create(b => b.CreateAssign(
                                             UInt16Type,
                                                GlobalSectionPos,
                                             b.CreateCall(writeToArrayFunc_uint16,
                                             new List<Argument>
                                             {
                                                new Argument("offset", GlobalSectionPos),
                                                new Argument("value", assertLocationIdValue),
                                                new Argument("buffer", globalAssertBufferArg)
                                             })));

                                thenBuilder2.Create(b => b.CreateAssign(
                                               UInt16Type,
                                                   GlobalSectionPos,
                                               b.CreateCall(writeToArrayFunc_byte,
                                               new List<Argument>
                                               {
                                                  new Argument("offset", GlobalSectionPos),
                                                  new Argument("value", comparerTypeID),
                                                  new Argument("buffer", globalAssertBufferArg)
                                               })));

                                thenBuilder2.Create(b => b.CreateAssign(
                                              UInt16Type,
                                                  GlobalSectionPos,
                                              b.CreateCall(writeToArrayFunc_byte,
                                              new List<Argument>
                                              {
                                                 new Argument("offset", GlobalSectionPos),
                                                 new Argument("value", assertDataTypeValue),
                                                 new Argument("buffer", globalAssertBufferArg)
                                              })));
                               
                                      
                            },
                            _ =>
                            {

                            });
                    },
                    _ =>
                    {
                    });

            
            #endregion
        
            ctx.CreateReturn();
            ctx.Finish();

            return function;
        }

        /// <summary>
        /// Builds the full writer for fixed-size types. On a failed assertion it appends the
        /// location id, comparer id and datatype, then the left and right byte arrays, but only if
        /// the space check passes. The check needs 4 plus twice lengthOfValueArray beyond the
        /// section position. For an Int32 at section position 107 that is 4+4+4+107 = 119.
        /// </summary>
        private IFunction CreateAssertFunction()
        {
            var function = this.Module.AddFunction(
                (FullyQualifiedName)"axunit_AssertLocationWriter",
                null,
                new[]
                {
                    new Parameter(this.Module.TypeSystem.Bool, "assertResult"),  // result in byte value
                    new Parameter(UInt16Type, "assertLocationId"),
                    new Parameter(ByteType, "comparerTypeId"),
                    new Parameter(ByteType, "assertDataType"),
                    new Parameter(AssertDataType, "assertDataLeft"),
                    new Parameter(AssertDataType, "assertDataRight"),
                    new Parameter(UInt16Type, "lengthOfValueArray")
                });
            var ctx = new FunctionBuilder(function);

            var assertResultValue = function.CreateNamedValue("assertResult", this.Module.TypeSystem.Bool);
            var assertLocationIdValue = function.CreateNamedValue("assertLocationId", UInt16Type);

            var comparerTypeID = function.CreateNamedValue("comparerTypeId", ByteType);
            var assertDataTypeValue = function.CreateNamedValue("assertDataType", ByteType);
            var assertLeftSide = function.CreateNamedValue("assertDataLeft", AssertDataType);
            var assertRightSide = function.CreateNamedValue("assertDataRight", AssertDataType);
            var dataSizeForLeftAndRightValue = function.CreateNamedValue("lengthOfValueArray", UInt16Type);
          
            #region "Option: Provide ASSERT results buffer space"
            var result = ctx.Create(b => b.CreateBitwiseNegation(this.Module.TypeSystem.Bool, assertResultValue));
            var immidiate_4 = ctx.CreateImmediate(UInt16Type, ShortBytes(4)); // one fixed array size is 4 bytes (32 bit arraysize variable)
            var neededSpaceInGlobalAssertBuffer = ctx.Create(b => b.CreateAdd(UInt16Type, immidiate_4, dataSizeForLeftAndRightValue));
            neededSpaceInGlobalAssertBuffer = ctx.Create(b => b.CreateAdd(UInt16Type, neededSpaceInGlobalAssertBuffer, dataSizeForLeftAndRightValue));
            neededSpaceInGlobalAssertBuffer = ctx.Create(b => b.CreateAdd(UInt16Type, neededSpaceInGlobalAssertBuffer, GlobalSectionPos));
            // Greater-or-equal lets a record end exactly at the size. With a size of 1100, a
            // needed end of 1100 is still written, while 1101 is not.
            var neddedSpaceDoesNotExceedArrayBoundary = ctx.Create(b => b.CreateCompareGreaterEqualThan(UInt16Type, GlobalAssertBufferSize, neededSpaceInGlobalAssertBuffer));
            
            if (!WriteToBuffer.TryGetValue(UInt16Type, out var writeToArrayFunc_uint16)) throw new Exception("Could not find a vital function in ByteArrayConverter.st!");
            if (!WriteToBuffer.TryGetValue(ByteType, out var writeToArrayFunc_byte)) throw new Exception("Could not find a vital function in ByteArrayConverter.st!");
            // The write function for operand data is found by comparing its value type's local
            // name, without case, to the unbound byte array name, rather than by type identity.
            var kvp_data = WriteToBuffer.FirstOrDefault(b => b.Key.Name.LocalName.ToLower().Equals("array [*] of byte"));
            if (kvp_data.Value == null) throw new Exception("Could not find a vital function in ByteArrayConverter.st!");
            var writeToArrayFunc_data = kvp_data.Value;
           
            
            ctx.CreateIfThenElse(result,
                thenBuilder =>
                {
                    thenBuilder.CreateIfThenElse(neddedSpaceDoesNotExceedArrayBoundary,
                        thenBuilder2 =>
                        {
                            var globalAssertBufferArg =
                                thenBuilder2.Create(b => b.CreateConvert(this.WriteToBufferParamType, GlobalAssertBufferType, GlobalAssertBuffer));

                            thenBuilder2.Create(b => b.CreateAssign(
                                         UInt16Type,
                                            GlobalSectionPos,
                                         b.CreateCall(writeToArrayFunc_uint16,
                                         new List<Argument>
                                         {
                                            new Argument("offset", GlobalSectionPos),
                                            new Argument("value", assertLocationIdValue),
                                            new Argument("buffer", globalAssertBufferArg)
                                         })));

                            thenBuilder2.Create(b => b.CreateAssign(
                                           UInt16Type,
                                               GlobalSectionPos,
                                           b.CreateCall(writeToArrayFunc_byte,
                                           new List<Argument>
                                           {
                                              new Argument("offset", GlobalSectionPos),
                                              new Argument("value", comparerTypeID),
                                              new Argument("buffer", globalAssertBufferArg)
                                           })));

                            thenBuilder2.Create(b => b.CreateAssign(
                                          UInt16Type,
                                              GlobalSectionPos,
                                          b.CreateCall(writeToArrayFunc_byte,
                                          new List<Argument>
                                          {
                                             new Argument("offset", GlobalSectionPos),
                                             new Argument("value", assertDataTypeValue),
                                             new Argument("buffer", globalAssertBufferArg)
                                          })));

                            // The left and then the right operand bytes follow the three header
                            // fields of the record.
                            thenBuilder2.Create(b => b.CreateAssign(
                                              UInt16Type,
                                                  GlobalSectionPos,
                                              b.CreateCall(writeToArrayFunc_data,
                                              new List<Argument>
                                              {
                                                 new Argument("offset", GlobalSectionPos),
                                                 new Argument("value", assertLeftSide),
                                                 new Argument("buffer", globalAssertBufferArg)
                                              })));

                            thenBuilder2.Create(b => b.CreateAssign(
                                              UInt16Type,
                                                  GlobalSectionPos,
                                              b.CreateCall(writeToArrayFunc_data,
                                              new List<Argument>
                                              {
                                                 new Argument("offset", GlobalSectionPos),
                                                 new Argument("value", assertRightSide),
                                                 new Argument("buffer", globalAssertBufferArg)
                                              })));
                                  
                        },
                        _ =>
                        {

                        });
                },
                _ =>
                {
                });

            
            #endregion
        
            ctx.CreateReturn();
            ctx.Finish();

            return function;
        }

        /// <summary>
        /// Byte size of each fixed-size operand type, used as the length of each operand's byte
        /// array. A result of 0 means the type has no fixed size here and its values are not
        /// stored.
        /// </summary>
        private int GetFixedArraySize_ForDataValue(IType type)
        {
            if (type == Module.TypeSystem.Bool) return 1;
             else if (type == Module.TypeSystem.Int8) return 1;
            else if (type == Module.TypeSystem.Int16) return 2;
            else if (type == Module.TypeSystem.Int32) return 4;
            else if (type == Module.TypeSystem.Int64) return 8;
            else if (type == Module.TypeSystem.UInt8) return 1;

            else if (type == Module.TypeSystem.UInt16) return 2;
            else if (type == Module.TypeSystem.UInt32) return 4;
            else if (type == Module.TypeSystem.UInt64) return 8;
            else if (type == Module.TypeSystem.Float) return 4;
            else if (type == Module.TypeSystem.Double) return 8;

            else if (type == Module.TypeSystem.Byte8) return 1;
            else if (type == Module.TypeSystem.Byte16) return 2;
            else if (type == Module.TypeSystem.Byte32) return 4;
            else if (type == Module.TypeSystem.Byte64) return 8;

            else return 0;
        }

        /// <summary>
        /// Datatype code written into each record. Codes 1 to 15 follow the order of the fixed-size
        /// types, Char and WChar get 16 and 17, and 0 means the type was not recognized. The
        /// fixed-size path throws on 0, while the short path writes it.
        /// </summary>
        private byte GetDatatypeValue(IType type)
        {
            byte returnValue = 0;

            if (type == Module.TypeSystem.Bool)
                returnValue= 1;
            else if (type == Module.TypeSystem.Int8)
                returnValue= 2;
            else if (type == Module.TypeSystem.Int16)
                returnValue= 3;
            else if (type == Module.TypeSystem.Int32)
                returnValue= 4;
            else if (type == Module.TypeSystem.Int64)
                returnValue= 5;
            else if (type == Module.TypeSystem.UInt8)
                returnValue= 6;

            else if (type == Module.TypeSystem.UInt16)
                returnValue= 7;
            else if (type == Module.TypeSystem.UInt32)
                returnValue= 8;
            else if (type == Module.TypeSystem.UInt64)
                returnValue= 9;
            else if (type == Module.TypeSystem.Float)
                returnValue= 10;
            else if (type == Module.TypeSystem.Double)
                returnValue= 11;

            else if (type == Module.TypeSystem.Byte8) 
                returnValue= 12;
            else if (type == Module.TypeSystem.Byte16)
                returnValue= 13;
            else if (type == Module.TypeSystem.Byte32)
                returnValue= 14;
            else if (type == Module.TypeSystem.Byte64)
                returnValue= 15;

            else if (type == Module.TypeSystem.Char)
                returnValue= 16;
            else if (type == Module.TypeSystem.WChar)
                returnValue= 17;

            return Convert.ToByte(returnValue);
        }

        /// <summary>
        /// Maps an intrinsic's full name to the comparer id stored in records. Names other than the
        /// four constants give 99.
        /// </summary>
        private ushort ConvertToComparerTypeID(string comparerType)
        {
            switch (comparerType)
            {
                case equal: return 1;
                case notEqual: return 2;
                case greaterThan: return 3;
                case lessThan:return 4;
                default: return 99;
            }
        }

        /// <summary>
        /// Callback passed to IntrinsicEmitter.Register. It returns a generator only for
        /// declarations found in OperatorCreateFunctions, and null for all others.
        /// </summary>
        private Func<DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue> CreateIntrinsicEmitter(IAxUnitFunctionDeclaration functionDeclaration)
        {
            return OperatorCreateFunctions.TryGetValue(functionDeclaration, out var createFunc)
                ? CreateEmitAssert(createFunc.Item1, createFunc.Item2, functionDeclaration.Name)
                : null;
        }

        /// <summary>
        /// Gives the two bytes of a ushort, in the machine's byte order as BitConverter produces
        /// them, for use as immediates.
        /// </summary>
        private static byte [] ShortBytes(ushort value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
