/*
 * Callback type given a name, a return parameter and parameters, returning a bool and possibly a
 * nullable function.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate bool OnFunctionDeclaration(
        FullyQualifiedName name,
        Parameter returnParameter,
        IReadOnlyList<Parameter> parameters,
        out IFunction? function
    );
}
