/*
 * Builds the two things the compiler would hand the AxUnit target for the program in the summary
 * below: the analysis result, and the builder calls that compile that program. Analysis gives the
 * test declarations and the one mock record. Compile declares everything before it builds any
 * body: first the library functions through Library, then the program's functions, class, methods
 * and their debug info. Bodies come last because their statements call Add, Equal and Mock, which
 * must already exist. Source positions are the listing's 1-based lines, except the mock call
 * location, which is 0-based.
 */
using System;
using AX.ST.Semantic.Model.Declarations;
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using AxUnit.Analyzer.Mocking;
using static Example.Compiler;

namespace Example
{
    /// <summary>
    /// The sample program, as the compiler would hand it to the builder, with its analysis result:
    /// <code>
    ///  1 FUNCTION Add : INT              VAR_INPUT a, b : INT; END_VAR
    ///  2     Add := a + b;
    ///  3 END_FUNCTION
    ///  4 FUNCTION AddMock : INT          VAR_INPUT a, b : INT; END_VAR
    ///  5     AddMock := 42;
    ///  6 END_FUNCTION
    ///  7 CLASS MyTests
    ///  8     {Test}
    ///  9     METHOD TestAdd
    /// 10         AxUnit.Mocking.Mock('Add', 'AddMock');
    /// 11         AxUnit.Assert.Equal(expected := 42, actual := Add(a := 1, b := 2));
    /// 12     END_METHOD
    /// 13     {Test(x := 5)}
    /// 14     METHOD TestWithParameter  VAR_INPUT x : INT; END_VAR
    /// 15         AxUnit.Assert.Equal(expected := 5, actual := x);
    /// 16     END_METHOD
    /// 17 END_CLASS
    /// 18 PROGRAM Main
    /// 19     Add(a := 1, b := 2);
    /// 20 END_PROGRAM
    /// </code>
    /// and the declarations of the AxUnit library that it uses, from axunit.st.
    /// </summary>
    public static class Sample
    {
        public const string File = "sample.st";

        /// <summary>
        /// GetBytes uses the host's byte order, so on a little-endian machine 5 gives the two bytes
        /// 05 00. The same encoding serves the analysis literal and every immediate, so the two
        /// stay consistent.
        /// </summary>
        public static byte[] Int(short value) => BitConverter.GetBytes(value);

        /// <summary>
        /// The result holds one value per kind. Each Set adds a value, and a lookup returns the
        /// first stored value of the asked type, so each kind should be set only once.
        /// </summary>
        public static AxUnitAnalyzerResult Analysis()
        {
            // Type names are lowercase here, which still matches INT because these declarations
            // compare names and types ignoring case.
            var add = new AxUnitFunctionDeclaration("Add", "int", ("a", "int"), ("b", "int"));
            var addMock = new AxUnitFunctionDeclaration("AddMock", "int", ("a", "int"), ("b", "int"));
            return new AxUnitAnalyzerResult()
                .Set<System.Collections.Generic.IEnumerable<AxUnitTestDeclaration>>(new[]
                {
                    new AxUnitTestDeclaration("MyTests.TestAdd", File, 9, new AxUnitPragma("{Test}")),
                    new AxUnitTestDeclaration("MyTests.TestWithParameter", File, 14,
                        new AxUnitPragma("{Test(x := 5)}", new AxUnitParameterDeclaration("x", PredefinedTypeDeclarations.Int, Int(5), false))),
                })
                .Set<System.Collections.Generic.IEnumerable<MockInformation>>(new[]
                {
                    new MockInformation(add, addMock, MockingTarget.Function, new MockCallLocation(File, 10 - 1)),
                });
        }

        /// <summary>The AxUnit library's declarations that the instrumentation looks for.</summary>
        public class Library
        {
            /// <summary>
            /// Declares the library functions before any body can call them.
            /// </summary>
            public Library(IModule module)
            {
                var ts = module.TypeSystem;
                var bytes = ts.CreateUnboundArrayType("ARRAY [*] OF BYTE", 1, ts.Byte8);
                // Adds three functions under the one name WriteToArray, one per value type: a
                // byte, a UINT and the unbound byte array.
                foreach (var value in new[] { ts.Byte8, ts.UInt16, bytes })
                    Declare(module, "AxUnit.WriteToArray", ts.UInt16, ("offset", ts.UInt16), ("value", value), ("buffer", bytes));
                // AddDimension(0, 1) gives two elements, the two bytes of an INT value.
                Declare(module, "AxUnit.ToByteArray", ts.CreateArrayTypeBuilder("ARRAY [0..1] OF BYTE", ts.Byte8).AddDimension(0, 1).Build(), ("value", ts.Int16));
                // A null return type gives Equal no return value; the same holds for Mock.
                Equal = Declare(module, "AxUnit.Assert.Equal", null, ("expected", ts.Int16), ("actual", ts.Int16));
                String = ts.CreateStringType("STRING", ts.Char, 254);
                // Only the pointer type is added to the type system explicitly; the interface type
                // is used only as its pointee.
                ts.AddType(ts.CreatePointerType("ref_to AxUnit.Mocking.IPayload", ts.CreateInterfaceTypeBuilder("AxUnit.Mocking.IPayload").Build().Type));
                Mock = Declare(module, "AxUnit.Mocking.Mock", null, ("mockeeFn", String), ("mockFn", String));
            }

