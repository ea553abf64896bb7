// Stand-in for the Script# compiler's JavaScript generator: writes the script from the Roslyn
// compilation by the Script# mapping (see DESIGN.md): src/ types as constructor functions and
// prototypes, declared (decl/) members as the JavaScript they name, alias or template.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

/// <summary>
/// Writes the whole script from the compilation. It collects the class, struct and enum types of
/// the source trees, declares each namespace once, and defines every type after its source base
/// type. It then runs static field initializers and static constructor bodies, each type after the
/// source types its static code reaches. Statements, expressions, constructor initializers and
/// event assignments outside the handled cases throw NotSupportedException here, while Script#
/// itself translates a wider set of C#.
/// </summary>
class Emitter {
    readonly CSharpCompilation comp;
    readonly HashSet<SyntaxTree> decls;
    readonly Dictionary<SyntaxTree, SemanticModel> models = new();
    readonly List<INamedTypeSymbol> types = new();
    StringBuilder sb = new();
    int depth, tmp;

    class ArgTexts { public List<string> Pos = new(), Flat = new(); }

    Emitter(CSharpCompilation c, HashSet<SyntaxTree> d) { comp = c; decls = d; }

    public static string Emit(CSharpCompilation compilation, List<SyntaxTree> sources, HashSet<SyntaxTree> decls, string runtime) {
        var e = new Emitter(compilation, decls);
        e.Script(sources);
        return runtime + "\n" + e.sb;
    }

    // ---- the script: namespaces, type definitions (bases first), static initialization (by use) ----
    void Script(List<SyntaxTree> sources) {
        foreach (var tree in sources)
            foreach (var d in tree.GetRoot().DescendantNodes().OfType<BaseTypeDeclarationSyntax>())
                if (M(d).GetDeclaredSymbol(d) is INamedTypeSymbol t && IsSrc(t) && !types.Contains(t, SymbolEqualityComparer.Default)
                    && t.TypeKind is TypeKind.Class or TypeKind.Struct or TypeKind.Enum) types.Add(t);
        var nss = new List<string>();
        foreach (var t in types.Where(t => !Global(t))) {
            var parts = t.ContainingNamespace.ToDisplayString().Split('.');
            for (int i = 1; i <= parts.Length; i++) {
                var ns = string.Join(".", parts.Take(i));
                if (nss.Contains(ns)) continue;
                nss.Add(ns);
                Line(i == 1 ? $"var {ns} = {ns} || {{}};" : $"{ns} = {ns} || {{}};");
            }
        }
        var defined = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
        void Def(INamedTypeSymbol t) {
            if (!defined.Add(t)) return;
            if (t.BaseType != null && IsSrc(t.BaseType)) Def(t.BaseType.OriginalDefinition);
            Define(t);
        }
        foreach (var t in types) Def(t);
        var state = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
        void Visit(INamedTypeSymbol t) {
            if (!state.Add(t)) return;
            var roots = StaticRoots(t);
            foreach (var d in Deps(t, roots)) Visit(d);
            foreach (var (f, init) in roots) {
                if (f == null) Line("(function () " + Body(init, true) + ")();");
                else Line($"{TypeRef(t)}.{MemberName(f)} = {Expr((ExpressionSyntax)init)};");
            }
        }
        foreach (var t in types) Visit(t);
    }

