using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;

/**
 * This is the actual implementation of the target emitter for target builder.
 * In order to create a new target emitter for another language you should 
 * copy this file as a template.
 * 
 * You need to implement an event for each case listed below.
 */
namespace Target.AxUnit
{
    internal interface IInstrumentationEvents
    {
        /**
         * Checks whether the declared function should be mocked or not
         * This way "shouldMock"'s value is returned
         */
        event OnFunctionDeclaration OnFunctionDeclarationEvent;
        /**
         * Called when the declaration started
         */
        event Action OnBeforeImplementationStartEvent;
        /**
         * Called before finish
         */
        event Action OnFinishEvent;
        /**
         * Called when the implementation started
         */
        event Action OnImplementationStartEvent;
        /**
         * Called when the location of the declaration is being set
         */
        event OnSetDeclarationLocation OnSetDeclarationLocationEvent;
        /**
         * Called when the location of the current basic block is being set
         */
        event OnSetSourceCodeLocation OnSetSourceCodeLocationEvent;
        /**
         * Called whe the function is declared
         */
        event OnFunctionDeclared OnFunctionDeclaredEvent;
        /**
         * Called at the beginning of the basic block
         */
        event OnBasicBlockBegin OnBasicBlockBeginEvent;
        /**
         * Called when a call is being created
         */
        event OnCreateCall OnCreateCallEvent;
        /**
         * Called when a virtual call is being created
         */
        event OnCreateVirtualCall OnCreateVirtualCallEvent;
        /**
         * Called when a type is declared
         */
        event OnTypeDeclared OnTypeDeclaredEvent;
        /**
         * Called when a member variable is declared in a struct or class
         */
        event OnMemberDeclared OnMemberDeclaredEvent;
    }
    /**
     * Replaces the delegate with the member function of this interface (event)
     */
    internal class InstrumentationCallbacks : IInstrumentationCallbacks, IInstrumentationEvents
    {
        /// <summary>
        /// The implementation-start handlers are wrapped once here, so repeated
        /// OnImplementationStart calls from the builder run them a single time per instance.
        /// </summary>
        public InstrumentationCallbacks()
        {
            this.OnImplementationStartOnceAction = FireOnce.Action(() => 
            {
                // Before-start handlers always run ahead of the start handlers, so they can
                // prepare state the start handlers rely on.
                this.OnBeforeImplementationStartEvent?.Invoke();

                // Copying the event to a local before the null check keeps a handler removed
                // meanwhile from causing a null call.
                var callbacks = this.OnImplementationStartEvent;
                if(callbacks != null)
                    callbacks();
            });
        }

        public void OnBasicBlockBegin(IBasicBlockBuilder basicBlock, IFunction parent)
        {
            var callbacks = this.OnBasicBlockBeginEvent;
            if(callbacks == null)
                return;

            // Each handler is invoked separately, so every registered handler sees the block and
            // none is skipped.
            foreach(var e in callbacks.GetInvocationList())
                ((OnBasicBlockBegin)e)(basicBlock, parent);
        }

        public bool OnCreateCall(IBasicBlockBuilder basicBlock, IFunction parent, IFunction callee, IReadOnlyCollection<Argument> args, out IValue retValue)
        {
            // retValue must be assigned before any return; it stays null when no handler takes the
            // call.
            retValue = null;
            
            var callbacks = this.OnCreateCallEvent;
            if(callbacks != null)
            {
                // The first handler that returns true wins; later handlers are not asked, and its
                // retValue is what the builder gets.
                foreach(var e in callbacks.GetInvocationList())
                    if(((OnCreateCall)e)(basicBlock, parent, callee, args, out retValue))
                        return true;
            }

            return false;
        }

        public bool OnCreateVirtualCall(IBasicBlockBuilder basicBlock, IFunction parent, IFunction callee, IReadOnlyCollection<Argument> args, out IValue retValue)
        {
            retValue = null;

            var callbacks = this.OnCreateVirtualCallEvent;
            if(callbacks != null)
            {
                foreach(var e in callbacks.GetInvocationList())
                    if(((OnCreateVirtualCall)e)(basicBlock, parent, callee, args, out retValue))
                        return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the function from the first handler that claims the declaration, or null so the
        /// builder declares it normally.
        /// </summary>
        public IFunction OnFunctionDeclaration(
            FullyQualifiedName name,
            Parameter returnParameter = null,
            IReadOnlyList<Parameter> parameters = null
        ) {
            var callbacks = this.OnFunctionDeclarationEvent;
            
            if (callbacks != null)
            {
                // Registration order decides which handler supplies the function when more than
                // one would claim the same name.
                foreach(var e in callbacks.GetInvocationList())
                    if(((OnFunctionDeclaration)e)(name, returnParameter, parameters, out var f))
                        return f;
            }

            return null;
        }

        public void OnSetSourceCodeLocation(DebugLocation debugLocation, IBasicBlockBuilder basicBlock, IFunction parent)
        {
            var callbacks = this.OnSetSourceCodeLocationEvent;
            // A multicast call runs every handler; there is no return value to stop on.
            if(callbacks != null)
                callbacks(debugLocation, basicBlock, parent);
        }

        public void OnSetDeclarationLocation(DebugLocation debugLocation, IFunction function)
        {
            var callbacks = this.OnSetDeclarationLocationEvent;
            if(callbacks != null)
                callbacks(debugLocation, function);
        }

        public void OnImplementationStart()
        {
            // Goes through the once-only wrapper built in the constructor.
            this.OnImplementationStartOnceAction();
        }

        public void OnFinish()
        {
            var callbacks = this.OnFinishEvent;
            if(callbacks != null)
                callbacks();
        }

        public void OnFunctionDeclared(IFunction function, Parameter returnParameter, IReadOnlyList<Parameter> parameters)
        {
            var callbacks = this.OnFunctionDeclaredEvent;
            if(callbacks != null)
                callbacks(function, returnParameter, parameters);
        }

        public void OnTypeDeclared(IType type)
        {
            var callbacks = OnTypeDeclaredEvent;
            if(callbacks != null)
                callbacks(type);
        }

        public void OnMemberDeclared(IType type, string memberName, IType memberType)
        {
            var callbacks = OnMemberDeclaredEvent;
            if(callbacks != null)
                callbacks(type, memberName, memberType);
        }

        public event OnMemberDeclared OnMemberDeclaredEvent;
        public event Action OnFinishEvent;
        public event Action OnBeforeImplementationStartEvent;
        public event Action OnImplementationStartEvent;
        public event OnSetDeclarationLocation OnSetDeclarationLocationEvent;
        public event OnSetSourceCodeLocation OnSetSourceCodeLocationEvent;
        public event OnFunctionDeclaration OnFunctionDeclarationEvent;
        public event OnFunctionDeclared OnFunctionDeclaredEvent;
        public event OnBasicBlockBegin OnBasicBlockBeginEvent;
        public event OnCreateCall OnCreateCallEvent;
        public event OnCreateVirtualCall OnCreateVirtualCallEvent;
        public event OnTypeDeclared OnTypeDeclaredEvent;

        /// <summary>
        /// Set once in the constructor and holds the fired flag for this instance.
        /// </summary>
        private readonly Action OnImplementationStartOnceAction;
    }
}
