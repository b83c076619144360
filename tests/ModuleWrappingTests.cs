/*
 * Runs the compiler on a module that declares an interface, a class implementing it with one
 * virtual method, an extern function, a prototype, a global and a retentive variable, their debug
 * info, and two entry functions, then checks the text listing it yields. The entry functions and
 * every line naming them must be absent, while each other declaration must appear as an exact
 * listing line. The method body is then checked for its attribute and its calls, in order.
 */
using AX.Target.Builder.Itf;
using AxUnit.Analyzer;
using Xunit;
using static Example.Compiler;

namespace Tests
{
    public class ModuleWrappingTests
    {
        private const string File = "shapes.st";

        [Fact]
        public void EntryProgramsStayOut_AndEverythingElseReachesTheCodeGeneratorUnwrapped()
        {
            var compilation = Compilation.Run(new AxUnitAnalyzerResult(), module =>
            {
                var ts = module.TypeSystem;
                new Example.Sample.Library(module);
                var scope = module.GetDebugInfoBuilder().GetRootScope();
                // The builder yields the interface type and a resolver for its slots; with one
                // function, slot 0 is the only slot, and it is resolved to Circle.Area further
                // down.
                var (shape, shapeResolver) = ts.CreateInterfaceTypeBuilder("IShape").SetFunctionCount(1).Build();
                var circleBuilder = ts.CreateStructuredTypeBuilder("Circle").AddMember("radius", ts.Int16);
                // The descriptor is taken before the class is built and both binders it returns
                // are kept, because Circle.Area needs the built class as its this parameter and
                // can only be bound once it exists.
                var descriptor = circleBuilder.GetClassDescriptorBuilder();
                var implementations = descriptor.AddInterface(shape);
                var virtualFunctions = descriptor.SetVirtualFunctionCount(1).Build();
                var circle = circleBuilder.Build();
                var area = Declare(module, "Circle.Area", ts.Int16, ("this", circle));
                area.AddAttribute(new Attribute("virtual", "true"));
                // The parameter named like the function shows up in the listing as the result,
                // giving "Ext() : Ext : Int16" with an empty argument list.
                var ext = module.AddExternFunction("Ext", new Parameter(ts.Int16, "Ext"));
                var proto = module.AddPrototypeFunction("Proto", null, new[] { new Parameter(ts.Int16, "x") });
                // The initial value 7 appears in the listing as the bytes [07 00].
                module.CreateGlobalVariable("G", ts.Int16, ts.CreateScalarInitializer(ts.Int16, Example.Sample.Int(7)));
                module.CreateRetentiveVariable("R", ts.Int16);
                implementations.BindImplementations(shape, new[] { (0, area) });
                virtualFunctions.ResolveVirtualFunctions(new[] { (0, area) });
                shapeResolver.ResolveVirtualFunctions(new[] { (0, area) });
                // At(File, 3) becomes the span shapes.st:3:5-3:60 in the listing.
                scope.AddClassDI(circle, At(File, 3)).AddMethodDI(area, At(File, 4));
                scope.AddFunctionDI(ext, At(File, 6));
                // Both entry functions get debug info and bodies, yet no listing line may mention
                // them.
                var main = module.AddEntryFunction("Main", Scheduling.NewCyclic());
                var background = module.AddEntryFunctionWithTaskConfiguration("Background", new TaskConfiguration());
                scope.AddFunctionDI(main, At(File, 8));
                scope.AddFunctionDI(background, At(File, 10));

                Body(area, File,
                    (5, b => b.CreateAssign(ts.Int16, area.CreateNamedValue("Area", ts.Int16), b.CreateCall(ext, new Argument[0]))),
                    (5, b => b.CreateVirtualCall(proto, new[] { new Argument("x", area.CreateImmediate(ts.Int16, Example.Sample.Int(1))) })));
                Body(main, File, (9, b => b.CreateVirtualCall(area, new[] { new Argument("this", main.CreateNamedValue("c", circle)) })));
                Body(background, File, (11, b => b.CreateCall(ext, new Argument[0])));
            });

            Assert.DoesNotContain(compilation.Listing, l => l.Contains("Main") || l.Contains("Background"));
            Assert.DoesNotContain(compilation.Listing, l => l.Contains("not this generator's"));
            // Each string must equal a whole listing line, not just occur inside one.
            foreach (var line in new[]
            {
                "type IShape = interface { functions 1 }",
                "type Circle = class { radius : Int16; implements IShape; virtual functions 1 }",
                "global @G : Int16 = Int16 [07 00]",
                "retentive @R : Int16",
                "bind class Circle for IShape: 0 -> Circle.Area",
                "resolve class Circle: 0 -> Circle.Area",
                "resolve interface IShape: 0 -> Circle.Area",
                "debug class Circle at shapes.st:3:5-3:60",
                "debug method Circle.Area at shapes.st:4:5-4:60",
                "debug function Ext at shapes.st:6:5-6:60",
                "extern function Ext() : Ext : Int16",
                "prototype function Proto(x : Int16)",
            })
                Assert.Contains(line, compilation.Listing);
            Compilation.InOrder(compilation.Function("Circle.Area"), "attribute virtual = true", "call Ext()", "virtual call Proto(x := imm Int16 [01 00])");
        }
    }
}
