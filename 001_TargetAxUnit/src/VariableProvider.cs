/*
 * Creates a fixed number of global Bool variables named axunit_Tracepoint_0, axunit_Tracepoint_1
 * and so on, and hands them out one at a time in creation order. Debug info for a variable is
 * added only when GetNext returns it, so variables never handed out get none. After the last
 * variable is taken, GetNext throws.
 */
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    /// <summary>
    /// This class provides the variable per Tracepoint
    /// </summary>
    internal class VariableProvider : IVariableProvider
    {
        private IDebugScope DebugScope;
        private readonly System.Collections.Generic.Queue<IVariable> Variables
            = new System.Collections.Generic.Queue<IVariable>();

        public VariableProvider(IModule module, int nrOfTracepoints)
        {
            DebugScope = module.GetDebugInfoBuilder().GetRootScope();
            IType boolType = module.TypeSystem.Bool;
            // With nrOfTracepoints 0 or less no variable is created, so the first GetNext throws.
            for (int i = 0; i < nrOfTracepoints; i++)
            {
                // For i = 2 this produces "axunit_Tracepoint_2".
                var varName = "axunit_" + $"Tracepoint_{i}";
                var variable = module.CreateGlobalVariable(new FullyQualifiedName(varName, null), boolType);
                Add(new Variable(variable, varName, boolType));
            }
        }

        private void Add(IVariable tp)
            => Variables.Enqueue(tp);

        public IVariable GetNext()
        {
            if (Variables.Count == 0)
            {
                throw new System.Exception("Not enough TracePoints");
            }
            // The queue is first-in, first-out, so variables come out in index order: 0, then 1,
            // and so on.
            var variable = Variables.Dequeue();
            DebugScope.AddGlobalVariableDI(variable.Name, variable.Type, DebugLocation.None);
            return variable;
        }
    }

    /// <summary>
    /// Pairs the created global value with the name and type used to create it, as a single handout
    /// unit.
    /// </summary>
    public class Variable : IVariable
    {
        public IValue Value { get; }
        public string Name { get; }
        public IType Type { get; }

        public Variable(IValue value, string name, IType type)
        {
            Type = type;
            Value = value;
            Name = name;
        }
    }

    public interface IVariable
    {
        IValue Value { get; }
        string Name { get; }
        IType Type { get; }
    }
}
