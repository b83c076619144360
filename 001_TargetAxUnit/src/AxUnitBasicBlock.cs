/*
 * Wraps a basic-block builder so instrumentation callbacks can observe and intercept code
 * generation for one block. Almost every member forwards unchanged to the inner builder. The
 * constructor reports the start of the block, SetCurrentInstructionLocation reports each source
 * location, and the two call-creation methods let the callbacks supply a result in place of the
 * emitted call. Before functions reach either the callbacks or the inner builder, any
 * AxUnitFunction wrapper around them is removed, so both see the underlying function objects.
 */
using System;
using System.Collections.Generic;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    /// <summary>
    /// Holds no per-block state beyond its three references. Everything it builds lives in the
    /// inner builder.
    /// </summary>
    class AxUnitBasicBlock : IBasicBlockBuilder
    {
        /// <summary>
        /// AxUnitFunction.CreateBasicBlockBuilder passes its own wrapper here, so this is unwrapped
        /// each time it is handed to a callback.
        /// </summary>
        private readonly IFunction Parent;
        private IBasicBlockBuilder BasicBlockImpl { get; }
        private IInstrumentationCallbacks InstrumentationCallbacks { get; }

        public void AddInlineAssembler(string assembler)
        {
            BasicBlockImpl.AddInlineAssembler(assembler);
        }

        public void SetCurrentInstructionLocation(DebugLocation debugLocation)
        {
            // The location goes to the inner builder first. The callback is told afterwards, with
            // the inner builder and the unwrapped parent function.
            BasicBlockImpl.SetCurrentInstructionLocation(debugLocation);
            InstrumentationCallbacks.OnSetSourceCodeLocation(debugLocation, BasicBlockImpl, Unwrap(Parent));
        }

        /// <summary>
        /// Build and Label come straight from the inner builder, so the finished block carries
        /// nothing added by this wrapper.
        /// </summary>
        public IBasicBlock Build()
            => BasicBlockImpl.Build();

        public ILabel Label => BasicBlockImpl.Label;

        public AxUnitBasicBlock(IBasicBlockBuilder basicBlockImplementation, IInstrumentationCallbacks instrumentationCallbacks, IFunction parent)
        {
            Parent = parent;
            BasicBlockImpl = basicBlockImplementation;
            InstrumentationCallbacks = instrumentationCallbacks;
            // Fields are assigned before OnBasicBlockBegin fires because the callback's arguments
            // are read from them. The callback gets the inner builder, not this wrapper, so
            // anything it emits through that builder bypasses the hooks in this class.
            InstrumentationCallbacks.OnBasicBlockBegin(BasicBlockImpl, Unwrap(Parent));
        }

        public IValue CreateNullValue(IType type)
        {
            return BasicBlockImpl.CreateNullValue(type);
        }

        public IValue CreateAdd(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateAdd(type, lhs, rhs);
        }

        public IValue CreateCall(IFunction callee, IReadOnlyCollection<Argument> arguments)
        {
            // If OnCreateCall returns true, its out value becomes the call's result and the inner
            // builder's CreateCall is not invoked. Otherwise the call is emitted normally, with
            // the callee unwrapped.
            if (InstrumentationCallbacks.OnCreateCall(BasicBlockImpl, Unwrap(Parent), Unwrap(callee), arguments, out var result))
                return result;
            else
                return BasicBlockImpl.CreateCall(Unwrap(callee), arguments);
        }

        /// <summary>
        /// Returns the function held by an AxUnitFunction wrapper, or the argument itself for any
        /// other function. A null argument comes back as null because the as-cast yields null.
        /// </summary>
        private IFunction Unwrap(IFunction function)
        {
            var asAxUnitFunction = function as AxUnitFunction;
            if (asAxUnitFunction != null)
                return asAxUnitFunction.Function;
            else
                return function;
        }

        /// <summary>
        /// Uses the same interception as CreateCall, but through OnCreateVirtualCall.
        /// </summary>
        public IValue CreateVirtualCall(IFunction callee, IReadOnlyCollection<Argument> arguments)
        {
            if (InstrumentationCallbacks.OnCreateVirtualCall(BasicBlockImpl, Unwrap(Parent), Unwrap(callee), arguments, out var result))
                return result;
            else
                return BasicBlockImpl.CreateVirtualCall(Unwrap(callee), arguments);
        }

        public IValue CreateIntrinsicCall(string intrinsicName, IReadOnlyCollection<Argument> arguments)
        {
            // Intrinsic calls are not offered to the callbacks; of the call-creating members here,
            // only CreateCall and CreateVirtualCall are.
            return BasicBlockImpl.CreateIntrinsicCall(intrinsicName, arguments);
        }

        public void CreateAssign(IType type, IValue target, IValue source)
        {
            BasicBlockImpl.CreateAssign(type, target, source);
        }

        public IValue CreateOr(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateOr(type, lhs, rhs);
        }

        public IValue CreateAnd(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateAnd(type, lhs, rhs);
        }

        public IValue CreateXOr(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateXOr(type, lhs, rhs);
        }

        public IValue CreateDynamicConvert(IType resultType, IType inputType, IValue inputValue)
        {
            return BasicBlockImpl.CreateDynamicConvert(resultType, inputType, inputValue);
        }

        public IValue CreateRotateLeft(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            return BasicBlockImpl.CreateRotateLeft(inputType, inputValue, countType, countValue);
        }

        public IValue CreateRotateRight(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            return BasicBlockImpl.CreateRotateRight(inputType, inputValue, countType, countValue);
        }

        public IValue CreateShiftLeft(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            return BasicBlockImpl.CreateShiftLeft(inputType, inputValue, countType, countValue);
        }

        public IValue CreateShiftRight(IType inputType, IValue inputValue, IType countType, IValue countValue)
        {
            return BasicBlockImpl.CreateShiftRight(inputType, inputValue, countType, countValue);
        }

        public IValue CreateBitwiseNegation(IType type, IValue lhs)
        {
            return BasicBlockImpl.CreateBitwiseNegation(type, lhs);
        }

        public IValue CreateAddressOf(IType type, IValue operand)
        {
            return BasicBlockImpl.CreateAddressOf(type, operand);
        }

        public IValue CreateDereference(IType type, IValue operand)
        {
            return BasicBlockImpl.CreateDereference(type, operand);
        }

        public IValue CreateCompareEqual(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateCompareEqual(type, lhs, rhs);
        }

        public IValue CreateCompareNotEqual(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateCompareNotEqual(type, lhs, rhs);
        }

        public IValue CreateCompareGreaterThan(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateCompareGreaterThan(type, lhs, rhs);
        }

        public IValue CreateCompareGreaterEqualThan(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateCompareGreaterEqualThan(type, lhs, rhs);
        }

        public IValue CreateCompareLessThan(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateCompareLessThan(type, lhs, rhs);
        }

        public IValue CreateCompareLessEqualThan(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateCompareLessEqualThan(type, lhs, rhs);
        }

        public IValue CreateValue(IType type)
        {
            return BasicBlockImpl.CreateValue(type);
        }

        public IValue CreateSub(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateSub(type, lhs, rhs);
        }

        public IValue CreateMul(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateMul(type, lhs, rhs);
        }

        public IValue CreateDiv(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateDiv(type, lhs, rhs);
        }

        public IValue CreateMod(IType type, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateMod(type, lhs, rhs);
        }

        public IValue CreateExpt(IType resultType, IType rhsType, IValue lhs, IValue rhs)
        {
            return BasicBlockImpl.CreateExpt(resultType, rhsType, lhs, rhs);
        }

        public IValue CreateMemberAccess(IType type, IValue instance, string member)
        {
            return BasicBlockImpl.CreateMemberAccess(type, instance, member);
        }

        public void CreateReturn()
        {
            BasicBlockImpl.CreateReturn();
        }

        public void CreateGoto(ILabel blockLabel)
        {
            BasicBlockImpl.CreateGoto(blockLabel);
        }

        public void CreateIfThenElse(IValue conditionValue, ILabel thenBlockLabel, ILabel elseBlockLabel)
        {
            BasicBlockImpl.CreateIfThenElse(conditionValue, thenBlockLabel, elseBlockLabel);
        }

        public void CreateSwitch(IType typeOfSelector, IValue selector, IDictionary<IValue, ILabel> dictValue2Label, ILabel defaultBlockLabel)
        {
            BasicBlockImpl.CreateSwitch(typeOfSelector, selector, dictValue2Label, defaultBlockLabel);
        }

        public IValue CreateConvert(IType resultType, IType inputType, IValue inputValue)
        {
            return BasicBlockImpl.CreateConvert(resultType, inputType, inputValue);
        }

        public IValue CreateArrayAccess(IType arrayType, IValue arrayInstance, IEnumerable<(IType type, IValue value)> indices)
        {
            return BasicBlockImpl.CreateArrayAccess(arrayType, arrayInstance, indices);
        }

        public IValue CreateUnsafeConvert(IType resultType, IType inputType, IValue inputValue)
        {
            return BasicBlockImpl.CreateUnsafeConvert(resultType, inputType, inputValue);
        }
    }
}
