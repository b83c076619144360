/*
 * Loads the plugin for each target name, checks which code generator its target builder reports
 * and that the AxUnit analyzer is registered, then compiles the sample with that target. The
 * listing header, the initial value of both test result globals and the presence of coverage
 * output are then checked against the row's values.
 */
using System.Linq;
using AX.ST.Compiler.BackendPlugin.Itf;
using McMaster.Extensions.CommandLineUtils;
using Xunit;

namespace Tests
{
    public class PluginRegistrationTests
    {
        [Theory]
        [InlineData("axunit", "1500", "UInt8 [00]", true)]
        [InlineData("axunit-llvm", "llvm", "UInt8 [03]", false)]
        public void TargetWrapsItsCodeGenerator_WithItsInitialTestState_AndCoverageOnlyOnRequest(string target, string codeGenerator, string initialState, bool coverage)
        {
            var ctx = Example.Compiler.LoadPlugin(new CommandLineApplication());
            Assert.Equal(codeGenerator, ctx.GetTargetBuilder(target, new CreateTargetBuilderParams(ctx.App.Options, null)).TargetId);
            Assert.Contains(ctx.Analyzers, a => a is AxUnit.Analyzer.AxUnitAnalyzer);

            var args = coverage ? new[] { "--target", target, "--coverage" } : new[] { "--target", target };
            var compilation = Compilation.Sample(args);

            Assert.Equal($"module Sample for target {codeGenerator}", compilation.Listing[0]);
            Assert.Contains($"global @axunit_Test_0_Result : UInt8 = {initialState}", compilation.Listing);
            Assert.Contains($"global @axunit_Test_1_Result : UInt8 = {initialState}", compilation.Listing);
            // Both checks compare with the flag, so without --coverage there must be neither the
            // metadata file nor coverage data.
            Assert.Equal(coverage, compilation.Files.Contains("CoverageMeta.xml"));
            Assert.Equal(coverage, compilation.Coverage != null);
        }
    }
}
