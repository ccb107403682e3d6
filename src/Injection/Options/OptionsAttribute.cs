/*
 * Reads one AddOptions attribute and writes the service.Configure call for it. SetProperty fills
 * Key from a positional string literal, and fills Name or OptionsType from named arguments. Build
 * then picks the options type, validates it, and emits the call with an optional name and either a
 * configuration section or the whole configuration.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using DalviVex.Injection.Base;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;

namespace DalviVex.Injection.Options;

public class OptionsAttribute(TransformData data) : AttributeBase<OptionsClassUnit>(data)
{
    private SyntaxNode? optionsTypeNode;

    protected override OptionsClassUnit GetTarget()
    {
        // Ancestors(true) starts at the attribute itself, so the nearest enclosing class becomes
        // the target.
        foreach (var item in AttributeSyntax.Ancestors(true))
        {
            if (item is ClassDeclarationSyntax node)
            {
                return new OptionsClassUnit(data, node);
            }
        }
        throw new Exception($"找不到类型或构造函数: {data.SyntaxTree}");
    }

    public override string GroupKey
    {
        get
        {
            return Target.Type.ToDisplayString();
        }
    }

    /// <summary>
    /// sectionKey
    /// </summary>
    public string? Key { get; private set; }
    /// <summary>
    /// 选项的名称
    /// </summary>
    public string? Name { get; private set; }

    public INamedTypeSymbol? OptionsType { get; private set; }

    protected override void SetProperty(SeparatedSyntaxList<AttributeArgumentSyntax> arguments)
    {
        // The generic argument's syntax is kept as the error location by default; a Type =
        // typeof(...) argument replaces it.
        optionsTypeNode = GenericArgumentTypeSyntax;
        if (arguments.Count == 0) return;

        foreach (var node in arguments)
        {
            SetArgument(node);
        }
    }

    private void SetArgument(AttributeArgumentSyntax node)
    {
        if (node.NameEquals == null)
        {
            SetArgument(node.Expression);
        }
        else
        {
            SetProperty(node);
        }
    }

    private void SetArgument(ExpressionSyntax exp)
    {
        var value = data.GetConstantStringValue(exp);
        // Only a non-empty string literal sets Key; a const or nameof expression is skipped even
        // when constant, and a later literal overwrites an earlier one.
        if (exp.Kind() == SyntaxKind.StringLiteralExpression && value != null && value.Length > 0)
        {
            Key = value;
        }
    }

    private void SetProperty(AttributeArgumentSyntax node)
    {
        var name = node.NameEquals;
        if (name == null) return;
        var propertyName = name.Name.Identifier.Text;
        var propertyValue = node.Expression;
        var constantValue = data.GetConstantValue(propertyValue);
        // A null constant formats as an empty string, which Build then treats as no name.
        var propertyValueString = $"{constantValue}";
        switch (propertyName)
        {
            case nameof(Name):
                Name = propertyValueString;
                break;
            case nameof(Type):
                SetOptionsType(propertyValue);
                break;
            default:
                // Any named argument other than Name or Type throws.
                throw new NotImplementedException($"待补充'{propertyName}'");
        }
    }

    private void SetOptionsType(ExpressionSyntax exp)
    {
        if (exp is not TypeOfExpressionSyntax typeOf) return;
        OptionsType = data.GetTypeSymbol(typeOf.Type) as INamedTypeSymbol;
        this.optionsTypeNode = typeOf.Type;
    }

    private INamedTypeSymbol GetTypeSymbol()
    {
        // Priority goes to the generic argument of AddOptions<T>, then Type = typeof(...), then
        // the annotated class.
        return GenericArgument ?? OptionsType ?? Target.Type;
    }

    internal override void Build(IndentedTextWriter writer)
    {
        var typeSymbol = GetTypeSymbol() ?? throw new Exception("不应为空");
        Error.CheckInstanceType(typeSymbol, data.Compilation, optionsTypeNode ?? data.SyntaxNode);
        writer.WriteLine("// " + AttributeSyntax.GetFileLineInfo(Base.GeneratorBase.project_dir));

        var parameters = new List<string>();

        // Example: [AddOptions("Db", Name = "main")] on DbOptions emits
        // service.Configure<DbOptions>("main", config.GetSection("Db")); with no arguments it
        // emits service.Configure<DbOptions>(config).
        if (Name != null && Name.Length > 0)
        {
            parameters.Add($"\"{Name}\"");
        }

        if (Key != null && Key.Length > 0)
        {
            parameters.Add($"config.GetSection(\"{Key}\")");
        }
        else
        {
            parameters.Add($"config");
        }

        writer.WriteLine($"service.Configure<{typeSymbol}>({parameters.JoinString(", ")});");
    }
}
