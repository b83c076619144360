/*
 * Callback type taking a parent type, a member name and a member type.
 */
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate void OnMemberDeclared(IType parent, string memberName, IType memberType);
}
