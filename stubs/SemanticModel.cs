// Stand-in for the compiler's semantic model assembly (AX.ST.Semantic.Model), which cannot be had:
// the type declarations that the analyzer hands to the test environment.
using AX.Target.Builder.Itf;

namespace AX.ST.Semantic.Model.Declarations
{
    public interface ITypeDeclaration
    {
        FullyQualifiedName? FullyQualifiedName { get; }
    }

    /// <summary>An elementary type of Structured Text, such as INT or WCHAR.</summary>
    public sealed class ElementaryTypeDeclaration : ITypeDeclaration
    {
        internal ElementaryTypeDeclaration(string name, int bitWidth)
        {
            FullyQualifiedName = new FullyQualifiedName(name);
            BitWidth = bitWidth;
        }

        public FullyQualifiedName? FullyQualifiedName { get; }
        public int BitWidth { get; }
    }

    public static class PredefinedTypeDeclarations
    {
        public static ElementaryTypeDeclaration Bool { get; } = new ElementaryTypeDeclaration("BOOL", 1);
        public static ElementaryTypeDeclaration Byte { get; } = new ElementaryTypeDeclaration("BYTE", 8);
        public static ElementaryTypeDeclaration Word { get; } = new ElementaryTypeDeclaration("WORD", 16);
        public static ElementaryTypeDeclaration DWord { get; } = new ElementaryTypeDeclaration("DWORD", 32);
        public static ElementaryTypeDeclaration LWord { get; } = new ElementaryTypeDeclaration("LWORD", 64);
        public static ElementaryTypeDeclaration SInt { get; } = new ElementaryTypeDeclaration("SINT", 8);
        public static ElementaryTypeDeclaration Int { get; } = new ElementaryTypeDeclaration("INT", 16);
        public static ElementaryTypeDeclaration DInt { get; } = new ElementaryTypeDeclaration("DINT", 32);
        public static ElementaryTypeDeclaration LInt { get; } = new ElementaryTypeDeclaration("LINT", 64);
        public static ElementaryTypeDeclaration USInt { get; } = new ElementaryTypeDeclaration("USINT", 8);
        public static ElementaryTypeDeclaration UInt { get; } = new ElementaryTypeDeclaration("UINT", 16);
        public static ElementaryTypeDeclaration UDInt { get; } = new ElementaryTypeDeclaration("UDINT", 32);
        public static ElementaryTypeDeclaration ULInt { get; } = new ElementaryTypeDeclaration("ULINT", 64);
        public static ElementaryTypeDeclaration Real { get; } = new ElementaryTypeDeclaration("REAL", 32);
        public static ElementaryTypeDeclaration LReal { get; } = new ElementaryTypeDeclaration("LREAL", 64);
        public static ElementaryTypeDeclaration Char { get; } = new ElementaryTypeDeclaration("CHAR", 8);
        public static ElementaryTypeDeclaration WChar { get; } = new ElementaryTypeDeclaration("WCHAR", 16);
    }
}

namespace AX.ST.Semantic.Model.Declarations.Types
{
    public interface IStringTypeDeclaration : ITypeDeclaration
    {
        ElementaryTypeDeclaration CharType { get; }
        int Capacity { get; }
    }
}
