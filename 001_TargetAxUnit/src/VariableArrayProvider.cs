/*
 * Builds a global array of BufferElementType whose length is known only after all writes have been
 * emitted. The constructor declares an unbounded one-dimensional array type, a pointer type to it
 * and a global pointer variable. Each WriteToIndex emits code that stores a value through that
 * pointer at the next index. Finish creates the concrete array sized to ElementCount, registers
 * its debug info and initializes the pointer to it, so Finish must follow the last WriteToIndex.
 */
using System;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;

namespace Target.AxUnit
{
    internal class VariableArrayProvider
    {
        public int ElementCount { get; private set; }
        public string BufferName { get; private set; }
        private string ArrayStarInstName;
        private IType arrayType, RefToArrayStarT;
        protected IModule Module;
        private IValue ArrayStarInst;
        private IType BufferElementType;
        private IDebugScope DebugScope;

        public VariableArrayProvider(IModule module, IType bufferElementType, string bufferName)
        {
            Module = module;
            ElementCount = 0;
            // For bufferName "buf", the pointer global is "buf_RefInst" and the concrete array is
            // "buf_RefInst_concreteInstance".
            ArrayStarInstName = bufferName + "_RefInst";
            BufferElementType = bufferElementType;
            BufferName = ArrayStarInstName + "_concreteInstance";

            // The root debug scope is used only in Finish, to describe the concrete array.
            DebugScope = module.GetDebugInfoBuilder().GetRootScope();

            // arrayType = !var<bufferType> temporaryArray[?]
            arrayType = module.TypeSystem.CreateUnboundArrayType(bufferName + "_T", 1, bufferElementType);
            // !ref.var<bufferType>[1]
            RefToArrayStarT = module.TypeSystem.CreatePointerType(bufferName + "_RefT", arrayType);
            // !ref.var<bufferType> axunit_bufferName_RefInst
            ArrayStarInst = module.CreateGlobalVariable(ArrayStarInstName, RefToArrayStarT);
        }

        public void Finish()
        {
            // !var<bufferArrayType> axunit_bufferName
            var bufferArrayType = Module.TypeSystem.CreateArrayTypeBuilder(
                    ArrayStarInstName + "_type", BufferElementType)
                .AddDimension(0, ElementCount - 1)
                .Build();
            var arrayVariable = Module.CreateGlobalVariable(BufferName, bufferArrayType);
            DebugScope.AddArrayDI(bufferArrayType, DebugLocation.None);
            DebugScope.AddGlobalVariableDI(BufferName, bufferArrayType, DebugLocation.None);
            // ref.var<bufferType> points to this array
            var globalVarInit = Module.TypeSystem.CreateReferenceInitializer(RefToArrayStarT, arrayVariable);
            // Points the global pointer at the concrete array, so the code emitted earlier through
            // the pointer reaches it.
            Module.SetVariableInitializer(ArrayStarInstName, globalVarInit);
        }

        internal int WriteToIndex(IBasicBlockBuilder bbBuilder, IValue value, IFunction parent)
        {
            // Writes go through the pointer and the unbounded type because the concrete array does
            // not exist yet while writes are emitted.
            var derefValue = bbBuilder.CreateDereference(arrayType, ArrayStarInst);
            // The index becomes four Int32 bytes in the host byte order used by BitConverter.
            var immValue = parent.CreateImmediate(Module.TypeSystem.Int32, BitConverter.GetBytes(ElementCount));
            var arrayIndex = bbBuilder.CreateArrayAccess(arrayType, derefValue, new[] { (Module.TypeSystem.Int32, immValue) });
            bbBuilder.CreateAssign(BufferElementType, arrayIndex, value);
            // Returns the index before incrementing, so the first call writes slot 0 and returns
            // 0.
            var writtenIndex = ElementCount;
            ElementCount++;
            return writtenIndex;
        }
    }
}