    void Define(INamedTypeSymbol t) {
        string full = TypeRef(t), simple = Attr(t, "ScriptName") ?? t.Name, decl = full.Contains('.') ? "" : "var ";
        if (t.TypeKind == TypeKind.Enum) {
            Line($"{decl}{full} = {{ " + string.Join(", ", t.GetMembers().OfType<IFieldSymbol>().Where(f => f.HasConstantValue)
                .Select(f => MemberName(f) + ": " + Const(f.ConstantValue))) + " };");
            return;
        }
        var ctor = t.InstanceConstructors.FirstOrDefault(c => !c.IsExtern && !HasAttr(c, "AlternateSignature"));
        var cs = ctor?.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() as ConstructorDeclarationSyntax;
        var pro = new List<string>();
        var members = new List<string>();
        var statics = new List<string>();
        var props = new List<string>();
        var names = new HashSet<(bool, string)>();
        foreach (var m in t.GetMembers()) {
            if (m.IsImplicitlyDeclared || m is IFieldSymbol { IsConst: true }) continue;
            string name = MemberName(m), owner = m.IsStatic ? full : full + ".prototype";
            if (m is not IMethodSymbol { MethodKind: not MethodKind.Ordinary } && !names.Add((m.IsStatic, name)) && !names.Contains((m.IsStatic, "." + m.Name)))
                throw new NotSupportedException($"{t}: two members are both named {name} in JavaScript");
            names.Add((m.IsStatic, "." + m.Name));
            var syn = m.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax();
            ExpressionSyntax init = syn switch {
                VariableDeclaratorSyntax v => v.Initializer?.Value,
                PropertyDeclarationSyntax p => p.Initializer?.Value, _ => null };
            bool isField = m is IFieldSymbol || m is IPropertySymbol && syn is PropertyDeclarationSyntax pd && IsAuto(pd);
            if (isField) {
                var type = m is IFieldSymbol f ? f.Type : ((IPropertySymbol)m).Type;
                if (!m.IsStatic) {
                    if (init != null) pro.Add($"this.{name} = {Expr(init)};");
                    else members.Add($"{name}: {Default(type)}");
                } else
                    statics.Add(Assign(full, name, init != null && M(init).GetConstantValue(init).HasValue ? Expr(init) : Default(type)));
            } else if (m is IMethodSymbol { MethodKind: MethodKind.Ordinary } ms && syn is MethodDeclarationSyntax md
                       && (md.Body != null || md.ExpressionBody != null)) {
                if (!m.IsStatic) depth++;
                var fn = $"function {simple}${name}({Params(ms.Parameters)}) " + Body((SyntaxNode)md.Body ?? md.ExpressionBody, ms.ReturnsVoid);
                if (!m.IsStatic) depth--;
                if (m.IsStatic) statics.Add(Assign(full, name, fn)); else members.Add($"{name}: {fn}");
            } else if (m is IPropertySymbol p && syn is PropertyDeclarationSyntax ps && !p.IsAbstract && !p.IsExtern) {
                SyntaxNode get = ps.ExpressionBody, set = null;
                foreach (var a in ps.AccessorList?.Accessors ?? default) {
                    SyntaxNode b = (SyntaxNode)a.Body ?? a.ExpressionBody;
                    if (a.IsKind(SyntaxKind.GetAccessorDeclaration)) get = b; else set = b;
                }
                props.Add($"ss.prop({owner}, \"{name}\", " + (get == null ? "null" : $"function {simple}$get_{name}() " + Body(get, false))
                    + ", " + (set == null ? "null" : $"function {simple}$set_{name}(value) " + Body(set, true)) + ");");
            }
        }
        var bt = t.BaseType != null && IsSrc(t.BaseType) ? TypeRef(t.BaseType) : null;
        // Any constructor initializer, such as base(...) with arguments, throws here, and the base
        // constructor is only called with no arguments on the next line; Script# instead passes
        // constructor arguments on to the base type.
        if (cs?.Initializer != null) throw Unsupported(cs.Initializer);
        if (bt != null) pro.Add($"{bt}.call(this);");
        var ctorFn = $"function {simple}({(ctor == null ? "" : Params(ctor.Parameters))}) "
            + Body((SyntaxNode)cs?.Body ?? cs?.ExpressionBody, true, pro);
        Line($"{decl}{full} = {ctorFn};");
        Line($"ss.cls({full}, {Str(full)}, {bt ?? "null"}, {{" + (members.Count == 0 ? "" : "\n    " + string.Join(",\n    ", members) + "\n") + "});");
        foreach (var s in statics.Concat(props)) Line(s);
    }

    // Static members named like Function's own properties (name, length) need defineProperty.
    static string Assign(string owner, string name, string value) =>
        name is "name" or "length" or "caller" or "arguments" or "prototype"
            ? $"Object.defineProperty({owner}, \"{name}\", {{ value: {value}, writable: true, enumerable: true }});"
            : $"{owner}.{name} = {value};";

    static bool IsAuto(PropertyDeclarationSyntax p) =>
        p.ExpressionBody == null && p.AccessorList != null && p.AccessorList.Accessors.All(a => a.Body == null && a.ExpressionBody == null)
        && !p.Modifiers.Any(m => m.IsKind(SyntaxKind.AbstractKeyword) || m.IsKind(SyntaxKind.ExternKeyword));

    // Static code of a type in run order: (field, initializer) pairs, then (null, static ctor body).
    List<(ISymbol, SyntaxNode)> StaticRoots(INamedTypeSymbol t) {
        var r = new List<(ISymbol, SyntaxNode)>();
        foreach (var m in t.GetMembers().Where(m => m.IsStatic && !m.IsImplicitlyDeclared && m is IFieldSymbol { IsConst: false } or IPropertySymbol)) {
            var init = m.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() switch {
                VariableDeclaratorSyntax v => v.Initializer?.Value, PropertyDeclarationSyntax p => p.Initializer?.Value, _ => null };
            if (init != null && !M(init).GetConstantValue(init).HasValue) r.Add((m, init));
        }
        foreach (var c in t.StaticConstructors)
            if (c.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax() is ConstructorDeclarationSyntax cd && (cd.Body != null || cd.ExpressionBody != null))
                r.Add((null, (SyntaxNode)cd.Body ?? cd.ExpressionBody));
        return r;
    }

