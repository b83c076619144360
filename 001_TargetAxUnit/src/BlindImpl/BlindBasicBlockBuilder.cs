/*
 * Implements the basic-block builder interface without emitting anything. Every method that
 * returns a value ignores its arguments and returns a new, empty BlindValue. Every void
 * instruction method (assign, goto, branch, switch, return, inline assembler, debug location) has
 * an empty body. Build returns a new BlindBasicBlock. No state is kept between calls, so the
 * methods can be called in any order and any number of times.
 */
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using System.Collections.Generic;

namespace Target.AxUnit.BlindImpl
{
    public class BlindBasicBlockBuilder : IBasicBlockBuilder
    {
        /// <summary>
        /// Each call returns a distinct block, and that block holds no instructions because none
        /// were recorded.
        /// </summary>
        public IBasicBlock Build() => new BlindBasicBlock();

        /// <summary>
        /// Each read creates a new BlindLabel, which has no Equals override, so two reads of Label
        /// are never reference-equal.
        /// </summary>
        public ILabel Label => new BlindLabel();

        /// <summary>
        /// Like the other value factories below, this returns a new BlindValue and never touches
        /// type or operand, so null or mismatched inputs raise no error here.
        /// </summary>
        public IValue CreateNullValue(IType type) => new BlindValue();

        public IValue CreateAdd(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateVirtualCall(IFunction callee, IReadOnlyCollection<Argument> arguments) => new BlindValue();

        public IValue CreateIntrinsicCall(string intrinsicName, IReadOnlyCollection<Argument> arguments) => new BlindValue();

        /// <summary>
        /// Nothing is stored, so the target is left unchanged.
        /// </summary>
        public void CreateAssign(IType type, IValue target, IValue source) { }

        public IValue CreateAnd(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateBitwiseNegation(IType type, IValue lhs) => new BlindValue();

        public IValue CreateAddressOf(IType type, IValue operand) => new BlindValue();

        public IValue CreateOr(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateXOr(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateDynamicConvert(IType resultType, IType inputType, IValue inputValue) => new BlindValue();

        public IValue CreateRotateLeft(IType inputType, IValue inputValue, IType countType, IValue countValue) => new BlindValue();

        public IValue CreateRotateRight(IType inputType, IValue inputValue, IType countType, IValue countValue) => new BlindValue();

        public IValue CreateShiftLeft(IType inputType, IValue inputValue, IType countType, IValue countValue) => new BlindValue();

        public IValue CreateShiftRight(IType inputType, IValue inputValue, IType countType, IValue countValue) => new BlindValue();

        public IValue CreateCall(IFunction callee, IReadOnlyCollection<Argument> arguments) => new BlindValue();

        public IValue CreateDereference(IType type, IValue operand) => new BlindValue();

        public IValue CreateCompareEqual(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateCompareGreaterEqualThan(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateCompareGreaterThan(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateCompareLessEqualThan(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateCompareLessThan(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateCompareNotEqual(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateDiv(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateExpt(IType resultType, IType rhsType, IValue lhs, IValue rhs) => new BlindValue();

        /// <summary>
        /// Control-flow methods record no edges; the labels passed in are neither stored nor
        /// checked.
        /// </summary>
        public void CreateGoto(ILabel block) { }

        public void CreateIfThenElse(IValue conditionValue, ILabel thenBlock, ILabel elseBlock) { }

        /// <summary>
        /// The selector map is never enumerated, so an empty map and a null map are treated the
        /// same way.
        /// </summary>
        public void CreateSwitch(IType typeOfSelector, IValue selector, IDictionary<IValue, ILabel> dictValue2Label, ILabel defaultBlockLabel) { }

        public void AddInlineAssembler(string assembler) { }

        public IValue CreateValue(IType type) => new BlindValue();

        public IValue CreateMemberAccess(IType type, IValue instance, string member) => new BlindValue();

        public IValue CreateMod(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateMul(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public void CreateReturn() { }

        public IValue CreateSub(IType type, IValue lhs, IValue rhs) => new BlindValue();

        public IValue CreateConvert(IType resultType, IType inputType, IValue inputValue) => new BlindValue();

        /// <summary>
        /// The indices sequence is never enumerated, so a lazy sequence passed here never runs.
        /// </summary>
        public IValue CreateArrayAccess(IType arrayType, IValue arrayInstance, IEnumerable<(IType type, IValue value)> indices) => new BlindValue();

        public void SetCurrentInstructionLocation(DebugLocation location) { } // ignore

        public IValue CreateUnsafeConvert(IType resultType, IType inputType, IValue inputValue) => new BlindValue();
            
    }
}
