// The start: compiles the sample program for the target that the command line names, as the
// compiler would, and prints the names of the files written.
//   dotnet run --project example -- --target axunit|axunit-llvm [--coverage] [--output DIR]
foreach (var file in Example.Compiler.Run(args, Example.Sample.Analysis(), Example.Sample.Compile))
    System.Console.WriteLine(file);