    // The src types the static code uses, following the bodies of the src members it calls.
    List<INamedTypeSymbol> Deps(INamedTypeSymbol self, List<(ISymbol, SyntaxNode)> roots) {
        var result = new List<INamedTypeSymbol>();
        var seen = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
        var queue = new Queue<SyntaxNode>(roots.Select(r => r.Item2));
        while (queue.Count > 0)
            foreach (var x in queue.Dequeue().DescendantNodesAndSelf()) {
                if (x is not (SimpleNameSyntax or ObjectCreationExpressionSyntax)) continue;
                var s = Sym(x)?.OriginalDefinition;
                var ty = s as INamedTypeSymbol ?? s?.ContainingType;
                if (ty == null || !IsSrc(ty)) continue;
                ty = ty.OriginalDefinition;
                if (!SymbolEqualityComparer.Default.Equals(ty, self) && types.Contains(ty, SymbolEqualityComparer.Default)
                    && !result.Contains(ty, SymbolEqualityComparer.Default)) result.Add(ty);
                if (s is not (IMethodSymbol or IPropertySymbol) || !seen.Add(s)) continue;
                var related = s is IMethodSymbol { MethodKind: MethodKind.Constructor }
                    ? ty.InstanceConstructors.Concat(ty.GetMembers().Where(f => f is IFieldSymbol && !f.IsStatic))
                    : ty.GetMembers(s.Name);
                foreach (var r in related)
                    foreach (var sr in r.DeclaringSyntaxReferences) queue.Enqueue(sr.GetSyntax());
            }
        return result;
    }

    // ---- statements ----
    void Line(string s) => sb.Append(' ', depth * 4).Append(s).Append('\n');

    string Body(SyntaxNode body, bool isVoid, List<string> prologue = null) {
        var save = sb;
        sb = new StringBuilder();
        depth++;
        foreach (var p in prologue ?? new List<string>()) Line(p);
        if (body is BlockSyntax b) foreach (var s in b.Statements) Stmt(s);
        else if (body != null) {
            var e = body is ArrowExpressionClauseSyntax a ? a.Expression : (ExpressionSyntax)body;
            Line(isVoid ? StmtExpr(e) + ";" : "return " + Expr(e) + ";");
        }
        depth--;
        var r = "{\n" + sb + new string(' ', depth * 4) + "}";
        sb = save;
        return r;
    }

    void Nested(StatementSyntax s) {
        depth++;
        if (s is BlockSyntax b) foreach (var x in b.Statements) Stmt(x); else Stmt(s);
        depth--;
    }

    string Vars(VariableDeclarationSyntax d) => "var " + string.Join(", ", d.Variables.Select(v =>
        Id(v.Identifier.ValueText) + (v.Initializer != null ? " = " + Expr(v.Initializer.Value) : "")));

    void Stmt(StatementSyntax s) {
        switch (s) {
            case BlockSyntax b: Line("{"); Nested(b); Line("}"); break;
            case LocalDeclarationStatementSyntax ld: Line(Vars(ld.Declaration) + ";"); break;
            case ExpressionStatementSyntax es: Line(StmtExpr(es.Expression) + ";"); break;
            case ReturnStatementSyntax r: Line(r.Expression == null ? "return;" : $"return {Expr(r.Expression)};"); break;
            case BreakStatementSyntax: Line("break;"); break;
            case ContinueStatementSyntax: Line("continue;"); break;
            case EmptyStatementSyntax: break;
            case ThrowStatementSyntax th when th.Expression != null: Line($"throw {Expr(th.Expression)};"); break;
            case IfStatementSyntax i:
                Line($"if ({Expr(i.Condition)}) {{");
                Nested(i.Statement);
                for (var el = i.Else; el != null;) {
                    if (el.Statement is IfStatementSyntax ei) {
                        Line($"}} else if ({Expr(ei.Condition)}) {{");
                        Nested(ei.Statement);
                        el = ei.Else;
                    } else {
                        Line("} else {");
                        Nested(el.Statement);
                        el = null;
                    }
                }
                Line("}");
                break;
            case WhileStatementSyntax w: Line($"while ({Expr(w.Condition)}) {{"); Nested(w.Statement); Line("}"); break;
            case ForEachStatementSyntax fe:
                var n = ++tmp;
                Line($"for (var $i{n} = 0, $a{n} = ss.enumerate({Expr(fe.Expression)}); $i{n} < $a{n}.length; $i{n}++) {{");
                depth++;
                Line($"var {Id(fe.Identifier.ValueText)} = $a{n}[$i{n}];");
                depth--;
                Nested(fe.Statement);
                Line("}");
                break;
            case SwitchStatementSyntax sw:
                Line($"switch ({Expr(sw.Expression)}) {{");
                foreach (var sec in sw.Sections) {
                    foreach (var l in sec.Labels)
                        Line(l is CaseSwitchLabelSyntax c ? $"case {Expr(c.Value)}:" : l is DefaultSwitchLabelSyntax ? "default:" : throw Unsupported(l));
                    depth++;
                    foreach (var x in sec.Statements) Stmt(x);
                    depth--;
                }
                Line("}");
                break;
            case TryStatementSyntax t:
                Line("try {");
                Nested(t.Block);
                if (t.Catches.Count > 0) {
                    var c = t.Catches[0];
                    var nm = c.Declaration?.Identifier.ValueText;
                    Line($"}} catch ({(string.IsNullOrEmpty(nm) ? "$e" : Id(nm))}) {{");
                    Nested(c.Block);
                }
                if (t.Finally != null) { Line("} finally {"); Nested(t.Finally.Block); }
                Line("}");
                break;
            // Statements not matched above, among them for and do loops, throw
            // NotSupportedException here, while Script# translates for and do loops.
            default: throw Unsupported(s);
        }
    }

