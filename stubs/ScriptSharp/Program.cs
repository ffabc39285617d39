// Stand-in for the Script# compiler: compiles src/ against lib/ (the stand-in for Script#'s library) with Roslyn
// and writes the types of src/ to bin/belrinia.js, following the conventions in PLAN.md.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

static class Ssc {
    static int Main(string[] args) {
        var root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        // Parsing as C# 7.3 through Roslyn lets src/ use syntax newer than the Script# compiler
        // ever accepted; only constructs that Gen cannot translate stop the build, with a
        // NotSupportedException.
        var po = new CSharpParseOptions(LanguageVersion.CSharp7_3, DocumentationMode.None);
        SyntaxTree[] Parse(string dir) => Directory.GetFiles(dir, "*.cs", SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => CSharpSyntaxTree.ParseText(File.ReadAllText(f), po, Path.GetRelativePath(root, f))).ToArray();
        var src = Parse(Path.Combine(root, "src"));
        var lib = Parse(Path.Combine(root, "stubs", "ScriptSharp", "lib"));
        var comp = CSharpCompilation.Create("belrinia", src.Concat(lib), null,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, warningLevel: 0, nullableContextOptions: NullableContextOptions.Disable));
        var errors = comp.GetDiagnostics().Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
        foreach (var d in errors) Console.Error.WriteLine(d.ToString());
        if (errors.Count > 0) { Console.Error.WriteLine($"ssc: {errors.Count} error(s)"); return 1; }
        var g = new Gen(comp, src);
        string js;
        try { js = g.Run(); } catch (NotSupportedException e) { Console.Error.WriteLine("ssc: " + e.Message); return 1; }
        foreach (var w in g.Warnings) Console.Error.WriteLine("ssc: warning: " + w);
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.WriteAllText(Path.Combine(root, "bin", "belrinia.js"), js);
        Console.WriteLine($"ssc: wrote bin/belrinia.js ({js.Length} chars)");
        return 0;
    }
}

/// <summary>Emitted expression with its JavaScript precedence (20 primary … 3 assignment, 2 unknown).</summary>
record struct E(string S, int P);

class Fn {
    public Fn Up; public bool Lambda, UsesThis; public List<string> Temps = new();
    public int Count;
    public Fn Root => Lambda && Up != null ? Up.Root : this;
}

class Gen {
    readonly CSharpCompilation comp;
    readonly HashSet<SyntaxTree> srcTrees;
    readonly Dictionary<SyntaxTree, SemanticModel> models = new();
    public readonly List<string> Warnings = new();
    static readonly SymbolEqualityComparer Eq = SymbolEqualityComparer.Default;
    static readonly HashSet<string> Reserved = new() { "function", "var", "delete", "with", "let", "arguments", "eval", "export", "yield", "instanceof", "undefined", "typeof", "debugger", "NaN", "Infinity" };
    Fn fn;
    int ind;

    public Gen(CSharpCompilation c, IEnumerable<SyntaxTree> src) { comp = c; srcTrees = src.ToHashSet(); }

    SemanticModel M(SyntaxNode n) {
        if (!models.TryGetValue(n.SyntaxTree, out var m)) models[n.SyntaxTree] = m = comp.GetSemanticModel(n.SyntaxTree);
        return m;
    }
    ISymbol Sym(SyntaxNode n) { var i = M(n).GetSymbolInfo(n); return i.Symbol ?? i.CandidateSymbols.FirstOrDefault(); }
    static NotSupportedException Fail(SyntaxNode n, string what) =>
        new($"{n.GetLocation().GetLineSpan().Path}({n.GetLocation().GetLineSpan().StartLinePosition.Line + 1}): cannot translate {what}: {n.ToString().Split('\n')[0]}");

    // ---- names ----
    bool IsSrc(ISymbol s) => s.OriginalDefinition.DeclaringSyntaxReferences.Any(r => srcTrees.Contains(r.SyntaxTree));
    static AttributeData AttrData(ISymbol s, string n) => s?.GetAttributes().FirstOrDefault(a => a.AttributeClass?.Name == n + "Attribute" || a.AttributeClass?.Name == n);
    static bool Has(ISymbol s, string n) => AttrData(s, n) != null;
    static string Attr(ISymbol s, string n) => AttrData(s, n)?.ConstructorArguments.FirstOrDefault().Value as string;
    bool Imported(ITypeSymbol t) => !IsSrc(t) || Has(t, "Imported");
    static string Lower(string n) => n.Length > 0 && char.IsUpper(n[0]) ? char.ToLowerInvariant(n[0]) + n.Substring(1) : n;
    static string Safe(string n) => Reserved.Contains(n) ? "$" + n : n;

    string Name(ISymbol s) {
        if (s is IMethodSymbol { AssociatedSymbol: IPropertySymbol p }) s = p;
        return Attr(s, "ScriptName") ?? (Has(s, "PreserveCase") || Has(s.ContainingType, "PreserveCase") ? s.Name : Lower(s.Name));
    }
    string FullName(INamedTypeSymbol t) {
        var n = Attr(t, "ScriptName") ?? t.Name;
        if (t.ContainingType != null) return FullName(t.ContainingType) + "$" + n;
        var ns = t.ContainingNamespace.IsGlobalNamespace ? "" : t.ContainingNamespace.ToDisplayString();
        return Has(t, "IgnoreNamespace") || ns == "" ? n : ns + "." + n;
    }
    string TypeRef(ITypeSymbol t) => t switch {
        IArrayTypeSymbol => "Array",
        INamedTypeSymbol n when n.TypeKind == TypeKind.Delegate => "Function",
        INamedTypeSymbol n when !Imported(n) => FullName(n),
        INamedTypeSymbol n => Attr(n.OriginalDefinition, "ScriptName") ?? n.Name,
        _ => "Object"
    };
    static string FnName(string full) => full.Replace('.', '_');

