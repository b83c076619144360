/*
 * Compiles a test whose body calls four Int16 asserts and one STRING assert, then checks the
 * listing and TestCasesMeta. Each call must become inline comparison code plus a location-writer
 * call. The two writers store a record only for a failed assert that fits. The test environment
 * writes a header after the test, and each assert gets one location entry. A second case builds a
 * module without the sample library and expects the run to fail with a fixed message.
 */
using System;
using System.Linq;
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using Xunit;
using static Example.Compiler;
using static Tests.Compilation;

namespace Tests
{
    public class AssertIntrinsicTests
    {
        private const string File = "asserts.st";

        private static AxUnitAnalyzerResult Analysis() => Compilation.Analysis(new AxUnitTestDeclaration("TestAsserts", File, 1, new AxUnitPragma("{Test}")));

        /// <summary>A test that asserts Equal, NotEqual, GreaterThan and LessThan on INT, and Equal on STRING.</summary>
        private static void Compile(IModule module)
        {
            var ts = module.TypeSystem;
            var library = new Example.Sample.Library(module);
            // Each entry pairs an assert with the names of its two parameters. Equal comes from
            // the library, and the other three are declared here on Int16. Their order gives the
            // comparers eq, ne, gt, lt that are checked below.
            var asserts = new[]
            {
                (library.Equal, "expected", "actual"),
                (Declare(module, "AxUnit.Assert.NotEqual", null, ("expected", ts.Int16), ("actual", ts.Int16)), "expected", "actual"),
                (Declare(module, "AxUnit.Assert.GreaterThan", null, ("left", ts.Int16), ("right", ts.Int16)), "left", "right"),
                (Declare(module, "AxUnit.Assert.LessThan", null, ("left", ts.Int16), ("right", ts.Int16)), "left", "right"),
            };
            var equalString = Declare(module, "AxUnit.Assert.Equal", null, ("expected", library.String), ("actual", library.String));
            var test = Declare(module, File, 1, "TestAsserts", null);

            IValue Int(short value) => test.CreateImmediate(ts.Int16, Example.Sample.Int(value));
            Action<IBasicBlockBuilder> Call((IFunction Assert, string Left, string Right) assert, IValue left, IValue right)
                => b => b.CreateCall(assert.Assert, new[] { new Argument(assert.Left, left), new Argument(assert.Right, right) });
            Body(test, File, asserts.Select((assert, i) => (i + 2, Call(assert, Int(1), Int(2))))
                .Append((6, Call((equalString, "expected", "actual"), library.Text(test, "a"), library.Text(test, "b")))).ToArray());
        }