    // A Script.Literal standing as a statement is written as it is (it may declare a var).
    string StmtExpr(ExpressionSyntax e) =>
        e is InvocationExpressionSyntax inv && Sym(inv) is IMethodSymbol m && IsScript(m, "Literal") ? Literal(inv) : Expr(e);

    // ---- expressions ----
    string Expr(ExpressionSyntax e) {
        var cv = M(e).GetConstantValue(e);
        // C# folds integer division; JavaScript does not truncate, so such constants stay expressions.
        if (cv.HasValue && !e.DescendantNodesAndSelf().Any(x => x.IsKind(SyntaxKind.DivideExpression))) return Const(cv.Value);
        switch (e) {
            case ParenthesizedExpressionSyntax p: return "(" + Expr(p.Expression) + ")";
            case CastExpressionSyntax c: return Expr(c.Expression);
            case ThisExpressionSyntax: return "this";
            case SimpleNameSyntax n: return Name(n, null);
            case MemberAccessExpressionSyntax ma: return Name(ma.Name, ma.Expression);
            case InvocationExpressionSyntax inv: return Invoke(inv);
            case ElementAccessExpressionSyntax ea: return Index(ea);
            case ObjectCreationExpressionSyntax oc: return New(oc);
            case AnonymousObjectCreationExpressionSyntax ao:
                return "{ " + string.Join(", ", ao.Initializers.Select(d =>
                    Id(d.NameEquals?.Name.Identifier.ValueText ?? ((d.Expression as MemberAccessExpressionSyntax)?.Name ?? (SimpleNameSyntax)d.Expression).Identifier.ValueText)
                    + ": " + Expr(d.Expression))) + " }";
            case ArrayCreationExpressionSyntax ac:
                return ac.Initializer != null ? Arr(ac.Initializer) : $"new Array({Expr(ac.Type.RankSpecifiers[0].Sizes[0])})";
            case InitializerExpressionSyntax ie when ie.IsKind(SyntaxKind.ArrayInitializerExpression): return Arr(ie);
            case AnonymousFunctionExpressionSyntax f: return Lambda(f);
            case AssignmentExpressionSyntax a: return Assignment(a);
            case BinaryExpressionSyntax b: return Binary(b);
            case PrefixUnaryExpressionSyntax pu: var o = Expr(pu.Operand); return pu.OperatorToken.Text + (o.StartsWith(pu.OperatorToken.Text[0]) ? " " : "") + o;
            case PostfixUnaryExpressionSyntax po: return Expr(po.Operand) + po.OperatorToken.Text;
            case ConditionalExpressionSyntax ce: return $"{Expr(ce.Condition)} ? {Expr(ce.WhenTrue)} : {Expr(ce.WhenFalse)}";
            case TypeOfExpressionSyntax to: return TypeRef(M(to).GetTypeInfo(to.Type).Type);
        }
        throw Unsupported(e);
    }

    // An expression made safe to stand before "." or inside a template.
    string P(ExpressionSyntax e, bool receiver = false) {
        var t = Expr(e);
        var x = e;
        while (x is CastExpressionSyntax c) x = c.Expression;
        bool prim = x is SimpleNameSyntax or MemberAccessExpressionSyntax or InvocationExpressionSyntax or ElementAccessExpressionSyntax
            or ParenthesizedExpressionSyntax or ThisExpressionSyntax or ObjectCreationExpressionSyntax or LiteralExpressionSyntax or TypeOfExpressionSyntax
            or ArrayCreationExpressionSyntax or AnonymousObjectCreationExpressionSyntax;
        return prim && !(receiver && Regex.IsMatch(t, @"^[-+\d.]")) ? t : "(" + t + ")";
    }