    // ---- output ----
    public string Run() {
        var types = srcTrees.SelectMany(t => t.GetRoot().DescendantNodes().OfType<TypeDeclarationSyntax>())
            .Select(d => M(d).GetDeclaredSymbol(d)).Distinct<INamedTypeSymbol>(Eq)
            .Where(t => t.TypeKind is TypeKind.Class or TypeKind.Struct && !Has(t, "Imported")).ToList();
        var ordered = new List<INamedTypeSymbol>();
        void AddBase(INamedTypeSymbol t) {
            if (ordered.Contains(t, Eq)) return;
            if (t.BaseType != null && types.Contains(t.BaseType, Eq)) AddBase(t.BaseType);
            ordered.Add(t);
        }
        types.ForEach(AddBase);
        var sb = new StringBuilder("// belrinia.js: written by stubs/ScriptSharp (stand-in for the Script# compiler) from src/; needs ss.js and jQuery.\n(function () {\n");
        ind = 0;
        foreach (var t in ordered) EmitType(sb, t);
        sb.Append('\n');
        foreach (var t in InitOrder(ordered)) EmitInit(sb, t);
        sb.Append("})();\n");
        return sb.ToString();
    }

    IEnumerable<T> Decls<T>(INamedTypeSymbol t) where T : SyntaxNode =>
        t.DeclaringSyntaxReferences.SelectMany(r => ((TypeDeclarationSyntax)r.GetSyntax()).Members.OfType<T>());

    string Default(ITypeSymbol t) => t.SpecialType switch {
        SpecialType.System_Boolean => "false",
        SpecialType.System_Int32 or SpecialType.System_Double or SpecialType.System_Int64 or SpecialType.System_Single => "0",
        _ => t.TypeKind == TypeKind.Enum ? "0" : "null"
    };

    static string AutoField(string name) => "$" + name;
    static bool IsAuto(PropertyDeclarationSyntax p) => p.AccessorList != null && p.AccessorList.Accessors.All(a => a.Body == null && a.ExpressionBody == null) && !p.Modifiers.Any(SyntaxKind.ExternKeyword) && !p.Modifiers.Any(SyntaxKind.AbstractKeyword);

    // Fields (and auto-property backing fields) of a type: (symbol, script name, declarator initializer)
    IEnumerable<(ISymbol s, string name, ITypeSymbol type, ExpressionSyntax init)> Fields(INamedTypeSymbol t, bool stat) {
        foreach (var m in t.DeclaringSyntaxReferences.SelectMany(r => ((TypeDeclarationSyntax)r.GetSyntax()).Members)) {
            if (m is FieldDeclarationSyntax f && !f.Modifiers.Any(SyntaxKind.ConstKeyword))
                foreach (var v in f.Declaration.Variables) {
                    var s = (IFieldSymbol)M(v).GetDeclaredSymbol(v);
                    if (s.IsStatic == stat) yield return (s, Name(s), s.Type, v.Initializer?.Value);
                }
            if (m is PropertyDeclarationSyntax p && IsAuto(p)) {
                var s = M(p).GetDeclaredSymbol(p);
                if (s.IsStatic == stat) yield return (s, AutoField(Name(s)), s.Type, p.Initializer?.Value);
            }
        }
    }

