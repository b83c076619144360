using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AX.ST.Compiler.BackendPlugin.Itf;
using AX.Stubs;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AxUnit.Analyzer;
using McMaster.Extensions.CommandLineUtils;

namespace Example
{
    /// <summary>
    /// Plays the compiler's part, in the compiler's order: loads the back-end plugin, parses the
    /// command line, gets the target builder, hands it the analysis result, compiles a program
    /// through the builder API and finishes the module.
    /// </summary>
    public static class Compiler
    {
        /// <summary>Returns the names of the files written.</summary>
        public static IReadOnlyList<string> Run(string[] args, AxUnitAnalyzerResult analysis, Action<IModule> compile)
        {
            var app = new CommandLineApplication { Name = "example" };
            var ctx = LoadPlugin(app);
            var target = app.Option("--target <TARGET>", "axunit or axunit-llvm", CommandOptionType.SingleValue);
            var outputFolder = app.Option("--output <DIR>", "the output folder", CommandOptionType.SingleValue);
            app.Parse(args);

            var output = new FolderOutput(outputFolder.HasValue() ? outputFolder.Value() : "out");
            var builder = ctx.GetTargetBuilder(target.HasValue() ? target.Value() : "axunit", new CreateTargetBuilderParams(app.Options, output));
            if (builder is IBuilderWithTargetData withTargetData)
                withTargetData.SetData(analysis);
            var module = builder.AddModule(new FullyQualifiedName("Sample"));
            compile(module);
            ((IFinishable)module).Finish();
            return output.Written;
        }

        /// <summary>Makes the compiler's plugin context over its command line and loads the plugin from its assembly.</summary>
        public static StCompilerPluginContext LoadPlugin(CommandLineApplication app)
        {
            var ctx = new StCompilerPluginContext(app);
            ctx.LoadPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Target.AxUnit.Cli.BackendPlugin.dll")));
            return ctx;
        }

        public static DebugLocation At(string file, int line) => new DebugLocation(file, line, 5, line, 60);

        /// <summary>Declares a function with its parameters; a return type gives a return value named after the function.</summary>
        public static IFunction Declare(IModule module, string name, IType returnType, params (string Name, IType Type)[] parameters)
            => module.AddFunction(name, returnType == null ? null : new Parameter(returnType, name.Split('.').Last()), parameters.Select(p => new Parameter(p.Type, p.Name)).ToArray());

        /// <summary>Declares a function, and its debug info at file:line.</summary>
        public static IFunction Declare(IModule module, string file, int line, string name, IType returnType, params (string Name, IType Type)[] parameters)
        {
            var function = Declare(module, name, returnType, parameters);
            module.GetDebugInfoBuilder().GetRootScope().AddFunctionDI(function, At(file, line));
            return function;
        }

        /// <summary>Compiles one block of statements, each at its own line, and finishes the function.</summary>
        public static void Body(IFunction function, string file, params (int Line, Action<IBasicBlockBuilder> Statement)[] statements)
        {
            var block = function.CreateBasicBlockBuilder();
            foreach (var (line, statement) in statements)
            {
                block.SetCurrentInstructionLocation(At(file, line));
                statement(block);
            }
            block.CreateReturn();
            function.AddBasicBlock(block.Build());
            function.Finish();
        }
    }
}