    string Arr(InitializerExpressionSyntax ie) => "[" + string.Join(", ", ie.Expressions.Select(Expr)) + "]";

    string Name(SimpleNameSyntax n, ExpressionSyntax recv) {
        var s = Sym(n);
        switch (s) {
            case ILocalSymbol or IParameterSymbol: return Id(s.Name);
            case IMethodSymbol m: return MethodRef(m, recv);
            case IFieldSymbol or IPropertySymbol: return Member(s, recv);
            case INamedTypeSymbol t: return TypeRef(t);
        }
        throw Unsupported(n);
    }

    string Target(ExpressionSyntax recv) => recv == null ? "this" : P(recv, true);

    string Member(ISymbol s, ExpressionSyntax recv) {
        var t = s.ContainingType;
        bool src = IsSrc(t);
        var tmpl = src ? null : Tmpl(s, false);
        if (s.IsStatic) {
            var alias = src ? null : Attr(s, "ScriptAlias");
            return alias ?? (tmpl != null ? Expand(tmpl, null, new ArgTexts()) : TypeRef(t) + "." + MemberName(s));
        }
        var target = Target(recv);
        return tmpl != null ? Expand(tmpl, target, new ArgTexts()) : target + "." + MemberName(s);
    }

    string MethodRef(IMethodSymbol m, ExpressionSyntax recv) {
        var t = m.ContainingType;
        if (m.IsStatic) return (IsSrc(t) ? null : Attr(m, "ScriptAlias")) ?? TypeRef(t) + "." + MemberName(m);
        var target = Target(recv);
        return $"ss.bind({target}, {target}.{MemberName(m)})";
    }

    string Invoke(InvocationExpressionSyntax inv) {
        var op = M(inv).GetOperation(inv) as IInvocationOperation ?? throw Unsupported(inv);
        var m = op.TargetMethod;
        if (IsScript(m, "Literal")) return "(" + Literal(inv).TrimEnd(' ', ';', '\n', '\r') + ")";
        bool src0 = IsSrc(m.ContainingType), tmpl0 = !src0 && Tmpl(m, false) != null;
        var a = Args(op.Arguments, tmpl0 || IsScript(m, "Value"), !src0 && !tmpl0);
        if (m.MethodKind == MethodKind.DelegateInvoke) return P(inv.Expression) + "(" + string.Join(", ", a.Pos) + ")";
        if (IsScript(m, "Value")) return "(" + string.Join(" || ", a.Flat) + ")";
        var recv = inv.Expression is MemberAccessExpressionSyntax ma ? ma.Expression : null;
        var ct = m.ContainingType;
        bool src = IsSrc(ct);
        var tmpl = src ? null : Tmpl(m, false);
        var thisText = m.IsStatic ? null : Target(recv);
        if (tmpl != null) return Expand(tmpl, thisText, a);
        var args = src ? a.Pos : a.Flat;
        var call = "(" + string.Join(", ", args) + ")";
        if (m.IsStatic) return ((src ? null : Attr(m, "ScriptAlias")) ?? TypeRef(ct) + "." + MemberName(m)) + call;
        return thisText + "." + MemberName(m) + call;
    }

    // Script.Literal(format, args): inline JavaScript, {n} replaced by the arguments, {{ }} braces.
    string Literal(InvocationExpressionSyntax inv) {
        var args = inv.ArgumentList.Arguments;
        var fmt = (string)M(inv).GetConstantValue(args[0].Expression).Value;
        return Regex.Replace(fmt, @"\{\{|\}\}|\{(\d+)\}", x => x.Value == "{{" ? "{" : x.Value == "}}" ? "}" : P(args[int.Parse(x.Groups[1].Value) + 1].Expression));
    }

    // Arguments in parameter order: Pos has a params array as one array literal, Flat has it expanded.
    ArgTexts Args(IEnumerable<IArgumentOperation> ops, bool wrap, bool trimDefaults) {
        var r = new ArgTexts();
        int keep = 0;
        foreach (var a in ops.OrderBy(x => x.Parameter?.Ordinal ?? -1)) {
            string X(SyntaxNode n) => wrap ? P((ExpressionSyntax)n) : Expr((ExpressionSyntax)n);
            if (a.ArgumentKind == ArgumentKind.ParamArray) {
                var el = (a.Value as IArrayCreationOperation)?.Initializer?.ElementValues.Select(v => X(v.Syntax)).ToList() ?? new List<string>();
                r.Pos.Add("[" + string.Join(", ", el) + "]");
                r.Flat.AddRange(el);
                keep = r.Flat.Count;
            } else if (a.ArgumentKind == ArgumentKind.DefaultValue) {
                var t = a.Value.ConstantValue.HasValue ? Const(a.Value.ConstantValue.Value) : "null";
                r.Pos.Add(t);
                r.Flat.Add(t);
            } else {
                var t = X(a.Syntax is ArgumentSyntax s ? s.Expression : a.Value.Syntax);
                r.Pos.Add(t);
                r.Flat.Add(t);
                keep = r.Flat.Count;
            }
        }
        if (trimDefaults && keep < r.Flat.Count) { r.Flat.RemoveRange(keep, r.Flat.Count - keep); r.Pos = r.Flat.ToList(); }
        return r;
    }

