/*
 * Callback type receiving a function with its return parameter and parameter list, returning
 * nothing.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal delegate void OnFunctionDeclared(
        IFunction function,
        Parameter returnParameter,
        IReadOnlyList<Parameter> parameters
    );
}
