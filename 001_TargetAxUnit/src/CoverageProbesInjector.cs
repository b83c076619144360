/*
 * Injects basic-block coverage probes and gathers the metadata that maps them back to source.
 * Register subscribes one injector to the instrumentation events. At the start of each basic block
 * outside AxUnit functions, the injector writes true into a boolean trace array through
 * VariableArrayProvider and opens a trace point in the metadata collector; source locations
 * reported later for that block are appended to that trace point. Declaration locations are
 * recorded per function, and on finish the array is completed before the metadata is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    class CoverageProbesInjector
    {
        readonly IModule Module;
        public ITypeSystem TypeSystem => Module.TypeSystem;
        readonly ICoverageMetaCollector CoverageMetaCollector;
        /// <summary>
        /// Maps each basic block to the action that appends locations to its trace point.
        /// OnBasicBlockBegin fills it, and a repeated begin for the same block replaces the earlier
        /// action.
        /// </summary>
        readonly IDictionary<Object, Action<Location>> m_SetLocationActions = new Dictionary<Object, Action<Location>>();
        VariableArrayProvider ArrProv;

        /// <summary>
        /// Private, so instances come only from Register, which wires up their handlers.
        /// </summary>
        CoverageProbesInjector(IModule module, WriteContent writeContentFn)
        {
            this.Module = module;
            // A trace array of Bool elements; its buffer name is handed to the metadata collector
            // so the written XML names the array.
            this.ArrProv = new VariableArrayProvider(module, module.TypeSystem.Bool, "AX_TracePointArray");
            this.CoverageMetaCollector = new CoverageMetaCollector(writeContentFn, ArrProv.BufferName);
        }

        public static void Register(IInstrumentationEvents instrumentationCallbacks, IModule module, WriteContent writeContentFn)
        {
            var visitor = new CoverageProbesInjector(module, writeContentFn);
            instrumentationCallbacks.OnFinishEvent += visitor.OnFinish;
            instrumentationCallbacks.OnBasicBlockBeginEvent += visitor.OnBasicBlockBegin;
            instrumentationCallbacks.OnFunctionDeclarationEvent += visitor.OnFunctionDeclaration;
            instrumentationCallbacks.OnSetDeclarationLocationEvent += visitor.SetDeclarationLocation;
            instrumentationCallbacks.OnSetSourceCodeLocationEvent += visitor.SetSourceCodeLocation;
        }

        void OnFinish()
        {
            // The array provider finishes before the metadata file is written.
            ArrProv.Finish();
            this.CoverageMetaCollector.Finish();
        }

        void SetSourceCodeLocation(DebugLocation debugLocation, IBasicBlockBuilder basicBlock, IFunction parent)
        {
            if (IsAxUnitFunction(parent))
                return;
            var location = new Location(debugLocation.SourceName, debugLocation.EndColumn, debugLocation.EndLine, debugLocation.StartColumn, debugLocation.StartLine);
            // The indexer throws KeyNotFoundException if OnBasicBlockBegin has not run for this
            // block, so a block's begin must come before any of its source locations.
            m_SetLocationActions[basicBlock](location);
        }

        void SetDeclarationLocation(DebugLocation debugLocation, IFunction function)
        {
            // Intrinsic functions get no declaration location recorded.
            if (function is IntrinsicEmitter.IntrinsicFunction)
                return;
            if (IsAxUnitFunction(function))
                return;

            var location = new Location(debugLocation.SourceName, debugLocation.EndColumn, debugLocation.EndLine, debugLocation.StartColumn, debugLocation.StartLine);
            CoverageMetaCollector.AddFunctionLocation(function, location);
        }

        bool OnFunctionDeclaration(FullyQualifiedName name, Parameter returnparameter, IReadOnlyList<Parameter> parameters, out IFunction function)
        {
            // Always returns false with a null function, declining to supply a function for any
            // declaration.
            function = null;
            return false;
        }

        void OnBasicBlockBegin(IBasicBlockBuilder basicBlock, IFunction parent)
        {
            if (IsAxUnitFunction(parent))
                return;

            // The probe stores the bytes of a true bool. The index returned by WriteToIndex,
            // converted to text, becomes the trace point name; for example, index 7 gives trace
            // point "7".
            var facs = parent.CreateImmediate(TypeSystem.Bool, BitConverter.GetBytes(true));
            var index = this.ArrProv.WriteToIndex(basicBlock, facs, parent);
            this.m_SetLocationActions[basicBlock] = this.CoverageMetaCollector.AddTracePoint(parent, index.ToString());
        }

        private Boolean IsAxUnitFunction(IFunction function)
        {
            // Only the first qualifier is checked, and it must equal "AxUnit" exactly (ordinal,
            // case-sensitive). A name without qualifiers is compared with the empty string and is
            // never treated as AxUnit.
            var qualifier = function.Name.Qualifiers.Count > 0 ? function.Name.Qualifiers.ElementAt(0) : String.Empty;
            if (qualifier == "AxUnit")
                return true;

            return false;
        }
    }
}