    void EmitType(StringBuilder sb, INamedTypeSymbol t) {
        var full = FullName(t);
        var fnm = FnName(full);
        var baseT = t.BaseType != null && t.BaseType.SpecialType != SpecialType.System_Object && t.BaseType.SpecialType != SpecialType.System_ValueType ? t.BaseType : null;
        // constructor
        var ctor = Decls<ConstructorDeclarationSyntax>(t).FirstOrDefault(c => !c.Modifiers.Any(SyntaxKind.StaticKeyword) && c.Body != null);
        Fn(null, false);
        var lines = new List<string>();
        foreach (var f in Fields(t, false)) lines.Add($"this.{f.name} = {(f.init != null ? X(f.init).S : Default(f.type))};");
        if (baseT != null && !Imported(baseT)) {
            var ci = ctor?.Initializer;
            var a = ci != null && ci.ThisOrBaseKeyword.IsKind(SyntaxKind.BaseKeyword) ? ci.ArgumentList.Arguments.Select(x => ", " + X(x.Expression, 3).S) : Array.Empty<string>();
            lines.Add($"{TypeRef(baseT)}.call(this{string.Concat(a)});");
        }
        var ctorFn = Func(fnm, ctor?.ParameterList, ctor?.Body, null, true, true, lines, reuse: true);
        sb.Append($"ss.cls(\"{full}\", {ctorFn}{(baseT != null ? ", " + TypeRef(baseT) : "")});\n");
        var seen = new Dictionary<string, SyntaxNode>();
        void Member(SyntaxNode n, bool stat, string name, string code) {
            var key = (stat ? "s:" : "i:") + name;
            if (seen.TryGetValue(key, out var o)) Warnings.Add($"{full}: two members named '{name}' in script ({o.GetLocation().GetLineSpan().StartLinePosition.Line + 1}, {n.GetLocation().GetLineSpan().StartLinePosition.Line + 1})");
            seen[key] = n;
            sb.Append($"{full}{(stat ? "" : ".prototype")}.{name} = {code};\n");
        }
        foreach (var m in t.DeclaringSyntaxReferences.SelectMany(r => ((TypeDeclarationSyntax)r.GetSyntax()).Members)) {
            switch (m) {
                case MethodDeclarationSyntax md when md.Body != null || md.ExpressionBody != null: {
                    var s = M(md).GetDeclaredSymbol(md);
                    var n = Name(s);
                    Member(md, s.IsStatic, n, Func(fnm + "$" + n, md.ParameterList, md.Body, md.ExpressionBody?.Expression, !s.IsStatic, s.ReturnsVoid));
                    break;
                }
                case PropertyDeclarationSyntax pd when !pd.Modifiers.Any(SyntaxKind.ExternKeyword) && !pd.Modifiers.Any(SyntaxKind.AbstractKeyword): {
                    var s = M(pd).GetDeclaredSymbol(pd);
                    var n = Name(s);
                    var self = s.IsStatic ? full : "this";
                    if (pd.ExpressionBody != null)
                        Member(pd, s.IsStatic, "get_" + n, Func(fnm + "$get_" + n, null, null, pd.ExpressionBody.Expression, !s.IsStatic, false));
                    else foreach (var a in pd.AccessorList.Accessors) {
                        var get = a.IsKind(SyntaxKind.GetAccessorDeclaration);
                        var an = (get ? "get_" : "set_") + n;
                        string code;
                        if (IsAuto(pd)) code = get ? $"function {fnm}${an}() {{ return {self}.{AutoField(n)}; }}" : $"function {fnm}${an}(value) {{ {self}.{AutoField(n)} = value; }}";
                        else code = Func(fnm + "$" + an, null, a.Body, a.ExpressionBody?.Expression, !s.IsStatic, !get, null, get ? null : "value");
                        Member(a, s.IsStatic, an, code);
                    }
                    if (IsAuto(pd) && s.IsStatic && pd.Initializer == null) sb.Append($"{full}.{AutoField(n)} = {Default(s.Type)};\n");
                    break;
                }
                case FieldDeclarationSyntax fd when fd.Modifiers.Any(SyntaxKind.StaticKeyword) && !fd.Modifiers.Any(SyntaxKind.ConstKeyword):
                    foreach (var v in fd.Declaration.Variables.Where(v => v.Initializer == null)) {
                        var s = (IFieldSymbol)M(v).GetDeclaredSymbol(v);
                        sb.Append($"{full}.{Name(s)} = {Default(s.Type)};\n");
                    }
                    break;
                case OperatorDeclarationSyntax or ConversionOperatorDeclarationSyntax or IndexerDeclarationSyntax or EventDeclarationSyntax or EventFieldDeclarationSyntax:
                    throw Fail(m, "member kind");
            }
        }
    }

    bool HasInit(INamedTypeSymbol t) => Fields(t, true).Any(f => f.init != null) || Decls<ConstructorDeclarationSyntax>(t).Any(c => c.Modifiers.Any(SyntaxKind.StaticKeyword));

    void EmitInit(StringBuilder sb, INamedTypeSymbol t) {
        var tref = FullName(t);
        Fn(null, false);
        ind = 0;
        foreach (var f in Fields(t, true).Where(f => f.init != null)) {
            var code = X(f.init, 3).S;
            sb.Append(Temps() + $"{tref}.{f.name} = {code};\n");
        }
        foreach (var c in Decls<ConstructorDeclarationSyntax>(t).Where(c => c.Modifiers.Any(SyntaxKind.StaticKeyword)))
            sb.Append($"({Func(FnName(tref) + "$$cctor", null, c.Body, null, false, true)})();\n");
    }
    string Temps() { var s = fn.Temps.Count > 0 ? "var " + string.Join(", ", fn.Temps) + ";\n" : ""; fn.Temps.Clear(); return s; }

    // Static initialization order: each type after the types its initializers (and the src methods they call) use.
    List<INamedTypeSymbol> InitOrder(List<INamedTypeSymbol> types) {
        var res = new List<INamedTypeSymbol>();
        var state = new Dictionary<INamedTypeSymbol, int>(Eq);
        void Visit(INamedTypeSymbol t) {
            if (state.ContainsKey(t)) return;
            state[t] = 1;
            var nodes = Fields(t, true).Where(f => f.init != null).Select(f => (SyntaxNode)f.init)
                .Concat(Decls<ConstructorDeclarationSyntax>(t).Where(c => c.Modifiers.Any(SyntaxKind.StaticKeyword)).Select(c => (SyntaxNode)c.Body)).ToList();
            var seenM = new HashSet<ISymbol>(Eq);
            var deps = new HashSet<INamedTypeSymbol>(Eq);
            for (int i = 0; i < nodes.Count; i++)
                foreach (var n in nodes[i].DescendantNodesAndSelf(x => x is not AnonymousFunctionExpressionSyntax).OfType<SimpleNameSyntax>()) {
                    var s = Sym(n);
                    if (s == null) continue;
                    var ty = (s as INamedTypeSymbol ?? s.ContainingType)?.OriginalDefinition;
                    if (ty != null && types.Contains(ty, Eq) && !Eq.Equals(ty, t)) deps.Add(ty);
                    if (s is IPropertySymbol p) s = p.GetMethod;
                    if (s is IMethodSymbol ms && IsSrc(ms) && seenM.Add(ms.OriginalDefinition))
                        foreach (var r in ms.OriginalDefinition.DeclaringSyntaxReferences) nodes.Add(r.GetSyntax());
                }
            foreach (var d in deps) Visit(d);
            if (HasInit(t)) res.Add(t);
        }
        types.ForEach(Visit);
        return res;
    }

