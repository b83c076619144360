/*
 * Runs a hand-built analysis of three test cases through the compiler, together with a module
 * holding a fixture class, its test method and a free test function, and inspects the generated
 * test environment. One test checks the result globals, the cyclic entry that calls the
 * environment, the order of the environment's statements and the test-case list. The other marks
 * the analysis as having errors and checks that none of that is generated while the user's
 * function still is.
 */
using System.Linq;
using AX.ST.Semantic.Model.Declarations;
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using Example;
using Xunit;
using static Example.Compiler;
using static Tests.Compilation;

namespace Tests
{
    public class TestEnvironmentTests
    {
        private const string File = "tests.st";

        /// <summary>
        /// A test method of a fixture class, declared first, and a free test function with two
        /// test cases, the second with a SINT literal for its INT parameter.
        /// </summary>
        private static AxUnitAnalyzerResult Analysis() => Compilation.Analysis(
            new AxUnitTestDeclaration("TestFree", File, 5,
                new AxUnitPragma("{Test(x := 1)}", new AxUnitParameterDeclaration("x", PredefinedTypeDeclarations.Int, Example.Sample.Int(1), false)),
                new AxUnitPragma("{Test(x := SINT#2)}", new AxUnitParameterDeclaration("x", PredefinedTypeDeclarations.SInt, new byte[] { 2 }, true))),
            new AxUnitTestDeclaration("Fixture.TestMethod", File, 2, new AxUnitPragma("{Test}")));

        /// <summary>
        /// Builds the user code the analysis refers to: the fixture with an Int16 member, its test
        /// method, and the free function TestFree taking x. The library instance is kept for its
        /// Equal function, which TestFree's body calls.
        /// </summary>
        private static void Compile(IModule module)
        {
            var ts = module.TypeSystem;
            var library = new Example.Sample.Library(module);
            var scope = module.GetDebugInfoBuilder().GetRootScope();
            var fixture = ts.CreateStructuredTypeBuilder("Fixture").AddMember("count", ts.Int16).Build();
            var method = Declare(module, "Fixture.TestMethod", null, ("this", fixture));
            // The method's debug info is added before TestFree is declared; the expected ids give
            // the method 0 and TestFree 1 and 2, although Analysis lists TestFree first.
            scope.AddClassDI(fixture, At(File, 1)).AddMethodDI(method, At(File, 2));
            var free = Declare(module, File, 5, "TestFree", null, ("x", ts.Int16));

            Body(method, File, (3, b => b.CreateAssign(ts.Int16, b.CreateMemberAccess(fixture, method.CreateNamedValue("this", fixture), "count"), method.CreateImmediate(ts.Int16, Example.Sample.Int(1)))));
            // TestFree asserts through library.Equal that x is 1.
            Body(free, File, (6, b => b.CreateCall(library.Equal, new[] { new Argument("expected", free.CreateImmediate(ts.Int16, Example.Sample.Int(1))), new Argument("actual", free.CreateNamedValue("x", ts.Int16)) })));
        }

        [Fact]
        public void RunsOneTestACycle_FreeFunctionsFirst_AndListsTheTestCases()
        {
            var compilation = Run(Analysis(), Compile);

            // One test case a pragma, numbered in the order the declarations' debug info came.
            foreach (var id in new[] { 0, 1, 2 })
                Assert.Contains($"global @axunit_Test_{id}_Result : UInt8 = UInt8 [00]", compilation.Listing);
            InOrder(compilation.Function("axunit_TestEnvironmentOB"), "cyclic entry function", "call axunit_TestEnvironment()");
            // The environment sets the assert flag, compares the counter with zero, and returns
            // once the counter reaches 3, the number of test cases. Each case checks its result
            // global against zero, calls the test and writes that global. The counter is then
            // incremented and stored back.
            InOrder(compilation.Function("axunit_TestEnvironment"),
                "assign Bool @GlobalAssertValue := imm Bool [01]",
                "eq Int16 @axunit_TestsExecuted, imm Int16 [00 00]",
                "assign UInt16 @axunit_assertionData_Size := imm UInt16 [FA 00]",
                "ge Int16 @axunit_TestsExecuted, imm Int16 [03 00]", "return",
                // The free function's two cases, by name and with the SINT literal converted to INT ...
                "eq UInt8 imm UInt8 [00 00], @axunit_Test_1_Result",
                "call TestFree(x := imm Int16 [01 00])",
                "eq Bool imm Bool [01], @GlobalAssertValue",
                "assign UInt8 @axunit_Test_1_Result := imm UInt8 [01 00]",
                "assign UInt8 @axunit_Test_1_Result := imm UInt8 [02 00]",
                "eq UInt8 imm UInt8 [00 00], @axunit_Test_2_Result",
                "convert Int16 Int8, imm Int8 [02]",
                "call TestFree(x := %",
                "assign UInt8 @axunit_Test_2_Result := imm UInt8 [02 00]",
                // ... then the method, on its fixture reset from the default copy.
                "eq UInt8 imm UInt8 [00 00], @axunit_Test_0_Result",
                "assign Fixture @axunit_testfixture_instance_Fixture := @axunit_testfixture_instance_default_valuesFixture",
                "call Fixture.TestMethod(this := @axunit_testfixture_instance_Fixture)",
                "assign UInt8 @axunit_Test_0_Result := imm UInt8 [02 00]",
                "add Int16 @axunit_TestsExecuted, imm Int16 [01 00]",
                "assign Int16 @axunit_TestsExecuted := %",
                "return");

            var testCases = compilation.TestCases.Root.Element("test-cases");
            Assert.Equal("axunit_TestsExecuted", testCases.Attribute("name").Value);
            Assert.Equal(new[]
            {
                "0 Fixture.TestMethod axunit_Test_0_Result {Test} tests.st:2",
                "1 TestFree axunit_Test_1_Result {Test(x := 1)} tests.st:5",
                "2 TestFree axunit_Test_2_Result {Test(x := SINT#2)} tests.st:5",
            }, testCases.Elements("test-case").Select(t =>
                $"{t.Attribute("id").Value} {t.Attribute("name").Value} {t.Attribute("result-variable").Value} {t.Attribute("parameter").Value} " +
                $"{t.Element("source-location").Attribute("file").Value}:{t.Element("source-location").Attribute("line").Value}"));
        }

        [Fact]
        public void AnalysisWithErrors_GivesNoTestEnvironmentAndNoTestCases_AndTheModuleStillBuilds()
        {
            var analysis = Analysis();
            // Only the error flag differs from the analysis used in the test above.
            analysis.HasErrors = true;

            var compilation = Run(analysis, Compile);

            Assert.Empty(compilation.Functions("axunit_TestEnvironment"));
            Assert.DoesNotContain(compilation.Listing, l => l.Contains("axunit_Test_0_Result"));
            Assert.Empty(compilation.TestCases.Root.Element("test-cases").Elements());
            // TestFree is still generated once, so the user code compiles even when the analysis
            // has errors.
            Assert.Single(compilation.Functions("TestFree"));
        }
    }
}
