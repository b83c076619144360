/*
 * Declares the hooks a builder calls while it constructs a module. They cover function, type and
 * member declarations, the start of implementation, each basic block, source and declaration
 * locations, and direct and virtual calls, with OnFinish closing the sequence. The two call hooks
 * return a bool and hand back a possibly null result through an out parameter.
 */
using AX.Target.Builder.Itf.DebugInfo;
using System;
using System.Collections.Generic;
using AX.Target.Builder.Itf;

namespace Target.AxUnit
{
    internal interface IInstrumentationCallbacks
    {
        void OnBasicBlockBegin(IBasicBlockBuilder basicBlock, IFunction parent);
        /// <summary>
        /// retValue is nullable, so implementers may leave it null; the caller decides from the
        /// returned bool how to proceed.
        /// </summary>
        bool OnCreateCall(IBasicBlockBuilder basicBlock, IFunction parent, IFunction callee, IReadOnlyCollection<Argument> args, out IValue? retValue);
        bool OnCreateVirtualCall(IBasicBlockBuilder basicBlockImpl, IFunction function1, IFunction function2, IReadOnlyCollection<Argument> arguments, out IValue? retValue);
        /// <summary>
        /// returnParameter and parameters default to null, so declarations with no return value or
        /// no parameters can omit them.
        /// </summary>
        IFunction OnFunctionDeclaration(FullyQualifiedName name, Parameter? returnParameter = null, IReadOnlyList<Parameter>? parameters = null);
        void OnSetSourceCodeLocation(DebugLocation debugLocation, IBasicBlockBuilder basicBlock, IFunction parent);
        void OnSetDeclarationLocation(DebugLocation debugLocation, IFunction function);
        void OnImplementationStart();
        void OnFinish();
        void OnFunctionDeclared(IFunction function, Parameter? returnParameter, IReadOnlyList<Parameter>? parameters);
        void OnTypeDeclared(IType type);
        void OnMemberDeclared(IType type, string memberName, IType memberType);
    }
}
