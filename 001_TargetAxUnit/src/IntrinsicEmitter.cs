/*
 * Turns calls to recognised functions into code emitted in place. Register subscribes one instance
 * to three events. For each declaration, the callback factory is asked for a callback; if it
 * returns one, an IntrinsicFunction stands in for the declared function. The latest source
 * location of each basic block is remembered, and a call to an IIntrinsicFunction is then emitted
 * by that function using this location.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;

namespace Target.AxUnit
{
    /**
     * Cares about the emission of intrinsic functions (e.g. ASSERT_EQ)
     */
    internal partial class IntrinsicEmitter
    {
        private readonly IntrinsicEmitterCallbackFactory IntrinsicEmitterCallbackFactory;
        /// <summary>
        /// Overwritten on each location event, so it holds only the latest location seen for each
        /// block.
        /// </summary>
        private readonly IDictionary<IBasicBlockBuilder, DebugLocation> CurrentDebugLocations = new Dictionary<IBasicBlockBuilder, DebugLocation>();

        private IntrinsicEmitter(IntrinsicEmitterCallbackFactory intrinsicEmitterCallbackFactory)
        {
            this.IntrinsicEmitterCallbackFactory = intrinsicEmitterCallbackFactory;
        }

        /**
         * Registers the events that are required for controlling the intrinsic emission.
         * 
         * @note With this you can replace for example a tailored mocking implementation.
         */
        public static void Register(IInstrumentationEvents instrumentationEvents, IntrinsicEmitterCallbackFactory intrinsicEmitterCallbackFactory)
        {
            var self = new IntrinsicEmitter(intrinsicEmitterCallbackFactory);
            instrumentationEvents.OnFunctionDeclarationEvent += self.OnFunctionDeclaration;
            instrumentationEvents.OnCreateCallEvent += self.OnCreateCall;
            instrumentationEvents.OnSetSourceCodeLocationEvent += self.OnSetSourceCodeLocationEvent;
        }
        
        /**
         * Keeps the information about the DeclarationLocation, else events don't have any arguments to access this information, sadly.
         */
        private void OnSetSourceCodeLocationEvent(DebugLocation debuglocation, IBasicBlockBuilder basicblock, IFunction parent)
        {
            CurrentDebugLocations[basicblock] = debuglocation;
        }

        private bool OnCreateCall(IBasicBlockBuilder basicblock, IFunction parent, IFunction callee, IReadOnlyCollection<Argument> args, out IValue retvalue)
        {
            if(callee is IIntrinsicFunction intrinsicfunction)
            {
                // A source location must have been set for this block before the call; otherwise
                // the dictionary indexer throws KeyNotFoundException.
                retvalue = intrinsicfunction.EmitIntrinsic(CurrentDebugLocations[basicblock], parent, basicblock, args);
                // Returning true makes InstrumentationCallbacks treat the call as handled and stop
                // asking later handlers.
                return true;
            }

            retvalue = null;
            return false;
        }

        [DebuggerStepThrough]
        private bool OnFunctionDeclaration(FullyQualifiedName name, Parameter returnparameter, IReadOnlyList<Parameter> parameters, out IFunction function)
        {
            function = null;
            // Type names are passed as the builder reports them, without the mapping that
            // FunctionDeclarationToAction applies.
            var intrinsicemittercallback = this.IntrinsicEmitterCallbackFactory(new AxUnitFunctionDeclaration(name.ToString(), returnparameter?.Type.Name.ToString(), GetParameters(parameters)));
            if(intrinsicemittercallback != null)
            {
                function = new IntrinsicFunction(name, intrinsicemittercallback);
            }
            return function != null;
        }

        /**
         * Returns a tuple of name and type for each parameter
         */
        private (string, string)[] GetParameters(IReadOnlyList<Parameter> parameters)
        {
            // A null parameter list yields an empty array.
            if(parameters == null)
                return new (string, string)[0];
            return parameters.Select(p => (p.Name, p.Type.Name.ToString())).ToArray();
        }
    }
}
