// Stand-in for the functions and basic block builders of the compiler's own code generators
// ("1500" and "llvm"), which cannot be had: each block keeps its instructions in order as text, for
// the listing that the module writes.
using System.Collections.Generic;
using System.Linq;
using AX.Target.Builder.Itf;
using AX.Target.Builder.Itf.DebugInfo;
using Attribute = AX.Target.Builder.Itf.Attribute;

namespace AX.Stubs
{
    internal class ListingFunction : IFunction, IFinishable
    {
        private readonly string m_Kind;
        private readonly Parameter m_ReturnParameter;
        private readonly IReadOnlyList<Parameter> m_Parameters;
        private readonly List<string> m_Values = new List<string>();
        private readonly List<ListingBlock> m_Blocks = new List<ListingBlock>();
        private readonly List<Attribute> m_Attributes = new List<Attribute>();
        private int m_NextLabel;
        private int m_NextValue;

        public ListingFunction(string kind, FullyQualifiedName name, Parameter returnParameter, IReadOnlyList<Parameter> parameters)
        {
            m_Kind = kind;
            Name = name;
            m_ReturnParameter = returnParameter;
            m_Parameters = parameters ?? new Parameter[0];
        }

        public FullyQualifiedName Name { get; }

        internal string NextValue() => "%" + m_NextValue++;

        public IEnumerable<string> Lines()
        {
            var signature = string.Join(", ", m_Parameters.Select(p => $"{p.Name} : {Text.Of(p.Type)}"));
            yield return $"{m_Kind} {Name}({signature})" + (m_ReturnParameter == null ? "" : $" : {m_ReturnParameter.Name} : {Text.Of(m_ReturnParameter.Type)}");
            foreach (var attribute in m_Attributes)
                yield return $"  attribute {attribute.Key} = {attribute.Value}";
            foreach (var value in m_Values)
                yield return "  " + value;
            foreach (var block in m_Blocks)
            {
                yield return $"  {block.Label}:";
                foreach (var instruction in block.Instructions)
                    yield return "    " + instruction;
            }
        }

        private IValue Value(string kind, string name, IType type, IInitializer initializer)
        {
            var line = $"{kind} {name} : {Text.Of(type)}" + (initializer == null ? "" : $" = {initializer}");
            if (!m_Values.Contains(line))
                m_Values.Add(line);
            return new ListingValue(name);
        }

        public IValue CreateNamedValue(string name, IType type, IInitializer initializer = null) => Value("var", name, type, initializer);
        public IValue CreateStaticNamedValue(string name, IType type, IInitializer initializer = null) => Value("static", name, type, initializer);
        public IValue CreateRetentiveNamedValue(string name, IType type, IInitializer initializer = null) => Value("retentive", name, type, initializer);
        public IValue CreateExternNamedValue(FullyQualifiedName name, IType type) => Value("extern", name.ToString(), type, null);
        public void SetValueInitializer(string name, IInitializer initializer) => m_Values.Add($"init {name} = {initializer}");
        public IValue CreateImmediate(IType type, IReadOnlyList<byte> value) => new ListingValue($"imm {Text.Of(type)} {Text.Bytes(value)}");

        public IBasicBlockBuilder CreateBasicBlockBuilder() => new ListingBlock(this, "L" + m_NextLabel++);

        public IBasicBlock CreateAssemblerBlock(string assembler)
        {
            var block = new ListingBlock(this, "L" + m_NextLabel++);
            block.AddInlineAssembler(assembler);
            return block;
        }

        public void AddBasicBlock(IBasicBlock basicBlock) => m_Blocks.Add((ListingBlock)basicBlock);

        public void Finish() { }

        public IEnumerable<Attribute> GetAttributes() => m_Attributes;

        public bool TryGetAttribute(string key, out Attribute attribute)
        {
            attribute = m_Attributes.FirstOrDefault(a => a.Key == key);
            return m_Attributes.Any(a => a.Key == key);
        }

        public void AddAttribute(in Attribute attribute) => m_Attributes.Add(attribute);
    }

    /// <summary>A block and its builder: each instruction is one line, a value is named %N.</summary>
    internal class ListingBlock : IBasicBlockBuilder, IBasicBlock
    {
        private readonly ListingFunction m_Function;
        private readonly ListingValue m_Label;

        public ListingBlock(ListingFunction function, string label)
        {
            m_Function = function;
            m_Label = new ListingValue(label);
        }

        public List<string> Instructions { get; } = new List<string>();
        public ILabel Label => m_Label;
        public IBasicBlock Build() => this;

        private void Emit(string instruction) => Instructions.Add(instruction);

        private IValue Result(string operation, IType type, params object[] operands)
        {
            var value = m_Function.NextValue();
            Emit($"{value} = {operation} {Text.Of(type)} {string.Join(", ", operands.Select(Operand))}");
            return new ListingValue(value);
        }

        private static string Operand(object operand) => operand is IType type ? Text.Of(type) : operand?.ToString() ?? "?";

        private static string Arguments(IReadOnlyCollection<Argument> arguments) => string.Join(", ", arguments.Select(a => $"{a.ParameterName} := {Text.Of(a.Value)}"));

        private IValue Call(string kind, string callee, IReadOnlyCollection<Argument> arguments)
        {
            var value = m_Function.NextValue();
            Emit($"{value} = {kind} {callee}({Arguments(arguments)})");
            return new ListingValue(value);
        }