        [Fact]
        public void AssertsAreReplacedInline_AndTheirFailuresWrittenThroughWriteToArray()
        {
            var compilation = Run(Analysis(), Compile);

            var test = compilation.Function("TestAsserts");
            Assert.DoesNotContain(test, l => l.Contains("call AxUnit.Assert"));
            var comparers = new[] { "eq", "ne", "gt", "lt" };
            for (var i = 0; i < comparers.Length; i++)
                InOrder(test.SkipWhile(l => !l.Contains($"at {File}:{i + 2}:")).ToArray(),
                    $"= {comparers[i]} Int16 imm Int16 [01 00], imm Int16 [02 00]",
                    "and Bool %", "assign Bool @GlobalAssertValue := %",
                    "call AxUnit.ToByteArray(value := imm Int16 [01 00])",
                    "call AxUnit.ToByteArray(value := imm Int16 [02 00])",
                    $"call axunit_AssertLocationWriter(assertResult := {test.First(l => l.Contains($"= {comparers[i]} Int16")).Trim().Split(' ')[0]}, " +
                    $"assertLocationId := imm UInt16 [0{i} 00], comparerTypeId := imm Byte8 [0{i + 1} 00], assertDataType := imm Byte8 [03 00], assertDataLeft := %");
            InOrder(test.SkipWhile(l => !l.Contains($"at {File}:6:")).ToArray(),
                "= eq STRING imm STRING [61], imm STRING [62]", "assign Bool @GlobalAssertValue := %",
                "assertLocationId := imm UInt16 [04 00], comparerTypeId := imm Byte8 [01 00], assertDataType := imm Byte8 [00 00])");

            // Each writer once; a record only for a failed assert that fits in the buffer.
            var writers = compilation.Functions("axunit_AssertLocationWriter");
            Assert.Equal(2, writers.Length);
            // This writer needs a fixed immediate plus lengthOfValueArray twice plus the current
            // position. It writes only when assertResult is false and @axunit_assertionData_Size
            // is at least that sum. It then writes the three ids and both value arrays at the
            // position.
            InOrder(writers[0], "lengthOfValueArray : UInt16", "%0 = not Bool assertResult",
                "add UInt16 imm UInt16 [04 00], lengthOfValueArray", "add UInt16 %1, lengthOfValueArray", "%3 = add UInt16 %2, @axunit_globalSectionPosName",
                "%4 = ge UInt16 @axunit_assertionData_Size, %3", "if %0 then", "if %4 then",
                "call AxUnit.WriteToArray(offset := @axunit_globalSectionPosName, value := assertLocationId",
                "value := comparerTypeId", "value := assertDataType", "value := assertDataLeft", "value := assertDataRight");
            // The writer without data adds only the fixed immediate to the position before
            // comparing with the size.
            InOrder(writers[1], "assertDataType : Byte8)", "%0 = not Bool assertResult",
                "%1 = add UInt16 imm UInt16 [04 00], @axunit_globalSectionPosName", "%2 = ge UInt16 @axunit_assertionData_Size, %1",
                "if %0 then", "if %2 then", "value := assertLocationId", "value := comparerTypeId", "value := assertDataType");

            // After the test, the failed-assert header when the test wrote a record.
            InOrder(compilation.Function("axunit_TestEnvironment"), "call TestAsserts()",
                "add UInt16 imm UInt16 [07 00], @axunit_globalTestIdPos", "ne UInt16 @axunit_globalSectionPosName, %", "if %",
                "sub UInt16 @axunit_globalSectionPosName, @axunit_globalTestIdPos",
                "call AxUnit.WriteToArray(offset := @axunit_globalTestIdPos, value := %",
                "call AxUnit.WriteToArray(offset := @axunit_globalTestIdPos, value := imm UInt16 [00 00]",
                "call AxUnit.WriteToArray(offset := @axunit_globalTestIdPos, value := imm Byte8 [01 00]",
                "call AxUnit.WriteToArray(offset := @axunit_globalTestIdPos, value := %");

            var locations = compilation.TestCases.Root.Element("assert-locations");
            Assert.Equal("axunit_assertionData", locations.Attribute("variable-name").Value);
            Assert.Equal("150", locations.Attribute("array-size").Value);
            // For id i, the expected location spans line i + 2 from column 5 to column 60, for
            // example "4 asserts.st 6:5-6:60" for the STRING assert.
            Assert.Equal(Enumerable.Range(0, 5).Select(i => $"{i} {File} {i + 2}:5-{i + 2}:60"),
                locations.Elements("location").Select(l => $"{l.Attribute("id").Value} {l.Attribute("source-name").Value} " +
                    $"{l.Attribute("start-line").Value}:{l.Attribute("start-column").Value}-{l.Attribute("end-line").Value}:{l.Attribute("end-column").Value}"));
        }

        [Fact]
        public void LibraryWithoutWriteToArray_FailsWithItsMessage()
        {
            var error = Assert.Throws<Exception>(() => Run(Analysis(), module =>
            {
                var test = Declare(module, "TestAsserts", null);
                Body(test, File, (2, b => { }));
            }));
            Assert.Equal("Could not find a vital function in ByteArrayConverter.st!", error.Message);
        }
    }
}
