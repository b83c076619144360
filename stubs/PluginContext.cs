// Stand-in for the compiler's plugin host, which cannot be had: the context that a back-end plugin
// is initialised with (the compiler's command line, its target builders, with the stand-in code
// generator under "1500" and "llvm", and its analyzers), the compiler's way of loading a plugin, and
// the compiler's output folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AX.IoAbstraction.File;
using AX.ST.Compiler.BackendPlugin.Itf;
using AX.Target.Builder.Itf;
using AX.Text.Analyzer;
using McMaster.Extensions.CommandLineUtils;

namespace AX.Stubs
{
    public class StCompilerPluginContext : IStCompilerPluginContext
    {
        private readonly Dictionary<string, Func<CreateTargetBuilderParams, IBuilder>> m_Factories = new Dictionary<string, Func<CreateTargetBuilderParams, IBuilder>>();

        public StCompilerPluginContext(CommandLineApplication app)
        {
            App = app;
            RegisterTargetBuilder("1500", args => new ListingBuilder("1500", args.Output));
            RegisterTargetBuilder("llvm", args => new ListingBuilder("llvm", args.Output));
        }

        public CommandLineApplication App { get; }
        public List<IAnalyzer> Analyzers { get; } = new List<IAnalyzer>();

        public void RegisterTargetBuilder(string name, Func<CreateTargetBuilderParams, IBuilder> factory) => m_Factories[name] = factory;

        public IBuilder GetTargetBuilder(string name, CreateTargetBuilderParams args) => m_Factories[name](args);

        public void RegisterAnalyzer(IAnalyzer analyzer) => Analyzers.Add(analyzer);

        /// <summary>Makes each class of the assembly that implements IBackendPlugin, public or not, and initialises it.</summary>
        public void LoadPlugin(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(IBackendPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                ((IBackendPlugin)Activator.CreateInstance(type, nonPublic: true)).Initialize(this);
        }
    }

    /// <summary>The compiler's output: files in one folder.</summary>
    public class FolderOutput : IOutput
    {
        public FolderOutput(string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
        }

        public string Folder { get; }

        /// <summary>The names of the files opened, in order, each once.</summary>
        public List<string> Written { get; } = new List<string>();

        public Stream CreateOrOpenStream(string name, bool create, bool append)
        {
            if (!Written.Contains(name))
                Written.Add(name);
            var mode = append ? FileMode.Append : create ? FileMode.Create : FileMode.Open;
            return new FileStream(Path.Combine(Folder, name), mode, FileAccess.Write);
        }
    }
}
