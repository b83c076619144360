/*
 * Compiles Abs, the test TestAbs and a function named AxUnit.Helper with coverage on, each as a
 * chain of blocks that carry only source locations. It then checks the probes the plugin adds. Abs
 * and TestAbs get one probe per block, numbered 0 to 4 across both. The helper and the test
 * environment functions get none. The trace array holds five Bool, and CoverageMeta lists each
 * covered function's trace points with their lines.
 */
using System.Linq;
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using Xunit;
using static Example.Compiler;
using static Tests.Compilation;

namespace Tests
{
    public class CoverageTests
    {
        private const string File = "abs.st";

        /// <summary>Compiles blocks that jump to the next one, each block's statements at their lines.</summary>
        private static void Blocks(IFunction function, params int[][] lines)
        {
            // All builders are made before any block is built, so each block can jump to the label
            // of the next.
            var blocks = lines.Select(_ => function.CreateBasicBlockBuilder()).ToArray();
            for (var i = 0; i < blocks.Length; i++)
            {
                foreach (var line in lines[i])
                    blocks[i].SetCurrentInstructionLocation(At(File, line));
                if (i + 1 < blocks.Length)
                    blocks[i].CreateGoto(blocks[i + 1].Label);
                else
                    blocks[i].CreateReturn();
                function.AddBasicBlock(blocks[i].Build());
            }
            // Finish runs only after every block has been added.
            function.Finish();
        }

        [Fact]
        public void EveryBlockOfUserCodeGetsAProbe_TheArrayOneElementAProbe_AndCoverageMetaListsThem()
        {
            var compilation = Run(Analysis(new AxUnitTestDeclaration("TestAbs", File, 10, new AxUnitPragma("{Test}"))), module =>
            {
                var ts = module.TypeSystem;
                var library = new Example.Sample.Library(module);
                var abs = Declare(module, File, 1, "Abs", ts.Int16, ("x", ts.Int16));
                var test = Declare(module, File, 10, "TestAbs", null);
                var helper = Declare(module, File, 20, "AxUnit.Helper", null);

                // Abs gets three blocks and TestAbs two, which gives the five trace points 0 to 4.
                Blocks(abs, new[] { 2, 3 }, new[] { 4 }, new[] { 5, 6 });
                Blocks(test, new[] { 11 }, new[] { 12 });
                Blocks(helper, new[] { 21 }, new[] { 22 });
            }, "--coverage");

            // A probe: through the pointer, the block's own element of the array is set to TRUE.
            string[] Probe(int index, int value) => new[]
            {
                $"%{value} = deref AX_TracePointArray_T @AX_TracePointArray_RefInst",
                $"%{value + 1} = index AX_TracePointArray_T %{value}[Int32 imm Int32 [0{index} 00 00 00]]",
                $"assign Bool %{value + 1} := imm Bool [01]",
            };
            // Each probe sits right after its block label and before that block's locations.
            // Temporaries advance by two per probe, so Abs's blocks use %0, %2 and %4 with indices
            // 0 to 2.
            InOrder(compilation.Function("Abs"), new[] { "L0:" }.Concat(Probe(0, 0)).Concat(new[] { "at abs.st:2:", "at abs.st:3:", "L1:" }).Concat(Probe(1, 2))
                .Concat(new[] { "at abs.st:4:", "L2:" }).Concat(Probe(2, 4)).Concat(new[] { "at abs.st:5:" }).ToArray());
            // TestAbs numbers its temporaries from %0 again but continues the probe indices at 3
            // and 4.
            InOrder(compilation.Function("TestAbs"), new[] { "L0:" }.Concat(Probe(3, 0)).Concat(new[] { "L1:" }).Concat(Probe(4, 2)).ToArray());
            // The helper also lives in abs.st, yet, like both test environment functions, it must
            // not reference the trace array.
            foreach (var uncovered in new[] { "AxUnit.Helper", "axunit_TestEnvironment", "axunit_TestEnvironmentOB" })
                Assert.DoesNotContain(compilation.Function(uncovered), l => l.Contains("AX_TracePointArray"));
            Assert.Contains("type AX_TracePointArray_RefInst_type = array [0..4] of Bool", compilation.Listing);
            Assert.Contains("global @AX_TracePointArray_RefInst_concreteInstance : AX_TracePointArray_RefInst_type", compilation.Listing);
            Assert.Contains("global @AX_TracePointArray_RefInst : AX_TracePointArray_RefT = AX_TracePointArray_RefT ref @AX_TracePointArray_RefInst_concreteInstance", compilation.Listing);

            var coverage = compilation.Coverage.Root;
            Assert.Equal("AX_TracePointArray_RefInst_concreteInstance", coverage.Element("MetaData").Attribute("TracePointArray").Value);
            // One line per covered function: its name, start line and source, then each trace
            // point's id with the start lines of its locations. AxUnit.Helper must be absent.
            Assert.Equal(new[]
            {
                "Abs 1 abs.st: 0 (2 3) 1 (4) 2 (5 6)",
                "TestAbs 10 abs.st: 3 (11) 4 (12)",
            }, coverage.Elements("Function").Select(f => $"{f.Attribute("Name").Value} {f.Attribute("StartLine").Value} {f.Attribute("SourceName").Value}:" +
                string.Concat(f.Elements("TracePoint").Select(t => $" {t.Attribute("Name").Value} ({string.Join(" ", t.Elements("Location").Select(l => l.Attribute("StartLine").Value))})"))));
        }
    }
}
