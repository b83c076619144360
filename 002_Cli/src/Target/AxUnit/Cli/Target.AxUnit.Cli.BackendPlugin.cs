/*
 * Registers two test target builders with the compiler plugin context, plus the AxUnit analyzer.
 * Each builder wraps an existing builder ("1500" or "llvm") in an AxUnitBuilder, together with
 * coverage settings read from the command-line options and a function that writes named content
 * into the build output. The "--coverage" switch is added to the application first, and
 * GetSettingsFromArguments later looks it up by long name among each factory call's options.
 */
using System;
using System.IO;
using System.Linq;
using AX.IoAbstraction.File;
using AX.ST.Compiler.BackendPlugin.Itf;
using AX.Target.Builder.Itf;
using AX.Text.Analyzer;
using AxUnit.Analyzer;
using McMaster.Extensions.CommandLineUtils;

namespace Target.AxUnit.Cli {
    /// <summary>
    /// Struct Text plugin to add support for the AxUnit Target.
    /// </summary>
    internal sealed class AxUnitCompilerPlugin : IBackendPlugin {
        /// <summary>
        /// Initializes the specified context.
        /// </summary>
        /// <param name="ctx">The context.</param>
        public void Initialize(IStCompilerPluginContext ctx) {
            // When the context has no App, the null-conditional call skips adding the switch.
            AddCliOptions(ctx.App);

            // The lambda runs once per builder request, so settings and the writer are rebuilt
            // from that request's args each time.
            ctx.RegisterTargetBuilder("axunit",
                args =>
                    new AxUnitBuilder(ctx.GetTargetBuilder("1500", args),
                                      GetSettingsFromArguments(args),
                                      CreateWriteContent(args.Output),
                                      TestStates.ToBeExecuted));

            // Same wrapping as "axunit", but over the "llvm" builder and with Failed | Succeeded as
            // the initial test state.
            ctx.RegisterTargetBuilder("axunit-llvm",
                args =>
                    new AxUnitBuilder(ctx.GetTargetBuilder("llvm", args),
                                      GetSettingsFromArguments(args),
                                      CreateWriteContent(args.Output),
                                      TestStates.Failed | TestStates.Succeeded));

            ctx.RegisterAnalyzer(new AxUnitAnalyzer());
        }

        private static void AddCliOptions(CommandLineApplication app) {
            // NoValue makes this a flag: it takes no argument, and HasValue reports only whether
            // it was given.
            app?.Options.Add(new CommandOption("--coverage", CommandOptionType.NoValue));
        }

        private AxUnitBuilderSettings GetSettingsFromArguments(CreateTargetBuilderParams args) {
            var settings = new AxUnitBuilderSettings();
            // SingleOrDefault throws if several options share the long name "coverage"; when none
            // matches, coverage stays off.
            var createCoverage = args.Options.SingleOrDefault(o => "coverage".Equals(o.LongName));
            if (createCoverage != null && createCoverage.HasValue()) {
                settings.CreateCoverage = true;
            }

            return settings;
        }

        private static WriteContent CreateWriteContent(IOutput output) {
            return (name, callback) => {
                Stream stream = output.CreateOrOpenStream(name, true, false);
                try {
                    // The finally block closes the stream even if the callback throws, so
                    // callbacks must not keep the stream after they return.
                    callback(stream);
                } finally {
                    stream.Close();
                }
            };
        }
    }
}
