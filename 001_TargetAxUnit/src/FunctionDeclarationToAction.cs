/*
 * Matches declared functions against registered declarations and runs the actions registered for
 * them. AddAction stores actions under an IAxUnitFunctionDeclaration. OnFunctionDeclared rebuilds
 * such a declaration from the function's name, return type and parameters, translating builder
 * type names through s_TypeMap, and calls every action stored under an equal declaration, in
 * registration order. Matching therefore relies on the equality and hashing of the declaration
 * type.
 */
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Target.AxUnit
{
    internal class FunctionDeclarationToAction
    {
        /**
         * Maps function name to an method that takes the newly generated function
         */
        public void AddAction(IAxUnitFunctionDeclaration declaration, ActionAtDeclaration action)
        {
            if(!m_Actions.TryGetValue(declaration, out var actions))
            {
                actions = new List<ActionAtDeclaration>();
                m_Actions[declaration] = actions;
            }
            actions.Add(action);
        }

        /**
         * Turns the TargetBuilder made Parameters into the needed form of the IAxUnitFunctionDeclaration.
         */
        private (string, string)[] ParseParameters(IReadOnlyList<Parameter> parameters)
        {
            // A null parameter list becomes an empty array, so it matches a declaration without
            // parameters.
            if(parameters == null)
                return new (string, string)[0];

            // Each parameter becomes a (name, adapted type name) pair, keeping the parameter
            // order.
            return parameters.Select(p => (p.Name.ToString(), AdaptTypeName(p.Type))).ToArray();
        }

        /**
         * Checks if the declaration conforms to a declaration that is being mocked.
         */
        [DebuggerStepThrough]
        public void OnFunctionDeclared(IFunction function, Parameter returnParameter, IReadOnlyList<Parameter> parameters)
        {
            // A missing return parameter yields a null return type name through AdaptTypeName.
            var declaration = new AxUnitFunctionDeclaration(function.Name.ToString(), AdaptTypeName(returnParameter?.Type), ParseParameters(parameters));
            if(m_Actions.TryGetValue(declaration, out var actions))
            {
                foreach(var a in actions)
                {
                    a(function);
                }
            }
        }


        private static IDictionary<string, string> s_TypeMap;

        /// <summary>
        /// Fills the static table from builder type names to declaration type names, for example
        /// Int32 to dint and UInt8 to usint; both Int1 and Bool map to bool.
        /// </summary>
        static FunctionDeclarationToAction()
        {
            FunctionDeclarationToAction.s_TypeMap = new Dictionary<string, string>();

            FunctionDeclarationToAction.s_TypeMap["Int1"] = "bool";
            FunctionDeclarationToAction.s_TypeMap["Bool"] = "bool";
            FunctionDeclarationToAction.s_TypeMap["Byte8"] = "byte";
            FunctionDeclarationToAction.s_TypeMap["Byte16"] = "word";
            FunctionDeclarationToAction.s_TypeMap["Byte32"] = "dword";
            FunctionDeclarationToAction.s_TypeMap["Byte64"] = "lword";
            FunctionDeclarationToAction.s_TypeMap["Char"] = "char";
            FunctionDeclarationToAction.s_TypeMap["WChar"] = "wchar";
            FunctionDeclarationToAction.s_TypeMap["Double"] = "lreal";
            FunctionDeclarationToAction.s_TypeMap["Float"] = "real";
            FunctionDeclarationToAction.s_TypeMap["Int8"] = "sint";
            FunctionDeclarationToAction.s_TypeMap["Int16"] = "int";
            FunctionDeclarationToAction.s_TypeMap["Int32"] = "dint";
            FunctionDeclarationToAction.s_TypeMap["Int64"] = "lint";
            FunctionDeclarationToAction.s_TypeMap["UInt8"] = "usint";
            FunctionDeclarationToAction.s_TypeMap["UInt16"] = "uint";
            FunctionDeclarationToAction.s_TypeMap["UInt32"] = "udint";
            FunctionDeclarationToAction.s_TypeMap["UInt64"] = "ulint";
        }

        private string AdaptTypeName(IType type)
        {
            if(type == null)
                return null;

            var typeName = type.Name.ToString();

            // Names found in the table are translated, for example "Int16" becomes "int". Any
            // other name passes through unchanged, so user-defined types keep their builder name.
            if(typeName != null && s_TypeMap.TryGetValue(typeName, out string adaptedTypeName))
                return adaptedTypeName;
            
            return typeName;
        }

        private readonly IDictionary<IAxUnitFunctionDeclaration, IList<ActionAtDeclaration>> m_Actions = new Dictionary<IAxUnitFunctionDeclaration, IList<ActionAtDeclaration>>();
    }
}
