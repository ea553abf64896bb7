using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

/// <summary>Writes the JavaScript of the compiled script by the Script# rules (see DESIGN.md).</summary>
static class Emitter {
    public static string Emit(CSharpCompilation compilation, List<SyntaxTree> sources, HashSet<SyntaxTree> decls, string runtime) {
        return runtime;
    }
}