    string Expand(string tmpl, string thisText, ArgTexts a, string value = null) {
        var r = Regex.Replace(tmpl, @"\{(this|value|\*|\d+)\}", x => x.Groups[1].Value switch {
            "this" => thisText ?? "this", "value" => value, "*" => string.Join(", ", a.Flat),
            var d => int.Parse(d) < a.Pos.Count ? a.Pos[int.Parse(d)] : "undefined" });
        // A template that reads as a name, call or index chain needs no parentheses.
        var shape = Regex.Replace(Regex.Replace(tmpl, @"'[^']*'|""[^""]*""", "s"), @"\{[^{}]*\}", "x");
        for (string prev = null; prev != shape;) { prev = shape; shape = Regex.Replace(shape, @"\([^()]*\)|\[[^\[\]]*\]", ""); }
        return Regex.IsMatch(shape, @"^[\w$.]+$") && !Regex.IsMatch(shape, @"^(typeof|new|delete|void)\b") ? r : "(" + r + ")";
    }

    string Index(ElementAccessExpressionSyntax ea) {
        var target = P(ea.Expression);
        if (Sym(ea) is IPropertySymbol p && !IsSrc(p.ContainingType) && Tmpl(p, false) is string tmpl)
            return Expand(tmpl, target, Args(((IPropertyReferenceOperation)M(ea).GetOperation(ea)).Arguments, true, false));
        return target + "[" + Expr(ea.ArgumentList.Arguments[0].Expression) + "]";
    }

    string Assignment(AssignmentExpressionSyntax a) {
        var op = a.OperatorToken.Text;
        if (Sym(a.Left) is IPropertySymbol p && !IsSrc(p.ContainingType) && Tmpl(p, true) is string tmpl) {
            var value = op == "=" ? Expr(a.Right) : $"{Expr(a.Left)} {op.TrimEnd('=')} {P(a.Right)}";
            ExpressionSyntax recv = a.Left is MemberAccessExpressionSyntax ma ? ma.Expression : a.Left is ElementAccessExpressionSyntax ea ? ea.Expression : null;
            var args = a.Left is ElementAccessExpressionSyntax e2 ? Args(((IPropertyReferenceOperation)M(e2).GetOperation(e2)).Arguments, true, false) : new ArgTexts();
            var thisText = p.IsStatic ? null : Target(recv);
            return tmpl.Contains("{value}") ? Expand(tmpl, thisText, args, value) : Expand(tmpl, thisText, args) + " = " + value;
        }
        // Assigning to an event, including += and -= subscriptions, throws here, while Script#
        // supports C# events.
        if (Sym(a.Left) is IEventSymbol) throw Unsupported(a);
        return $"{Expr(a.Left)} {op} {Expr(a.Right)}";
    }

    string Binary(BinaryExpressionSyntax b) {
        switch (b.Kind()) {
            case SyntaxKind.CoalesceExpression:
                var l = Expr(b.Left);
                return Simple(b.Left) ? $"({l} != null ? {l} : {Expr(b.Right)})" : $"((ss.t = {l}) != null ? ss.t : {Expr(b.Right)})";
            case SyntaxKind.IsExpression:
                var tt = TypeTest(M(b).GetTypeInfo(b.Right).Type);
                return tt.StartsWith("\"") ? $"(typeof {P(b.Left)} === {tt})" : $"ss.isInstance({Expr(b.Left)}, {tt})";
            case SyntaxKind.AsExpression:
                return $"ss.safeCast({Expr(b.Left)}, {TypeTest(M(b).GetTypeInfo(b.Right).Type)})";
        }
        var op = b.OperatorToken.Text;
        if (op is "==" or "!=" && !IsNull(b.Left) && !IsNull(b.Right)) op += "=";
        return $"{Expr(b.Left)} {op} {Expr(b.Right)}";
    }

    bool IsNull(ExpressionSyntax e) { var c = M(e).GetConstantValue(e); return c.HasValue && c.Value == null; }

