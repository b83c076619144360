/*
 * Declares an empty, sealed, internal EmbeddedAttribute marker in Microsoft.CodeAnalysis.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {

    }
}
