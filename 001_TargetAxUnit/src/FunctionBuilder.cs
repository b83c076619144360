/*
 * Wraps an IFunction and one current basic block builder, emitting instructions into that block
 * and building it into the function when control leaves it. A null current block means the last
 * block ended with a return or goto, and CreateIfThenElse, CreateLabel and Finish check this
 * before adding a jump or building. Labels are plain basic block builders passed around as object,
 * so a label from GenerateLabelName must exist before it is used with CreateGoto or CreateLabel.
 * Finish builds any open block and completes the function.
 */
using AX.Target.Builder.Itf;
using System;
using System.Linq.Expressions;

namespace Target.AxUnit
{
    internal class FunctionBuilder
    {
        private readonly IFunction m_Func;
        private IBasicBlockBuilder m_CurrentBB;
        
        public FunctionBuilder(IFunction func)
        {
            m_Func = func;
            m_CurrentBB = m_Func.CreateBasicBlockBuilder();
        }

        public IValue CreateImmediate(IType type, byte[] bytes) 
            => m_Func.CreateImmediate(type, bytes);

        /// <summary>
        /// The expression is compiled on every call and invoked on the current block, which is null
        /// after a return or goto.
        /// </summary>
        public IValue Create(Expression<Func<IBasicBlockBuilder, IValue>> expression)
            => expression.Compile().Invoke(m_CurrentBB);

        public void Create(Expression<Action<IBasicBlockBuilder>> expression) 
            => expression.Compile().Invoke(m_CurrentBB);

        public void CreateIfThenElse(IValue value, Action<FunctionBuilder> then, Action<FunctionBuilder> @else)
        {
            var thenBB = m_Func.CreateBasicBlockBuilder();
            var elseBB = m_Func.CreateBasicBlockBuilder();
            var endBB = m_Func.CreateBasicBlockBuilder();

            // The branch is emitted before the current block is built. The then and else bodies
            // each jump to endBB unless they already returned or jumped, and code emitted after
            // this call continues in endBB.
            m_CurrentBB.CreateIfThenElse(value, thenBB.Label, elseBB.Label);

            FinishBB();
            SetCurrentBB(thenBB);
            then(this);

            if (!IsFinished()) CreateGoto(endBB);

            SetCurrentBB(elseBB);
            @else(this);
            
            if (!IsFinished()) CreateGoto(endBB);

            SetCurrentBB(endBB);
        }

        private bool IsFinished()
        {
            return m_CurrentBB == null;
        }

        private void SetCurrentBB(IBasicBlockBuilder nextBB)
        {
            m_CurrentBB = nextBB;
        }

        private void FinishBB()
        {
            // Clearing the current block means nothing more can be emitted until another block is
            // set.
            m_Func.AddBasicBlock(m_CurrentBB.Build());
            m_CurrentBB = null;
        }

        public void CreateReturn()
        {
            m_CurrentBB.CreateReturn();
            FinishBB();
        }

        /** Prepares infrastructure for a label */
        public object GenerateLabelName() 
            => m_Func.CreateBasicBlockBuilder();

        internal IValue CreateArrayAccess(IType arrayType, IValue deref, (IType, IValue)[] ps)
            => m_CurrentBB.CreateArrayAccess(arrayType, deref, ps);

        /** Finalizes the last basic block with a goto statement to the label, and continues in the basic block of the label. */
        public void CreateLabel(object labelName)
        {
            if (!IsFinished())
                CreateGoto(labelName);
            m_CurrentBB = (IBasicBlockBuilder)labelName;
        }

        public void CreateGoto(object finishedLabel)
        {
            m_CurrentBB.CreateGoto(((IBasicBlockBuilder)finishedLabel).Label);
            FinishBB();
        }

        public IValue CreateConvert(IType targetType, IType typeToConvert, IValue value) => m_CurrentBB.CreateConvert(targetType, typeToConvert, value);

        internal void CreateAssign(IType targetType, IValue target, IValue value) => m_CurrentBB.CreateAssign(targetType, target, value);

        public IValue CreateDereference(IType type, IValue operand) => m_CurrentBB.CreateDereference(type, operand);

        public void Finish()
        {
            if (!IsFinished()) FinishBB();
            m_Func.Finish();
        }
    }
}