        public void SetCurrentInstructionLocation(DebugLocation location) => Emit("at " + Text.Of(location));
        public void AddInlineAssembler(string assembler) => Emit("asm " + assembler);
        public IValue CreateNullValue(IType type) => new ListingValue($"null {Text.Of(type)}");
        public IValue CreateValue(IType type) => Result("value", type);
        public IValue CreateAdd(IType type, IValue lhs, IValue rhs) => Result("add", type, lhs, rhs);
        public IValue CreateSub(IType type, IValue lhs, IValue rhs) => Result("sub", type, lhs, rhs);
        public IValue CreateMul(IType type, IValue lhs, IValue rhs) => Result("mul", type, lhs, rhs);
        public IValue CreateDiv(IType type, IValue lhs, IValue rhs) => Result("div", type, lhs, rhs);
        public IValue CreateMod(IType type, IValue lhs, IValue rhs) => Result("mod", type, lhs, rhs);
        public IValue CreateExpt(IType resultType, IType rhsType, IValue lhs, IValue rhs) => Result("expt", resultType, rhsType, lhs, rhs);
        public IValue CreateAnd(IType type, IValue lhs, IValue rhs) => Result("and", type, lhs, rhs);
        public IValue CreateOr(IType type, IValue lhs, IValue rhs) => Result("or", type, lhs, rhs);
        public IValue CreateXOr(IType type, IValue lhs, IValue rhs) => Result("xor", type, lhs, rhs);
        public IValue CreateBitwiseNegation(IType type, IValue lhs) => Result("not", type, lhs);
        public IValue CreateRotateLeft(IType inputType, IValue inputValue, IType countType, IValue countValue) => Result("rol", inputType, inputValue, countType, countValue);
        public IValue CreateRotateRight(IType inputType, IValue inputValue, IType countType, IValue countValue) => Result("ror", inputType, inputValue, countType, countValue);
        public IValue CreateShiftLeft(IType inputType, IValue inputValue, IType countType, IValue countValue) => Result("shl", inputType, inputValue, countType, countValue);
        public IValue CreateShiftRight(IType inputType, IValue inputValue, IType countType, IValue countValue) => Result("shr", inputType, inputValue, countType, countValue);
        public IValue CreateCompareEqual(IType type, IValue lhs, IValue rhs) => Result("eq", type, lhs, rhs);
        public IValue CreateCompareNotEqual(IType type, IValue lhs, IValue rhs) => Result("ne", type, lhs, rhs);
        public IValue CreateCompareGreaterThan(IType type, IValue lhs, IValue rhs) => Result("gt", type, lhs, rhs);
        public IValue CreateCompareGreaterEqualThan(IType type, IValue lhs, IValue rhs) => Result("ge", type, lhs, rhs);
        public IValue CreateCompareLessThan(IType type, IValue lhs, IValue rhs) => Result("lt", type, lhs, rhs);
        public IValue CreateCompareLessEqualThan(IType type, IValue lhs, IValue rhs) => Result("le", type, lhs, rhs);
        public IValue CreateConvert(IType resultType, IType inputType, IValue inputValue) => Result("convert", resultType, inputType, inputValue);
        public IValue CreateDynamicConvert(IType resultType, IType inputType, IValue inputValue) => Result("dynamic_convert", resultType, inputType, inputValue);
        public IValue CreateUnsafeConvert(IType resultType, IType inputType, IValue inputValue) => Result("unsafe_convert", resultType, inputType, inputValue);
        public IValue CreateAddressOf(IType type, IValue operand) => Result("address_of", type, operand);
        public IValue CreateDereference(IType type, IValue operand) => Result("deref", type, operand);
        public IValue CreateMemberAccess(IType type, IValue instance, string member) => Result("member", type, $"{instance}.{member}");
        public IValue CreateArrayAccess(IType arrayType, IValue arrayInstance, IEnumerable<(IType type, IValue value)> indices)
            => Result("index", arrayType, $"{Text.Of(arrayInstance)}[{string.Join(", ", indices.Select(i => $"{Text.Of(i.type)} {Text.Of(i.value)}"))}]");
        public IValue CreateCall(IFunction callee, IReadOnlyCollection<Argument> arguments) => Call("call", Text.Of(callee), arguments);
        public IValue CreateVirtualCall(IFunction callee, IReadOnlyCollection<Argument> arguments) => Call("virtual call", Text.Of(callee), arguments);
        public IValue CreateIntrinsicCall(string intrinsicName, IReadOnlyCollection<Argument> arguments) => Call("intrinsic", intrinsicName, arguments);
        public void CreateAssign(IType type, IValue target, IValue source) => Emit($"assign {Text.Of(type)} {Text.Of(target)} := {Text.Of(source)}");
        public void CreateReturn() => Emit("return");
        public void CreateGoto(ILabel blockLabel) => Emit($"goto {blockLabel}");
        public void CreateIfThenElse(IValue conditionValue, ILabel thenBlockLabel, ILabel elseBlockLabel) => Emit($"if {Text.Of(conditionValue)} then {thenBlockLabel} else {elseBlockLabel}");
        public void CreateSwitch(IType typeOfSelector, IValue selector, IDictionary<IValue, ILabel> dictValue2Label, ILabel defaultBlockLabel)
            => Emit($"switch {Text.Of(typeOfSelector)} {Text.Of(selector)} {string.Join(" ", dictValue2Label.Select(c => $"{c.Key} -> {c.Value}"))} else {defaultBlockLabel}");
    }
}
