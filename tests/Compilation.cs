/*
 * Runs Example.Compiler with its output sent to a fresh temporary folder and reads the listing and
 * the two metadata files back into memory. It then deletes the folder, so tests work only on the
 * returned Compilation. Functions and Function slice the listing into functions, and InOrder
 * checks that fragments appear in order; the test classes use these through a static import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using Example;

namespace Tests
{
    /// <summary>A compilation through the plugin as the example joins it, and what it wrote.</summary>
    internal sealed class Compilation
    {
        public IReadOnlyList<string> Files { get; private set; }
        public string[] Listing { get; private set; }
        public XDocument TestCases { get; private set; }
        public XDocument Coverage { get; private set; }

        /// <summary>
        /// Appends --output and the folder to the caller's arguments, so options such as --coverage
        /// pass through unchanged.
        /// </summary>
        public static Compilation Run(AxUnitAnalyzerResult analysis, Action<IModule> compile, params string[] args)
        {
            var folder = Path.Combine(Path.GetTempPath(), "axunit-tests", Guid.NewGuid().ToString("N"));
            var files = Compiler.Run(args.Concat(new[] { "--output", folder }).ToArray(), analysis, compile);
            // A missing file reads as null, which leaves TestCases or Coverage null.
            string Read(string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)) : null;
            var compilation = new Compilation
            {
                Files = files,
                Listing = Read("Sample.lst").Split('\n').Select(l => l.TrimEnd('\r')).ToArray(),
                TestCases = Read("TestCasesMeta.xml") is string testCases ? XDocument.Parse(testCases) : null,
                Coverage = Read("CoverageMeta.xml") is string coverage ? XDocument.Parse(coverage) : null,
            };
            // Deleting is safe here only because every property already holds file text rather
            // than paths.
            Directory.Delete(folder, true);
            return compilation;
        }

        /// <summary>An analysis result that holds these test declarations.</summary>
        public static AxUnitAnalyzerResult Analysis(params AxUnitTestDeclaration[] tests) => new AxUnitAnalyzerResult().Set<IEnumerable<AxUnitTestDeclaration>>(tests);

        public static Compilation Sample(params string[] args) => Run(Example.Sample.Analysis(), Example.Sample.Compile, args);

        /// <summary>The listing's lines of each function of that name, its header first.</summary>
        public string[][] Functions(string name)
            => Listing.Select((line, i) => (line, i))
                .Where(l => !l.line.StartsWith(" ") && l.line.Contains("function " + name + "("))
                .Select(l => Listing.Skip(l.i).TakeWhile((line, n) => n == 0 || line.StartsWith(" ")).ToArray())
                .ToArray();

        /// <summary>
        /// Single throws unless the listing has exactly one function of that name.
        /// </summary>
        public string[] Function(string name) => Functions(name).Single();

        /// <summary>Asserts that each fragment stands in a line after the line of the fragment before it.</summary>
        public static void InOrder(IReadOnlyList<string> lines, params string[] fragments)
        {
            var at = 0;
            foreach (var fragment in fragments)
            {
                // Indexes count from the skipped lines. A miss yields the default tuple, whose
                // line is null.
                var found = lines.Skip(at).Select((line, i) => (line, i)).FirstOrDefault(l => l.line.Contains(fragment));
                Xunit.Assert.True(found.line != null, $"'{fragment}' not found after line {at} of:\n{string.Join("\n", lines)}");
                at += found.i + 1;
            }
        }
    }
}