    // Evaluating it twice is harmless: a local, parameter or field chain.
    bool Simple(ExpressionSyntax e) => e switch {
        ParenthesizedExpressionSyntax p => Simple(p.Expression),
        CastExpressionSyntax c => Simple(c.Expression),
        ThisExpressionSyntax => true,
        IdentifierNameSyntax => Sym(e) is ILocalSymbol or IParameterSymbol or IFieldSymbol,
        MemberAccessExpressionSyntax ma => Sym(ma) is IFieldSymbol && (Sym(ma.Expression) is INamedTypeSymbol || Simple(ma.Expression)),
        _ => false };

    string TypeTest(ITypeSymbol t) => t.SpecialType switch {
        SpecialType.System_String => "\"string\"",
        SpecialType.System_Boolean => "\"boolean\"",
        _ when IsNumber(t) => "\"number\"",
        _ when t.TypeKind == TypeKind.Delegate => "\"function\"",
        _ => TypeRef(t) };

    string New(ObjectCreationExpressionSyntax oc) {
        var op = M(oc).GetOperation(oc);
        if (op is IDelegateCreationOperation) return Expr(oc.ArgumentList.Arguments[0].Expression);
        if (op is not IObjectCreationOperation co) throw Unsupported(oc);
        var ctor = co.Constructor;
        bool src0 = IsSrc(ctor.ContainingType), tmpl0 = !src0 && Tmpl(ctor, false) != null;
        var a = Args(co.Arguments, tmpl0, !src0 && !tmpl0);
        var type = ctor.ContainingType;
        string text;
        if (IsSrc(type)) text = $"new {TypeRef(type)}({string.Join(", ", a.Pos)})";
        else if (Tmpl(ctor, false) is string tmpl) text = Expand(tmpl, null, a);
        else {
            var n = TypeRef(type);
            text = a.Flat.Count == 0 && n == "Object" ? "{}" : a.Flat.Count == 0 && n == "Array" ? "[]" : $"new {n}({string.Join(", ", a.Flat)})";
        }
        var init = oc.Initializer;
        if (init == null) return text;
        if (init.IsKind(SyntaxKind.ObjectInitializerExpression)) {
            var obj = "{ " + string.Join(", ", init.Expressions.Select(x => {
                var asg = (AssignmentExpressionSyntax)x;
                if (asg.Right is InitializerExpressionSyntax || asg.Left is ImplicitElementAccessSyntax) throw Unsupported(x);
                return MemberName(Sym(asg.Left)) + ": " + Expr(asg.Right);
            })) + " }";
            return text == "{}" ? obj : $"ss.init({text}, {obj})";
        }
        var items = init.Expressions.Select(x => x is InitializerExpressionSyntax ie ? ie.Expressions.ToList() : new List<ExpressionSyntax> { x }).ToList();
        if (text == "[]" && items.All(i => i.Count == 1)) return "[" + string.Join(", ", items.Select(i => Expr(i[0]))) + "]";
        if (text == "{}" && items.All(i => i.Count == 2)) return "{ " + string.Join(", ", items.Select(i => Key(i[0]) + ": " + Expr(i[1]))) + " }";
        throw Unsupported(init);
    }

    string Key(ExpressionSyntax e) {
        var c = M(e).GetConstantValue(e);
        return c.HasValue ? (c.Value is string s ? Str(s) : Const(c.Value)) : "[" + Expr(e) + "]";
    }

    string Lambda(AnonymousFunctionExpressionSyntax f) {
        var ps = f switch {
            SimpleLambdaExpressionSyntax s => new List<ParameterSyntax> { s.Parameter },
            ParenthesizedLambdaExpressionSyntax p => p.ParameterList.Parameters.ToList(),
            AnonymousMethodExpressionSyntax a => a.ParameterList?.Parameters.ToList() ?? new List<ParameterSyntax>(),
            _ => throw Unsupported(f) };
        var fn = $"function ({string.Join(", ", ps.Select(p => Id(p.Identifier.ValueText)))}) "
            + Body(f.Body, (Sym(f) as IMethodSymbol)?.ReturnsVoid ?? false);
        bool usesThis = f.DescendantNodes().Any(x => x is ThisExpressionSyntax || x is SimpleNameSyntax n && ImplicitThis(n));
        return usesThis ? $"ss.bind(this, {fn})" : fn;
    }

    bool ImplicitThis(SimpleNameSyntax n) {
        if (n.Parent is MemberAccessExpressionSyntax ma && ma.Name == n || n.Parent is NameEqualsSyntax or NameColonSyntax
            || n.Parent is AssignmentExpressionSyntax a && a.Left == n && a.Parent is InitializerExpressionSyntax) return false;
        var s = Sym(n);
        return s is IFieldSymbol or IPropertySymbol or IMethodSymbol { MethodKind: MethodKind.Ordinary } && !s.IsStatic
            && s.ContainingType is { IsAnonymousType: false };
    }

    // ---- names and symbols ----
    SemanticModel M(SyntaxNode n) =>
        models.TryGetValue(n.SyntaxTree, out var m) ? m : models[n.SyntaxTree] = comp.GetSemanticModel(n.SyntaxTree);

