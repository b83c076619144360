/*
 * Declares an empty, sealed, internal IsReadOnlyAttribute within System.Runtime.CompilerServices.
 */
namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