            public IType String { get; }
            public IFunction Equal { get; }
            public IFunction Mock { get; }

            /// <summary>
            /// Builds a STRING immediate from the text's ASCII bytes, with no terminator or length
            /// added, so "Add" gives three bytes.
            /// </summary>
            public IValue Text(IFunction caller, string text) => caller.CreateImmediate(String, System.Text.Encoding.ASCII.GetBytes(text));
        }

        public static void Compile(IModule module)
        {
            var ts = module.TypeSystem;
            var library = new Library(module);
            var scope = module.GetDebugInfoBuilder().GetRootScope();

            var add = Declare(module, File, 1, "Add", ts.Int16, ("a", ts.Int16), ("b", ts.Int16));
            var addMock = Declare(module, File, 4, "AddMock", ts.Int16, ("a", ts.Int16), ("b", ts.Int16));
            var fixtureBuilder = ts.CreateStructuredTypeBuilder("MyTests");
            // Calling GetClassDescriptorBuilder makes the type a class; the descriptor's own Build
            // result is not kept.
            fixtureBuilder.GetClassDescriptorBuilder().Build();
            var fixture = fixtureBuilder.Build();
            // Both methods' debug info hangs off this class scope, which is built only after the
            // two AddMethodDI calls.
            var fixtureDI = scope.AddClassDI(fixture, At(File, 7));
            // Each test method takes the fixture as its "this" parameter.
            var testAdd = Declare(module, "MyTests.TestAdd", null, ("this", fixture));
            fixtureDI.AddMethodDI(testAdd, At(File, 9));
            var testWithParameter = Declare(module, "MyTests.TestWithParameter", null, ("this", fixture), ("x", ts.Int16));
            fixtureDI.AddMethodDI(testWithParameter, At(File, 14));
            fixtureDI.Build();
            // Main is a cyclic entry function with no parameters or return value.
            var main = module.AddEntryFunction("Main", Scheduling.NewCyclic());
            scope.AddFunctionDI(main, At(File, 18));

            // An immediate is made by the function that uses it, hence the caller argument.
            IValue Imm(IFunction function, short value) => function.CreateImmediate(ts.Int16, Int(value));
            // Compiles Add(a := 1, b := 2) and returns the call's value, so a caller can use it as
            // an argument or drop it.
            IValue CallAdd(IFunction caller, IBasicBlockBuilder b) => b.CreateCall(add, new[] { new Argument("a", Imm(caller, 1)), new Argument("b", Imm(caller, 2)) });

            // The return value is named "Add" because Declare names it after the function's last
            // name part.
            Body(add, File, (2, b => b.CreateAssign(ts.Int16, add.CreateNamedValue("Add", ts.Int16), b.CreateAdd(ts.Int16, add.CreateNamedValue("a", ts.Int16), add.CreateNamedValue("b", ts.Int16)))));
            Body(addMock, File, (5, b => b.CreateAssign(ts.Int16, addMock.CreateNamedValue("AddMock", ts.Int16), Imm(addMock, 42))));
            // The assertion expects 42, AddMock's result, while Add itself would give 1 + 2 = 3.
            // It can hold only if the Mock call redirects Add before Equal runs, which is why the
            // Mock statement comes first.
            Body(testAdd, File,
                (10, b => b.CreateCall(library.Mock, new[] { new Argument("mockeeFn", library.Text(testAdd, "Add")), new Argument("mockFn", library.Text(testAdd, "AddMock")) })),
                (11, b => b.CreateCall(library.Equal, new[] { new Argument("expected", Imm(testAdd, 42)), new Argument("actual", CallAdd(testAdd, b)) })));
            // Reads the parameter x, which the test case in Analysis sets to 5.
            Body(testWithParameter, File,
                (15, b => b.CreateCall(library.Equal, new[] { new Argument("expected", Imm(testWithParameter, 5)), new Argument("actual", testWithParameter.CreateNamedValue("x", ts.Int16)) })));
            // Main's call value is dropped, as the statement Add(a := 1, b := 2); does.
            Body(main, File, (19, b => CallAdd(main, b)));
        }
    }
}