    ISymbol Sym(SyntaxNode n) {
        var i = M(n).GetSymbolInfo(n);
        return i.Symbol ?? (i.CandidateSymbols.Length > 0 && i.CandidateReason != CandidateReason.LateBound ? i.CandidateSymbols[0] : null);
    }

    bool IsSrc(ITypeSymbol t) {
        t = t?.OriginalDefinition;
        return t is INamedTypeSymbol { IsAnonymousType: false } && t.DeclaringSyntaxReferences.Length > 0
            && t.DeclaringSyntaxReferences.All(r => !decls.Contains(r.SyntaxTree)) && !HasAttr(t, "Imported") && Attr(t, "ScriptName") != "Object";
    }

    static bool IsScript(IMethodSymbol m, string name) => m.ContainingType?.Name == "Script" && m.Name == name;

    bool Global(INamedTypeSymbol t) => HasAttr(t, "IgnoreNamespace") || t.ContainingNamespace.IsGlobalNamespace;

    string TypeRef(ITypeSymbol t) {
        if (t is IArrayTypeSymbol) return "Array";
        var nt = t.OriginalDefinition;
        var sn = Attr(nt, "ScriptName") ?? nt.Name;
        return !IsSrc(nt) || Global((INamedTypeSymbol)nt) ? sn : nt.ContainingNamespace.ToDisplayString() + "." + sn;
    }

    string MemberName(ISymbol s) {
        s = s.OriginalDefinition;
        if (s is IMethodSymbol { AssociatedSymbol: not null } acc) s = acc.AssociatedSymbol;
        if (HasAttr(s, "AlternateSignature"))
            s = s.ContainingType.GetMembers(s.Name).FirstOrDefault(x => !HasAttr(x, "AlternateSignature")) ?? s;
        return Attr(s, "ScriptName") ?? (s.ContainingType is { IsAnonymousType: true } || HasAttr(s, "PreserveName") || HasAttr(s, "PreserveCase")
            ? s.Name : Camel(s.Name));
    }

    static string Camel(string n) =>
        n.ToUpperInvariant() == n ? n.ToLowerInvariant() : char.ToLowerInvariant(n[0]) + n.Substring(1);

    string Tmpl(ISymbol s, bool set) {
        if (s is IPropertySymbol p) return Attr(set ? p.SetMethod : p.GetMethod, "ScriptTemplate") ?? Attr(p, "ScriptTemplate");
        return Attr(s, "ScriptTemplate");
    }

    static string Attr(ISymbol s, string name) {
        var a = s?.GetAttributes().FirstOrDefault(x => x.AttributeClass?.Name == name + "Attribute");
        return a == null ? null : a.ConstructorArguments.Length > 0 ? a.ConstructorArguments[0].Value as string : "";
    }

    static bool HasAttr(ISymbol s, string name) => Attr(s, name) != null;

    static readonly HashSet<string> Reserved = new("break case catch class const continue debugger default delete do else enum export extends false finally for function if import in instanceof new null return super switch this throw true try typeof var void while with yield let static implements interface package private protected public await eval arguments".Split(' '));

    static string Id(string n) => Reserved.Contains(n) ? n + "$" : n;

    string Params(IEnumerable<IParameterSymbol> ps) => string.Join(", ", ps.Select(p => Id(p.Name)));

    static bool IsNumber(ITypeSymbol t) => t.TypeKind == TypeKind.Enum || t.SpecialType is >= SpecialType.System_SByte and <= SpecialType.System_Double;

    static string Default(ITypeSymbol t) => t.SpecialType == SpecialType.System_Boolean ? "false" : IsNumber(t) ? "0" : "null";

    static string Const(object v) => v switch {
        null => "null",
        bool b => b ? "true" : "false",
        string s => Str(s),
        char c => Str(c.ToString()),
        double or float or decimal => Num(Convert.ToDouble(v, CultureInfo.InvariantCulture)),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) };

    static string Num(double d) =>
        double.IsNaN(d) ? "NaN" : double.IsInfinity(d) ? (d > 0 ? "Infinity" : "-Infinity")
        : d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture)
        : d.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");

    static string Str(string s) {
        var r = new StringBuilder("\"");
        foreach (var c in s)
            r.Append(c switch {
                '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                _ when c < ' ' || c == '\u2028' || c == '\u2029' => $"\\u{(int)c:x4}", _ => c.ToString() });
        return r.Append('"').ToString();
    }

    Exception Unsupported(SyntaxNode n) {
        var l = n.GetLocation().GetLineSpan();
        return new NotSupportedException($"{l.Path}({l.StartLinePosition.Line + 1}): the stand-in translator does not support {n.Kind()}: {n}");
    }
}