    // ---- functions ----
    void Fn(Fn up, bool lambda) => fn = new Fn { Up = up, Lambda = lambda };

    /// <summary>A function expression: parameters, body (block or expression), prologue lines.</summary>
    string Func(string name, BaseParameterListSyntax ps, BlockSyntax body, ExpressionSyntax expr, bool inst, bool isVoid,
                List<string> pro = null, string extraParam = null, bool reuse = false) {
        var saved = fn; var savedInd = ind;
        if (!reuse) Fn(null, false);
        ind++;
        var names = ps?.Parameters.Select(p => Safe(p.Identifier.Text)).ToList() ?? new List<string>();
        if (extraParam != null) names.Add(extraParam);
        var pad = new string(' ', ind * 4);
        var b = new StringBuilder();
        if (pro != null) foreach (var l in pro) b.Append(pad + l + "\n");
        if (ps != null) for (int i = 0; i < ps.Parameters.Count; i++)
            if (ps.Parameters[i].Modifiers.Any(SyntaxKind.ParamsKeyword)) b.Append($"{pad}{names[i]} = Array.prototype.slice.call(arguments, {i});\n");
        if (body != null) foreach (var s in body.Statements) Stmt(b, s);
        else if (expr != null) b.Append(pad + (isVoid ? "" : "return ") + X(expr).S + ";\n");
        var head = new StringBuilder();
        if (fn.UsesThis) head.Append(pad + "var $this = this;\n");
        if (fn.Temps.Count > 0) head.Append(pad + "var " + string.Join(", ", fn.Temps) + ";\n");
        var code = $"function{(name != null ? " " + name : "")}({string.Join(", ", names)}) {{" + (head.Length + b.Length > 0 ? "\n" + head + b + new string(' ', (ind - 1) * 4) : " ") + "}";
        fn = saved; ind = savedInd;
        return code;
    }

    string Lambda(AnonymousFunctionExpressionSyntax l) {
        var ms = Sym(l) as IMethodSymbol;
        var saved = fn;
        Fn(saved, true);
        var ps = l switch {
            SimpleLambdaExpressionSyntax s => SyntaxFactory.ParameterList(SyntaxFactory.SingletonSeparatedList(s.Parameter)),
            ParenthesizedLambdaExpressionSyntax p => p.ParameterList,
            AnonymousMethodExpressionSyntax a => (BaseParameterListSyntax)a.ParameterList,
            _ => null
        };
        var code = Func(null, ps, l.Block, l.ExpressionBody, false, ms?.ReturnsVoid ?? true, reuse: true);
        fn = saved;
        return code;
    }

    string This() {
        if (!fn.Lambda) return "this";
        fn.Root.UsesThis = true;
        return "$this";
    }
    string Temp() {
        var r = fn.Root;
        var n = "$t" + (++r.Count);
        fn.Temps.Add(n);
        return n;
    }

    // ---- statements ----
    string Pad => new string(' ', ind * 4);

    void Body(StringBuilder b, StatementSyntax s) {
        ind++;
        if (s is BlockSyntax bl) foreach (var x in bl.Statements) Stmt(b, x); else Stmt(b, s);
        ind--;
    }

