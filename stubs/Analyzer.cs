// Stand-in for the AxUnit analyzer assembly (AxUnit.Analyzer), which cannot be had: the analysis
// values that the compiler hands to the AxUnit target, and the analyzer that the plugin registers.
using System;
using System.Collections.Generic;
using System.Linq;
using AX.ST.Semantic.Model.Declarations;
using AX.Text.Analyzer;

namespace AxUnit.Analyzer
{
    public interface IAxUnitAnalyzerResult
    {
        bool HasErrors { get; }
        bool TryGetValue<T>(out T value);
    }

    /// <summary>Empty when made plain; the compiler puts its analysis values in with Set.</summary>
    public class AxUnitAnalyzerResult : IAxUnitAnalyzerResult
    {
        private readonly List<object> m_Values = new List<object>();

        public bool HasErrors { get; set; }

        public AxUnitAnalyzerResult Set<T>(T value)
        {
            m_Values.Add(value);
            return this;
        }

        public bool TryGetValue<T>(out T value)
        {
            var found = m_Values.OfType<T>().ToArray();
            value = found.FirstOrDefault();
            return found.Length > 0;
        }
    }

    public class AxUnitAnalyzer : IAnalyzer
    {
        public string Name => "AxUnit";
    }

    /// <summary>A test function or method, declared at FileName:Line, with one pragma a test case.</summary>
    public class AxUnitTestDeclaration
    {
        public AxUnitTestDeclaration(string testMethodName, string fileName, int line, params AxUnitPragma[] pragmas)
        {
            TestMethodName = testMethodName;
            FileName = fileName;
            Line = line;
            Pragmas = pragmas;
        }

        public string TestMethodName { get; }
        public string FileName { get; }
        public int Line { get; }
        public IReadOnlyList<AxUnitPragma> Pragmas { get; }
    }

    public class AxUnitPragma
    {
        public AxUnitPragma(string pragmaText, params AxUnitParameterDeclaration[] parameters)
        {
            PragmaText = pragmaText;
            Parameters = parameters;
        }

        public string PragmaText { get; }
        public IReadOnlyList<AxUnitParameterDeclaration> Parameters { get; }
    }

    /// <summary>A test parameter and its literal; ConvertNeeded when the literal's type is not the parameter's.</summary>
    public class AxUnitParameterDeclaration
    {
        public AxUnitParameterDeclaration(string name, ITypeDeclaration argumentType, byte[] argumentValue, bool convertNeeded)
        {
            Name = name;
            ArgumentType = argumentType;
            ArgumentValue = argumentValue;
            ConvertNeeded = convertNeeded;
        }

        public string Name { get; }
        public ITypeDeclaration ArgumentType { get; }
        public byte[] ArgumentValue { get; }
        public bool ConvertNeeded { get; }
    }

    public interface IAxUnitFunctionDeclaration
    {
        string Name { get; }
        string ReturnTypeName { get; }
        IReadOnlyList<(string Name, string Type)> Parameters { get; }
    }
}

namespace AxUnit.Analyzer.Mocking
{
    /// <summary>A function's signature; equal when name, return type and parameters are equal, ignoring case as Structured Text does.</summary>
    public sealed class AxUnitFunctionDeclaration : IAxUnitFunctionDeclaration, IEquatable<AxUnitFunctionDeclaration>
    {
        private static readonly StringComparer s_Comparer = StringComparer.OrdinalIgnoreCase;

        public AxUnitFunctionDeclaration(string name, string returnTypeName, params (string, string)[] parameters)
        {
            Name = name;
            ReturnTypeName = returnTypeName;
            Parameters = parameters ?? Array.Empty<(string, string)>();
        }

        public string Name { get; }
        public string ReturnTypeName { get; }
        public IReadOnlyList<(string Name, string Type)> Parameters { get; }

        public bool Equals(AxUnitFunctionDeclaration other)
            => other != null
               && s_Comparer.Equals(Name, other.Name)
               && s_Comparer.Equals(ReturnTypeName, other.ReturnTypeName)
               && Parameters.Count == other.Parameters.Count
               && Parameters.Zip(other.Parameters, (a, b) => s_Comparer.Equals(a.Name, b.Name) && s_Comparer.Equals(a.Type, b.Type)).All(x => x);

        public override bool Equals(object obj) => Equals(obj as AxUnitFunctionDeclaration);

        public override int GetHashCode()
            => Parameters.Aggregate(
                (s_Comparer.GetHashCode(Name ?? string.Empty) * 31) ^ s_Comparer.GetHashCode(ReturnTypeName ?? string.Empty),
                (hash, p) => (hash * 31) ^ s_Comparer.GetHashCode(p.Name ?? string.Empty) ^ s_Comparer.GetHashCode(p.Type ?? string.Empty));
    }

    public enum MockingTarget
    {
        Function,
        FunctionBlock,
        Method,
    }

    public readonly struct LinePosition
    {
        public LinePosition(int line) => Line = line;

        /// <summary>0-based.</summary>
        public int Line { get; }
    }

    public sealed class MockCallLocation
    {
        public MockCallLocation(string filename, int line)
        {
            Filename = filename;
            StartLinePosition = new LinePosition(line);
        }

        public string Filename { get; }
        public LinePosition StartLinePosition { get; }
    }

    /// <summary>One call of AxUnit.Mocking.Mock: the mockee, the mock function, and where the call stands.</summary>
    public class MockInformation
    {
        public MockInformation(IAxUnitFunctionDeclaration mockeeFnDeclaration, IAxUnitFunctionDeclaration mockFnDeclaration, MockingTarget mockingTarget, MockCallLocation callLocation)
        {
            MockeeFnDeclaration = mockeeFnDeclaration;
            MockFnDeclaration = mockFnDeclaration;
            MockingTarget = mockingTarget;
            CallLocation = callLocation;
        }

        public IAxUnitFunctionDeclaration MockeeFnDeclaration { get; }
        public IAxUnitFunctionDeclaration MockFnDeclaration { get; }
        public MockingTarget MockingTarget { get; }
        public MockCallLocation CallLocation { get; }
    }
}
