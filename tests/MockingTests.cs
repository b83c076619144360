/*
 * Checks how calls to mocked code are redirected, for a plain function, a function block and a
 * method. Each case builds an analysis holding MockInformation entries and a module using the
 * sample library's Mock function, then reads the listing. A Mock call in the test stores a mock
 * id, and with a payload also the payload, in global dispatcher arrays. Every call of the mockee
 * goes to a generated dispatcher, which reads those arrays and calls the original for id 0 or the
 * matching mock otherwise. axunit_TestEnvironment resets the arrays before the test, and an
 * undefined target is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;
using Xunit;
using static Example.Compiler;
using static Tests.Compilation;

namespace Tests
{
    public class MockingTests
    {
        private const string File = "mocks.st";

        private static AxUnitFunctionDeclaration Fn(string name, string returnType, params (string, string)[] parameters) => new AxUnitFunctionDeclaration(name, returnType, parameters);

        private static Compilation Run(string testName, IEnumerable<MockInformation> mocks, Action<IModule, Example.Sample.Library, IFunction> compile)
            => Compilation.Run(Analysis(new AxUnitTestDeclaration(testName, File, 1, new AxUnitPragma("{Test}"))).Set(mocks), module =>
                {
                    var library = new Example.Sample.Library(module);
                    compile(module, library, library.Mock);
                });

        /// <summary>
        /// Builds a STRING immediate from the ASCII bytes of a name, used for the mockee and mock
        /// names passed to Mock.
        /// </summary>
        private static IValue Text(IFunction caller, IModule module, string text) => caller.CreateImmediate(module.TypeSystem.GetType("STRING"), System.Text.Encoding.ASCII.GetBytes(text));

        [Fact]
        public void FunctionMockedByTwoMocks_OneWithPayload_GoesThroughOneDispatcher()
        {
            var add = Fn("Add", "int", ("a", "int"), ("b", "int"));
            // Add is mocked twice: AddMock keeps both of Add's parameters, while
            // AddMockWithPayload takes only b.
            var compilation = Run("TestMock", new[]
            {
                new MockInformation(add, Fn("AddMock", "int", ("a", "int"), ("b", "int")), MockingTarget.Function, new MockCallLocation(File, 1)),
                new MockInformation(add, Fn("AddMockWithPayload", "int", ("b", "int")), MockingTarget.Function, new MockCallLocation(File, 2)),
            }, (module, library, mock) =>
            {
                var ts = module.TypeSystem;
                var payloadType = ts.GetType("ref_to AxUnit.Mocking.IPayload");
                var mockWithPayload = Declare(module, "AxUnit.Mocking.Mock", null, ("mockeeFn", library.String), ("mockFn", library.String), ("payload", payloadType));
                // GetPayload takes no arguments. AddMockWithPayload calls it, and the check
                // further down expects that call to become a read of @axunit_mock_payload1.
                var getPayload = Declare(module, "AxUnit.Mocking.GetPayload", payloadType);
                var test = Declare(module, File, 1, "TestMock", null);
                var addFn = Declare(module, File, 10, "Add", ts.Int16, ("a", ts.Int16), ("b", ts.Int16));
                var addMock = Declare(module, File, 20, "AddMock", ts.Int16, ("a", ts.Int16), ("b", ts.Int16));
                var addMockWithPayload = Declare(module, File, 30, "AddMockWithPayload", ts.Int16, ("b", ts.Int16));
                var user = Declare(module, File, 40, "UseAdd", ts.Int16);
                // The same two Int16 arguments, 1 and 2, for every call of Add, created in the
                // calling function.
                Argument[] Args(IFunction caller) => new[] { new Argument("a", caller.CreateImmediate(ts.Int16, Example.Sample.Int(1))), new Argument("b", caller.CreateImmediate(ts.Int16, Example.Sample.Int(2))) };

                Body(test, File,
                    (2, b => b.CreateCall(mock, new[] { new Argument("mockeeFn", Text(test, module, "Add")), new Argument("mockFn", Text(test, module, "AddMock")) })),
                    (3, b => b.CreateCall(mockWithPayload, new[] { new Argument("mockeeFn", Text(test, module, "Add")), new Argument("mockFn", Text(test, module, "AddMockWithPayload")), new Argument("payload", test.CreateNamedValue("p", payloadType)) })),
                    (4, b => b.CreateCall(addFn, Args(test))),
                    (5, b => b.CreateVirtualCall(addFn, Args(test))));
                Body(addFn, File, (11, b => b.CreateAssign(ts.Int16, addFn.CreateNamedValue("Add", ts.Int16), b.CreateAdd(ts.Int16, addFn.CreateNamedValue("a", ts.Int16), addFn.CreateNamedValue("b", ts.Int16)))));
                Body(addMock, File, (21, b => b.CreateAssign(ts.Int16, addMock.CreateNamedValue("AddMock", ts.Int16), addMock.CreateNamedValue("a", ts.Int16))));
                // Its only step assigns the result of GetPayload to p, so the payload read can be
                // checked.
                Body(addMockWithPayload, File, (31, b => b.CreateAssign(payloadType, addMockWithPayload.CreateNamedValue("p", payloadType), b.CreateCall(getPayload, new Argument[0]))));
                // UseAdd is not a test, yet its call to Add must also go through the dispatcher.
                Body(user, File, (41, b => b.CreateCall(addFn, Args(user))));
            });

            // One payload global per mock, numbered 0 and 1.
            Assert.Contains("global @axunit_mock_payload0 : ref_to AxUnit.Mocking.IPayload", compilation.Listing);
            Assert.Contains("global @axunit_mock_payload1 : ref_to AxUnit.Mocking.IPayload", compilation.Listing);
            // The first Mock call stores id 1 in element 0 of the implementation array. The second
            // stores id 2 and also puts p into element 0 of the payload array.
            InOrder(compilation.Function("TestMock"),
                "at mocks.st:2:", "index axunit_dispatcher_current_impl_type @axunit_dispatcher_current_impl_var[Int32 imm Int32 [00 00 00 00]]", "assign UInt16 %0 := imm UInt16 [01 00]",
                "at mocks.st:3:", "assign UInt16 %1 := imm UInt16 [02 00]",
                "%2 = index axunit_dispatcher_current_payload_type @axunit_dispatcher_current_payload_var[Int32 imm Int32 [00 00 00 00]]", "assign ref_to AxUnit.Mocking.IPayload %2 := p",
                "at mocks.st:4:", "call dispatcher_0_Add(a := imm Int16 [01 00], b := imm Int16 [02 00])",
                "at mocks.st:5:", "call dispatcher_0_Add(a := imm Int16 [01 00], b := imm Int16 [02 00])");
            Assert.Contains(compilation.Function("UseAdd"), l => l.Contains("call dispatcher_0_Add(a := imm Int16 [01 00], b := imm Int16 [02 00])"));
            // The dispatcher keeps Add's signature and result name and reads both array elements
            // once. For id 0 it calls Add. For id 1 it stores the payload in @axunit_mock_payload0
            // and calls AddMock. For id 2 it stores the payload in @axunit_mock_payload1 and calls
            // AddMockWithPayload with b alone. Each branch assigns the call's result to Add.
            InOrder(compilation.Function("dispatcher_0_Add"), "function dispatcher_0_Add(a : Int16, b : Int16) : Add : Int16",
                "%0 = index axunit_dispatcher_current_impl_type @axunit_dispatcher_current_impl_var[Int32 imm Int32 [00 00 00 00]]",
                "%1 = index axunit_dispatcher_current_payload_type @axunit_dispatcher_current_payload_var[Int32 imm Int32 [00 00 00 00]]",
                "eq UInt16 %0, imm UInt16 [00 00]", "call Add(a := a, b := b)", "assign Int16 Add := %",
                "eq UInt16 %0, imm UInt16 [01 00", "assign ref_to AxUnit.Mocking.IPayload @axunit_mock_payload0 := %1", "call AddMock(a := a, b := b)", "assign Int16 Add := %",
                "eq UInt16 %0, imm UInt16 [02 00", "assign ref_to AxUnit.Mocking.IPayload @axunit_mock_payload1 := %1", "call AddMockWithPayload(b := b)", "assign Int16 Add := %");
            // The GetPayload call in the mock becomes a read of the payload global that its
            // dispatcher branch stored.
            Assert.Contains("    assign ref_to AxUnit.Mocking.IPayload p := @axunit_mock_payload1", compilation.Function("AddMockWithPayload"));
            // Before calling TestMock, the environment writes id 0 into the implementation element
            // and the default payload into the payload element, so the test starts with the
            // original Add selected.
            InOrder(compilation.Function("axunit_TestEnvironment"),
                "index axunit_dispatcher_current_impl_type @axunit_dispatcher_current_impl_var[Int32 imm Int32 [00 00 00 00]]", "imm UInt16 [00 00]",
                "index axunit_dispatcher_current_payload_type @axunit_dispatcher_current_payload_var[Int32 imm Int32 [00 00 00 00]]", ":= @axunit_payload_default_value",
                "call TestMock()");
        }

        [Fact]
        public void FunctionBlockMock_RunsOnATemporaryOfItsType_WithTheMembersCopiedInAndBack()
        {
            // The function block Counter is mocked by CounterMock, each taking its instance as
            // this.
            var compilation = Run("TestFb", new[]
            {
                new MockInformation(Fn("Counter", null, ("this", "Counter")), Fn("CounterMock", null, ("this", "CounterMock")), MockingTarget.FunctionBlock, new MockCallLocation(File, 1)),
            }, (module, library, mock) =>
            {
                var ts = module.TypeSystem;
                // Both types have the same Int16 members, count and step, which the dispatcher
                // copies between them.
                var counterType = ts.CreateStructuredTypeBuilder("Counter").AddMember("count", ts.Int16).AddMember("step", ts.Int16).Build();
                var counterMockType = ts.CreateStructuredTypeBuilder("CounterMock").AddMember("count", ts.Int16).AddMember("step", ts.Int16).Build();
                var test = Declare(module, File, 1, "TestFb", null);
                var counter = Declare(module, File, 10, "Counter", null, ("this", counterType));
                var counterMock = Declare(module, File, 20, "CounterMock", null, ("this", counterMockType));

                Body(test, File,
                    (2, b => b.CreateCall(mock, new[] { new Argument("mockeeFn", Text(test, module, "Counter")), new Argument("mockFn", Text(test, module, "CounterMock")) })),
                    (3, b => b.CreateCall(counter, new[] { new Argument("this", test.CreateNamedValue("instance", counterType)) })));
                Body(counter, File, (11, b => b.CreateAddressOf(counterType, counter.CreateNamedValue("this", counterType))));
                Body(counterMock, File, (21, b => b.CreateAddressOf(counterMockType, counterMock.CreateNamedValue("this", counterMockType))));
            });

            // The call on the test's instance goes to dispatcher_0_Counter, passing the same
            // instance.
            Assert.Contains(compilation.Function("TestFb"), l => l.Contains("call dispatcher_0_Counter(this := instance)"));
            // The dispatcher declares a CounterMock temporary. For id 0 it calls Counter on this.
            // For id 1 it copies count and step from this into the temporary, calls CounterMock on
            // it, and copies both members back, so the mock's changes reach the caller's instance.
            InOrder(compilation.Function("dispatcher_0_Counter"), "var tmp_instance_1 : CounterMock",
                "eq UInt16 %0, imm UInt16 [00 00]", "call Counter(this := this)",
                "eq UInt16 %0, imm UInt16 [01 00",
                "%5 = member CounterMock tmp_instance_1.count", "%6 = member Counter this.count", "assign Int16 %5 := %6",
                "%7 = member CounterMock tmp_instance_1.step", "%8 = member Counter this.step", "assign Int16 %7 := %8",
                "call CounterMock(this := tmp_instance_1)",
                "%10 = member Counter this.count", "%11 = member CounterMock tmp_instance_1.count", "assign Int16 %10 := %11",
                "%12 = member Counter this.step", "%13 = member CounterMock tmp_instance_1.step", "assign Int16 %12 := %13");
        }

        [Fact]
        public void MethodMock_IsCalledOnTheTestFixtureInstanceOfItsClass()
        {
            // Calculator.Calc is mocked by CalcMock, a method of the test's own fixture class
            // MyTests.
            var compilation = Run("MyTests.TestMethod", new[]
            {
                new MockInformation(Fn("Calculator.Calc", "int", ("this", "Calculator"), ("x", "int")), Fn("MyTests.CalcMock", "int", ("this", "MyTests"), ("x", "int")), MockingTarget.Method, new MockCallLocation(File, 1)),
            }, (module, library, mock) =>
            {
                var ts = module.TypeSystem;
                var calculator = ts.CreateStructuredTypeBuilder("Calculator").Build();
                var fixture = ts.CreateStructuredTypeBuilder("MyTests").Build();
                var calc = Declare(module, File, 10, "Calculator.Calc", ts.Int16, ("this", calculator), ("x", ts.Int16));
                var calcMock = Declare(module, File, 20, "MyTests.CalcMock", ts.Int16, ("this", fixture), ("x", ts.Int16));
                // The test is itself a method of MyTests and takes the fixture as this.
                var test = Declare(module, File, 1, "MyTests.TestMethod", null, ("this", fixture));

                Body(test, File,
                    (2, b => b.CreateCall(mock, new[] { new Argument("mockeeFn", Text(test, module, "Calculator.Calc")), new Argument("mockFn", Text(test, module, "MyTests.CalcMock")) })),
                    (3, b => b.CreateVirtualCall(calc, new[] { new Argument("this", test.CreateNamedValue("calculator", calculator)), new Argument("x", test.CreateImmediate(ts.Int16, Example.Sample.Int(1))) })));
                Body(calc, File, (11, b => b.CreateAssign(ts.Int16, calc.CreateNamedValue("Calc", ts.Int16), calc.CreateNamedValue("x", ts.Int16))));
                Body(calcMock, File, (21, b => b.CreateAssign(ts.Int16, calcMock.CreateNamedValue("CalcMock", ts.Int16), calcMock.CreateNamedValue("x", ts.Int16))));
            });

            // Unlike the function cases, the method dispatcher's name carries the axunit_ prefix.
            Assert.Contains(compilation.Function("MyTests.TestMethod"), l => l.Contains("call axunit_dispatcher_0_Calculator.Calc(this := calculator, x := imm Int16 [01 00])"));
            // For id 1, the mock receives the global fixture instance
            // @axunit_testfixture_instance_MyTests as this instead of the Calculator, while x is
            // passed on unchanged.
            InOrder(compilation.Function("axunit_dispatcher_0_Calculator.Calc"), "(this : Calculator, x : Int16) : Calc : Int16",
                "eq UInt16 %0, imm UInt16 [00 00]", "call Calculator.Calc(this := this, x := x)", "assign Int16 Calc := %",
                "eq UInt16 %0, imm UInt16 [01 00", "call MyTests.CalcMock(this := @axunit_testfixture_instance_MyTests, x := x)", "assign Int16 Calc := %");
        }

        [Fact]
        public void UnknownMockingTarget_IsRejected()
        {
            // A MockingTarget made by casting 99 must make Run throw an ArgumentException whose
            // ParamName is mockingTarget. The compile step is left empty.
            var error = Assert.Throws<ArgumentException>(() => Run("TestMock", new[]
            {
                new MockInformation(Fn("Add", "int"), Fn("AddMock", "int"), (MockingTarget)99, new MockCallLocation(File, 1)),
            }, (module, library, mock) => { }));
            Assert.Equal("mockingTarget", error.ParamName);
        }
    }
}