    void Stmt(StringBuilder b, StatementSyntax s) {
        var p = Pad;
        switch (s) {
            case BlockSyntax bl:
                b.Append(p + "{\n"); Body(b, bl); b.Append(p + "}\n"); break;
            case EmptyStatementSyntax: break;
            case LocalDeclarationStatementSyntax ld:
                if (ld.IsConst) break;
                b.Append(p + "var " + Vars(ld.Declaration) + ";\n"); break;
            case ExpressionStatementSyntax es:
                if (es.Expression is InvocationExpressionSyntax inv && IsLiteral(inv)) {
                    var lit = Literal(inv).TrimEnd();
                    b.Append(p + lit + (lit.EndsWith(";") || lit.EndsWith("}") ? "" : ";") + "\n");
                } else b.Append(p + X(es.Expression, 0).S + ";\n");
                break;
            case ReturnStatementSyntax r:
                b.Append(p + "return" + (r.Expression != null ? " " + X(r.Expression, 0).S : "") + ";\n"); break;
            case IfStatementSyntax ifs: {
                b.Append(p + "if (" + X(ifs.Condition, 0).S + ") {\n");
                Body(b, ifs.Statement);
                var e = ifs.Else;
                while (e != null) {
                    if (e.Statement is IfStatementSyntax ei) {
                        b.Append(p + "} else if (" + X(ei.Condition, 0).S + ") {\n");
                        Body(b, ei.Statement);
                        e = ei.Else;
                    } else { b.Append(p + "} else {\n"); Body(b, e.Statement); e = null; }
                }
                b.Append(p + "}\n");
                break;
            }
            case WhileStatementSyntax w:
                b.Append(p + "while (" + X(w.Condition, 0).S + ") {\n"); Body(b, w.Statement); b.Append(p + "}\n"); break;
            case DoStatementSyntax d:
                b.Append(p + "do {\n"); Body(b, d.Statement); b.Append(p + "} while (" + X(d.Condition, 0).S + ");\n"); break;
            case ForStatementSyntax f: {
                var init = f.Declaration != null ? "var " + Vars(f.Declaration) : string.Join(", ", f.Initializers.Select(x => X(x, 3).S));
                b.Append(p + $"for ({init}; {(f.Condition != null ? X(f.Condition, 0).S : "")}; {string.Join(", ", f.Incrementors.Select(x => X(x, 3).S))}) {{\n");
                Body(b, f.Statement); b.Append(p + "}\n");
                break;
            }
            case ForEachStatementSyntax fe: {
                var info = M(fe).GetForEachStatementInfo(fe);
                var ev = Safe(fe.Identifier.Text);
                var coll = X(fe.Expression, 3).S;
                var n = ++fn.Root.Count;
                if (info.ElementType is INamedTypeSymbol { Name: "KeyValuePair" } || M(fe).GetTypeInfo(fe.Type).Type?.Name == "KeyValuePair") {
                    var d = Regex.IsMatch(coll, @"^[\w$.]+$") ? coll : "$d" + n;
                    if (d != coll) b.Append(p + $"var {d} = {coll};\n");
                    b.Append(p + $"for (var $k{n} in {d}) {{\n{p}    var {ev} = {{ key: $k{n}, value: {d}[$k{n}] }};\n");
                } else
                    b.Append(p + $"for (var $i{n} = 0, $a{n} = {coll}; $i{n} < $a{n}.length; $i{n}++) {{\n{p}    var {ev} = $a{n}[$i{n}];\n");
                Body(b, fe.Statement); b.Append(p + "}\n");
                break;
            }
            case BreakStatementSyntax: b.Append(p + "break;\n"); break;
            case ContinueStatementSyntax: b.Append(p + "continue;\n"); break;
            case ThrowStatementSyntax t:
                b.Append(p + "throw " + (t.Expression != null ? X(t.Expression, 0).S : CatchVar(t) ?? throw Fail(t, "rethrow")) + ";\n"); break;
            case TryStatementSyntax tr: {
                b.Append(p + "try {\n"); Body(b, tr.Block);
                if (tr.Catches.Count > 1) Warnings.Add("only the first catch clause is kept: " + tr.GetLocation().GetLineSpan());
                var c = tr.Catches.FirstOrDefault();
                if (c != null) {
                    var v = c.Declaration != null && !c.Declaration.Identifier.IsKind(SyntaxKind.None) ? Safe(c.Declaration.Identifier.Text) : "$e";
                    b.Append(p + $"}} catch ({v}) {{\n"); Body(b, c.Block);
                }
                if (tr.Finally != null) { b.Append(p + "} finally {\n"); Body(b, tr.Finally.Block); }
                b.Append(p + "}\n");
                break;
            }
            case SwitchStatementSyntax sw: {
                b.Append(p + "switch (" + X(sw.Expression, 0).S + ") {\n");
                foreach (var sec in sw.Sections) {
                    foreach (var l in sec.Labels)
                        b.Append(p + (l is CaseSwitchLabelSyntax cl ? "case " + X(cl.Value, 0).S + ":" : l is DefaultSwitchLabelSyntax ? "default:" : throw Fail(l, "switch label")) + "\n");
                    foreach (var st in sec.Statements) Body(b, st);
                }
                b.Append(p + "}\n");
                break;
            }
            default: throw Fail(s, "statement");
        }
    }

    static string CatchVar(SyntaxNode n) {
        var c = n.Ancestors().OfType<CatchClauseSyntax>().FirstOrDefault();
        return c == null ? null : c.Declaration != null && !c.Declaration.Identifier.IsKind(SyntaxKind.None) ? Safe(c.Declaration.Identifier.Text) : "$e";
    }

    string Vars(VariableDeclarationSyntax d) =>
        string.Join(", ", d.Variables.Select(v => Safe(v.Identifier.Text) + (v.Initializer != null ? " = " + X(v.Initializer.Value, 3).S : "")));

    // ---- expressions ----
    static string W(E e, int need) => e.P < need ? "(" + e.S + ")" : e.S;
    E X(ExpressionSyntax e) => X(e, 0, true);
    E X(ExpressionSyntax e, int need) => new(W(X(e, need, true), need), 20);

