// A plain stand-in for the Godot engine's C# source generators: for each class that derives from
// Godot.GodotObject it writes the nested SignalName and MethodName classes and, for each [Signal]
// delegate FooEventHandler, a Foo event connected to the signal of that name.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

[Generator]
public sealed class SignalGenerator : IIncrementalGenerator
{
    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var classes = context.SyntaxProvider.CreateSyntaxProvider(
                (node, _) => node is ClassDeclarationSyntax c && c.Modifiers.Any(m => m.Text == "partial"),
                (ctx, _) => ctx.SemanticModel.GetDeclaredSymbol((ClassDeclarationSyntax)ctx.Node) as INamedTypeSymbol)
            .Where(s => s != null && DerivesFromGodotObject(s))
            .Collect();
        context.RegisterSourceOutput(classes, (spc, symbols) =>
        {
            foreach (var type in symbols.Distinct<INamedTypeSymbol>(SymbolEqualityComparer.Default))
                spc.AddSource(type.ToDisplayString().Replace('<', '_').Replace('>', '_') + ".g.cs", Generate(type));
        });
    }

    private static bool DerivesFromGodotObject(INamedTypeSymbol type)
    {
        for (var t = type.BaseType; t != null; t = t.BaseType)
            if (t.ToDisplayString() == "Godot.GodotObject") return true;
        return false;
    }

    private static string Generate(INamedTypeSymbol type)
    {
        string baseName = "global::" + type.BaseType.ToDisplayString();
        var signals = type.GetTypeMembers()
            .Where(d => d.TypeKind == TypeKind.Delegate && d.Name.EndsWith("EventHandler")
                        && d.GetAttributes().Any(a => a.AttributeClass?.Name == "SignalAttribute"))
            .ToList();
        var methods = type.GetMembers().OfType<IMethodSymbol>()
            .Where(m => m.MethodKind == MethodKind.Ordinary).Select(m => m.Name).Distinct().ToList();

        var sb = new StringBuilder("#pragma warning disable\nusing Godot;\n");
        if (!type.ContainingNamespace.IsGlobalNamespace)
            sb.Append("namespace ").Append(type.ContainingNamespace.ToDisplayString()).Append(";\n");
        sb.Append("partial class ").Append(type.Name).Append("\n{\n");
        sb.Append("    public new class MethodName : ").Append(baseName).Append(".MethodName\n    {\n");
        foreach (var m in methods)
            sb.Append("        public new static readonly global::Godot.StringName ").Append(m).Append(" = \"").Append(m).Append("\";\n");
        sb.Append("    }\n");
        sb.Append("    public new class SignalName : ").Append(baseName).Append(".SignalName\n    {\n");
        foreach (var s in signals)
        {
            string name = s.Name.Substring(0, s.Name.Length - "EventHandler".Length);
            sb.Append("        public new static readonly global::Godot.StringName ").Append(name).Append(" = \"").Append(name).Append("\";\n");
        }
        sb.Append("    }\n");
        foreach (var s in signals)
        {
            string name = s.Name.Substring(0, s.Name.Length - "EventHandler".Length);
            sb.Append("    public event ").Append(s.Name).Append(' ').Append(name)
              .Append(" { add => Connect(SignalName.").Append(name).Append(", global::Godot.Callable.From((global::System.Delegate)value));")
              .Append(" remove => Disconnect(SignalName.").Append(name).Append(", global::Godot.Callable.From((global::System.Delegate)value)); }\n");
        }
        sb.Append("}\n");
        return sb.ToString();
    }
}
