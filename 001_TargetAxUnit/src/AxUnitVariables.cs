/*
 * Holds a single public string constant, the prefix "axunit_", for other code to share.
 */
using System;

namespace Target.AxUnit
{
    class AxUnitVariables
    {
        public const String VariablePrefix = "axunit_";
    }
}