    E X(ExpressionSyntax e, int need, bool _) {
        var m = M(e);
        switch (e) {
            case ParenthesizedExpressionSyntax pe: return X(pe.Expression, 0, true);
            case IdentifierNameSyntax or GenericNameSyntax or MemberAccessExpressionSyntax or QualifiedNameSyntax:
                return Access(e);
        }
        var cv = m.GetConstantValue(e);
        if (cv.HasValue) return Const(cv.Value);
        switch (e) {
            case LiteralExpressionSyntax: return Const(m.GetConstantValue(e).Value);
            case ThisExpressionSyntax: return new(This(), 20);
            case CastExpressionSyntax c: {
                var to = m.GetTypeInfo(c).Type;
                var from = m.GetTypeInfo(c.Expression).Type;
                var inner = X(c.Expression, 0, true);
                if (to != null && from != null && IsIntegral(to) && from.SpecialType is SpecialType.System_Double or SpecialType.System_Single
                    && !(c.Expression is InvocationExpressionSyntax ci && Sym(ci)?.ContainingType?.Name == "Math"))
                    return new("Math.trunc(" + inner.S + ")", 20);
                return inner;
            }
            case InvocationExpressionSyntax inv: return Invoke(inv);
            case ElementAccessExpressionSyntax ea:
                return new(W(X(ea.Expression, 20, true), 20) + "[" + X(ea.ArgumentList.Arguments[0].Expression, 0).S + "]", 20);
            case AssignmentExpressionSyntax a: return Assign(a);
            case BinaryExpressionSyntax b: return Binary(b);
            case PrefixUnaryExpressionSyntax u: {
                var op = u.OperatorToken.Text;
                if ((op == "++" || op == "--") && Sym(u.Operand) is IPropertySymbol ps && IsSrcProp(ps)) throw Fail(u, "++/-- on a property");
                var o = X(u.Operand, 16, true);
                return new(op + ("+-".Contains(op[0]) && W(o, 16).StartsWith(op[0]) ? " " : "") + W(o, 16), 16);
            }
            case PostfixUnaryExpressionSyntax u: {
                if (Sym(u.Operand) is IPropertySymbol ps && IsSrcProp(ps)) throw Fail(u, "++/-- on a property");
                return new(W(X(u.Operand, 17, true), 17) + u.OperatorToken.Text, 16);
            }
            case ConditionalExpressionSyntax c:
                return new(W(X(c.Condition, 5, true), 5) + " ? " + W(X(c.WhenTrue, 3, true), 3) + " : " + W(X(c.WhenFalse, 3, true), 3), 4);
            case AnonymousFunctionExpressionSyntax l: return new(Lambda(l), 20);
            case ObjectCreationExpressionSyntax oc: return New(oc);
            case AnonymousObjectCreationExpressionSyntax ao:
                return new("{ " + string.Join(", ", ao.Initializers.Select(i => Key(i.NameEquals?.Name.Identifier.Text ?? ((ISymbol)Sym(i.Expression)).Name) + ": " + X(i.Expression, 3).S)) + " }", 20);
            case ArrayCreationExpressionSyntax ac:
                if (ac.Initializer != null) return Arr(ac.Initializer);
                return new("new Array(" + X(ac.Type.RankSpecifiers[0].Sizes[0], 3).S + ")", 20);
            case ImplicitArrayCreationExpressionSyntax ia: return Arr(ia.Initializer);
            case InitializerExpressionSyntax ie when ie.IsKind(SyntaxKind.ArrayInitializerExpression): return Arr(ie);
            case TypeOfExpressionSyntax t: return new(TypeRef(m.GetTypeInfo(t.Type).Type), 20);
            case DefaultExpressionSyntax d: return new(Default(m.GetTypeInfo(d.Type).Type), 20);
        }
        throw Fail(e, "expression " + e.Kind());
    }

    static bool IsIntegral(ITypeSymbol t) => t.SpecialType is SpecialType.System_Int32 or SpecialType.System_Int64 or SpecialType.System_Int16 or SpecialType.System_Byte or SpecialType.System_UInt32;

    E Arr(InitializerExpressionSyntax i) => new("[" + string.Join(", ", i.Expressions.Select(x => X(x, 3).S)) + "]", 20);

