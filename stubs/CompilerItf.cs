// Stand-in for the compiler's back-end plugin interface, file output and analyzer assemblies
// (AX.ST.Compiler.BackendPlugin.Itf, AX.IoAbstraction.File, AX.Text.Analyzer), which cannot be had:
// only the members that the plugin uses.
using System;
using System.Collections.Generic;
using System.IO;
using AX.IoAbstraction.File;
using AX.Target.Builder.Itf;
using AX.Text.Analyzer;
using McMaster.Extensions.CommandLineUtils;

namespace AX.ST.Compiler.BackendPlugin.Itf
{
    /// <summary>A back-end plugin; the compiler makes it and calls Initialize once.</summary>
    public interface IBackendPlugin
    {
        void Initialize(IStCompilerPluginContext ctx);
    }

    public interface IStCompilerPluginContext
    {
        /// <summary>The compiler's command line, to which a plugin may add its options.</summary>
        CommandLineApplication App { get; }
        void RegisterTargetBuilder(string name, Func<CreateTargetBuilderParams, IBuilder> factory);
        IBuilder GetTargetBuilder(string name, CreateTargetBuilderParams args);
        void RegisterAnalyzer(IAnalyzer analyzer);
    }

    public class CreateTargetBuilderParams
    {
        public CreateTargetBuilderParams(IEnumerable<CommandOption> options, IOutput output)
        {
            Options = options;
            Output = output;
        }

        /// <summary>The parsed options of the compiler's command line.</summary>
        public IEnumerable<CommandOption> Options { get; }
        public IOutput Output { get; }
    }
}

namespace AX.IoAbstraction.File
{
    public interface IOutput
    {
        Stream CreateOrOpenStream(string name, bool create, bool append);
    }
}

namespace AX.Text.Analyzer
{
    /// <summary>An analyzer that the compiler runs over the sources before code generation.</summary>
    public interface IAnalyzer
    {
        string Name { get; }
    }
}
