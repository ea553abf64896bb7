// Stand-in for the Script# compiler (ScriptSharp), which no registry here serves: compiles a
// script's list of C# files, with the declarations in decl/ (Script#'s mscorlib, System.Html and
// jQueryApi members that src/ calls), in one Roslyn compilation with no metadata references; prints
// every error as file(line): message and exits 1 on any, else writes one JavaScript file.
// Usage: ScriptSharp <out.js> <file.cs>...
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

static class Program {
    static int Main(string[] args) {
        if (args.Length < 2) {
            Console.Error.WriteLine("usage: ScriptSharp <out.js> <file.cs>...");
            return 2;
        }
        string declDir = Path.Combine(AppContext.BaseDirectory, "decl");
        var parse = new CSharpParseOptions(LanguageVersion.CSharp7_3);
        var sources = args.Skip(1).ToList();
        var decls = Directory.GetFiles(declDir, "*.cs", SearchOption.AllDirectories).OrderBy(f => f).ToList();
        var trees = sources.Concat(decls)
            .Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), parse, f)).ToList();
        var compilation = CSharpCompilation.Create("script", trees, null,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        var errors = compilation.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        foreach (var d in errors) {
            var span = d.Location.GetLineSpan();
            Console.Error.WriteLine($"{span.Path}({span.StartLinePosition.Line + 1}): {d.GetMessage()}");
        }
        if (errors.Count > 0) return 1;
        var declTrees = new HashSet<SyntaxTree>(trees.Skip(sources.Count));
        var runtime = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "runtime.js")) + "\n";
        try {
            File.WriteAllText(args[0], Emitter.Emit(compilation, trees.Take(sources.Count).ToList(), declTrees, runtime));
        } catch (NotSupportedException e) {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        return 0;
    }
}
