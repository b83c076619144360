/*
 * Factory delegate that takes a function declaration and returns a callback emitting a value from
 * a debug location, function, block and arguments.
 */
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using System;
using System.Collections.Generic;

namespace Target.AxUnit
{
    internal delegate Func<AX.Target.Builder.Itf.DebugInfo.DebugLocation, IFunction, IBasicBlockBuilder, IReadOnlyCollection<Argument>, IValue>
        IntrinsicEmitterCallbackFactory(IAxUnitFunctionDeclaration functionDeclaration);
}