    static string Key(string k) => Regex.IsMatch(k, @"^[A-Za-z_$][\w$]*$") ? k : Str(k);
    static string Str(string s) {
        var b = new StringBuilder("\"");
        foreach (var c in s)
            b.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t",
                _ => c < ' ' || c == '\u2028' || c == '\u2029' ? $"\\u{(int)c:x4}" : c.ToString() });
        return b.Append('"').ToString();
    }
    static E Const(object v) => v switch {
        null => new("null", 20),
        bool b => new(b ? "true" : "false", 20),
        string s => new(Str(s), 20),
        char c => new(Str(c.ToString()), 20),
        double d => Num(d.ToString("R", CultureInfo.InvariantCulture)),
        float f => Num(f.ToString("R", CultureInfo.InvariantCulture)),
        _ => Num(Convert.ToString(v, CultureInfo.InvariantCulture))
    };
    static E Num(string s) => new(s, s.StartsWith("-") ? 16 : 19);

    bool IsSrcProp(IPropertySymbol p) => !p.IsIndexer && !Imported(p.ContainingType) && IsSrc(p);

    /// <summary>The receiver of a member: the type for statics, else the expression before the dot, or this.</summary>
    string Recv(ExpressionSyntax e, ISymbol s) {
        if (s.IsStatic) return TypeRef(s.ContainingType);
        if (e is MemberAccessExpressionSyntax ma) {
            if (ma.Expression is BaseExpressionSyntax) return This();
            return W(X(ma.Expression, 20, true), 20);
        }
        return This();
    }

    E Access(ExpressionSyntax e) {
        var s = Sym(e);
        var m = M(e);
        switch (s) {
            case ITypeSymbol t: return new(TypeRef(t), 20);
            case ILocalSymbol l:
                if (l.IsConst) return Const(l.ConstantValue);
                return new(Safe(l.Name), 20);
            case IParameterSymbol p: return new(Safe(p.Name), 20);
            case IFieldSymbol f:
                if (f.ContainingType.TypeKind == TypeKind.Enum && !IsSrc(f)) return new(Str(Name(f)), 20);
                if (f.HasConstantValue) return Const(f.ConstantValue);
                return new(Recv(e, f) + "." + Name(f), 20);
            case IPropertySymbol p: {
                if (IsSrcProp(p)) return new(Recv(e, p) + ".get_" + Name(p) + "()", 20);
                var tpl = Attr(p, "ScriptTemplate") ?? Attr(p.GetMethod, "ScriptTemplate");
                if (tpl != null) return Template(tpl, p.IsStatic ? null : Recv(e, p), new List<E>());
                return new(Recv(e, p) + "." + Name(p), 20);
            }
            case IMethodSymbol ms: // method group as a delegate
                if (ms.IsStatic) return new(TypeRef(ms.ContainingType) + "." + Name(ms), 20);
                return new($"ss.bind({Recv(e, ms)}, \"{Name(ms)}\")", 20);
        }
        throw Fail(e, "name");
    }

    List<E> Args(ArgumentListSyntax a) => a.Arguments.Select(x => {
        if (x.NameColon != null || !x.RefKindKeyword.IsKind(SyntaxKind.None)) throw Fail(x, "named or ref argument");
        return X(x.Expression, 0, true);
    }).ToList();
    static string Join(List<E> a) => string.Join(", ", a.Select(x => W(x, 3)));

    bool IsLiteral(InvocationExpressionSyntax inv) => Sym(inv) is IMethodSymbol { Name: "Literal", ContainingType.Name: "Script" } ms && !IsSrc(ms);

    string Literal(InvocationExpressionSyntax inv) {
        var fmt = (string)M(inv).GetConstantValue(inv.ArgumentList.Arguments[0].Expression).Value
            ?? throw Fail(inv, "Script.Literal with a non-constant format");
        var args = inv.ArgumentList.Arguments.Skip(1).Select(a => X(a.Expression, 0, true)).ToList();
        return Subst(fmt, args, null, true);
    }

    /// <summary>Fills {n} (argument n), {this}, {*SEP}; with literal=true also unescapes {{ and }}.</summary>
    static string Subst(string t, List<E> args, string recv, bool literal) {
        var b = new StringBuilder();
        for (int i = 0; i < t.Length; i++) {
            if (literal && i + 1 < t.Length && (t[i] == '{' && t[i + 1] == '{' || t[i] == '}' && t[i + 1] == '}')) { b.Append(t[i]); i++; continue; }
            var mt = t[i] == '{' ? Regex.Match(t.Substring(i), @"^\{(this|\d+|\*[^}]*)\}") : Match.Empty;
            if (!mt.Success) { b.Append(t[i]); continue; }
            var k = mt.Groups[1].Value;
            var end = i + mt.Length;
            var before = b.ToString().TrimEnd();
            var inList = (before.EndsWith("(") || before.EndsWith(",")) && end < t.Length && (t[end] == ')' || t[end] == ',');
            int need = inList ? 3 : 20;
            if (k == "this") b.Append(recv);
            else if (k[0] == '*') b.Append(string.Join(k.Substring(1), args.Select(a => W(a, k == "*, " ? 3 : 20))));
            else { var n = int.Parse(k); b.Append(n < args.Count ? W(args[n], need) : "undefined"); }
            i = end - 1;
        }
        return b.ToString();
    }

    static E Template(string t, string recv, List<E> args) {
        var s = Subst(t, args, recv, false);
        return new(s, t.StartsWith("typeof") || t.StartsWith("delete") || t.StartsWith("!") ? 16 : Primary(s) ? 20 : 2);
    }

    /// <summary>True for script that needs no parentheses anywhere: a name, string, (…) or […] and its member, call, index chain.</summary>
    static bool Primary(string s) {
        if (s.StartsWith("typeof") || s.StartsWith("delete") || Regex.IsMatch(s, @"^[\d.]+$")) return false;
        int i = s.StartsWith("new ") ? 4 : 0;
        for (bool head = true; i < s.Length; head = false) {
            var c = s[i];
            if (c == '(' || c == '[' || head && (c == '"' || c == '\'')) { var j = Close(s, i); if (j < 0) return false; i = j + 1; }
            else if ((head || c == '.') && Regex.Match(s.Substring(i), @"^\.?[\w$]+") is { Success: true } d) i += d.Length;
            else return false;
        }
        return i > 0;
    }
    static int Close(string s, int i) {
        int depth = 0; char q = '\0';
        for (; i < s.Length; i++) {
            var c = s[i];
            if (q != 0) { if (c == '\\') i++; else if (c == q) { q = '\0'; if (depth == 0) return i; } }
            else if (c == '\'' || c == '"') q = c;
            else if (c == '(' || c == '[') depth++;
            else if ((c == ')' || c == ']') && --depth == 0) return i;
        }
        return -1;
    }

    E Invoke(InvocationExpressionSyntax inv) {
        var ms = Sym(inv) as IMethodSymbol ?? throw Fail(inv, "call");
        if (IsLiteral(inv)) {
            var s = Literal(inv).Trim().TrimEnd(';').TrimEnd();
            return new(s, Primary(s) ? 20 : 2);
        }
        var args = Args(inv.ArgumentList);
        if (ms.MethodKind == MethodKind.DelegateInvoke)
            return new(W(X(inv.Expression, 20, true), 20) + "(" + Join(args) + ")", 20);
        var tpl = Attr(ms.OriginalDefinition, "ScriptTemplate");
        string recv = ms.IsStatic ? null : Recv(inv.Expression, ms);
        if (tpl != null) return Template(tpl, recv, args);
        if (inv.Expression is MemberAccessExpressionSyntax { Expression: BaseExpressionSyntax })
            return new($"{TypeRef(ms.ContainingType)}.prototype.{Name(ms)}.call({string.Join(", ", args.Select(a => W(a, 3)).Prepend(This()))})", 20);
        return new((ms.IsStatic ? TypeRef(ms.ContainingType) : recv) + "." + Name(ms) + "(" + Join(args) + ")", 20);
    }

    E New(ObjectCreationExpressionSyntax oc) {
        var m = M(oc);
        var t = (INamedTypeSymbol)m.GetTypeInfo(oc).Type;
        var args = oc.ArgumentList?.Arguments ?? default;
        if (t.TypeKind == TypeKind.Delegate) return X(args[0].Expression, 0, true);
        var ctor = Sym(oc) as IMethodSymbol;
        var tpl = ctor != null ? Attr(ctor.OriginalDefinition, "ScriptTemplate") : null;
        var tref = TypeRef(t);
        if (tpl != null && oc.Initializer == null) return Template(tpl, null, Args(oc.ArgumentList));
        if (Imported(t) && tref == "Object") {
            var kv = new List<string>();
            for (int i = 0; i + 1 < args.Count; i += 2) {
                var k = m.GetConstantValue(args[i].Expression);
                if (!(k.Value is string ks)) throw Fail(args[i], "object literal key that is not a constant string");
                kv.Add(Key(ks) + ": " + X(args[i + 1].Expression, 3).S);
            }
            foreach (var a in oc.Initializer?.Expressions ?? default) {
                if (a is not AssignmentExpressionSyntax ae) throw Fail(a, "initializer");
                kv.Add(Key(Name(Sym(ae.Left))) + ": " + X(ae.Right, 3).S);
            }
            return new(kv.Count == 0 ? "{}" : "{ " + string.Join(", ", kv) + " }", 20);
        }
        if (Imported(t) && tref == "Array" && args.Count == 0 && oc.Initializer == null) return new("[]", 20);
        var code = "new " + tref + "(" + (oc.ArgumentList != null ? Join(Args(oc.ArgumentList)) : "") + ")";
        if (oc.Initializer == null || oc.Initializer.Expressions.Count == 0) return new(code, 20);
        if (oc.Initializer.IsKind(SyntaxKind.CollectionInitializerExpression)) throw Fail(oc, "collection initializer");
        var tmp = Temp();
        var parts = new List<string> { tmp + " = " + code };
        foreach (var a in oc.Initializer.Expressions) {
            if (a is not AssignmentExpressionSyntax ae) throw Fail(a, "initializer");
            parts.Add(SetMember(Sym(ae.Left), tmp, X(ae.Right, 3).S));
        }
        parts.Add(tmp);
        return new("(" + string.Join(", ", parts) + ")", 20);
    }

    string SetMember(ISymbol s, string recv, string value) =>
        s is IPropertySymbol p && IsSrcProp(p) ? $"{recv}.set_{Name(p)}({value})" : $"{recv}.{Name(s)} = {value}";

    E Assign(AssignmentExpressionSyntax a) {
        var s = Sym(a.Left);
        if (s is IPropertySymbol p && IsSrcProp(p)) {
            var recv = Recv(a.Left, p);
            var v = X(a.Right, 3, true);
            if (!a.IsKind(SyntaxKind.SimpleAssignmentExpression)) {
                var op = a.OperatorToken.Text.TrimEnd('=');
                v = new($"{recv}.get_{Name(p)}() {op} {W(v, Prec(op) + 1)}", Prec(op));
            }
            if (a.Parent is not ExpressionStatementSyntax) Warnings.Add("value of a property assignment is not kept: " + a);
            return new($"{recv}.set_{Name(p)}({W(v, 3)})", 20);
        }
        if (a.IsKind(SyntaxKind.CoalesceAssignmentExpression)) throw Fail(a, "??=");
        return new(W(X(a.Left, 20, true), 20) + " " + a.OperatorToken.Text + " " + W(X(a.Right, 3, true), 3), 3);
    }

    static int Prec(string op) => op switch {
        "*" or "/" or "%" => 14, "+" or "-" => 13, "<<" or ">>" => 12, "<" or ">" or "<=" or ">=" or "instanceof" or "in" => 11,
        "==" or "!=" or "===" or "!==" => 10, "&" => 9, "^" => 8, "|" => 7, "&&" => 6, "||" => 5, _ => 2
    };

    E Binary(BinaryExpressionSyntax b) {
        var m = M(b);
        var op = b.OperatorToken.Text;
        switch (b.Kind()) {
            case SyntaxKind.AsExpression: return X(b.Left, 0, true);
            case SyntaxKind.IsExpression: {
                var t = m.GetTypeInfo(b.Right).Type;
                var l = X(b.Left, 16, true);
                if (t.SpecialType == SpecialType.System_String) return new("typeof " + W(l, 16) + " === \"string\"", 10);
                return new(W(l, 11) + " instanceof " + TypeRef(t), 11);
            }
            case SyntaxKind.CoalesceExpression: {
                var l = X(b.Left, 0, true);
                var r = W(X(b.Right, 3, true), 3);
                if (Regex.IsMatch(l.S, @"^[\w$.]+$")) return new($"({l.S} != null ? {l.S} : {r})", 20);
                var tmp = Temp();
                return new($"(({tmp} = {W(l, 3)}) != null ? {tmp} : {r})", 20);
            }
            case SyntaxKind.EqualsExpression or SyntaxKind.NotEqualsExpression:
                var isNull = m.GetConstantValue(b.Left) is { HasValue: true, Value: null } || m.GetConstantValue(b.Right) is { HasValue: true, Value: null };
                if (!isNull) op += "=";
                break;
        }
        var p = Prec(op);
        if (p == 2) throw Fail(b, "operator " + op);
        return new(W(X(b.Left, p, true), p) + " " + op + " " + W(X(b.Right, p + 1, true), p + 1), p);
    }
}
