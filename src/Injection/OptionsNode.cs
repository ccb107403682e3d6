/*
 * Turns an AddOptionsAttribute usage into a service.Configure<T> call that binds configuration to
 * an options type. Arguments are read during base construction: a positional string literal
 * becomes the configuration section key, and the named arguments Name and Type set the options
 * name and an explicit type. Build then picks the options type, checks it and writes the call. For
 * example, [AddOptions<SmtpOptions>("Smtp", Name = "main")] gives
 * service.Configure<SmtpOptions>("main", config.GetSection("Smtp"));.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.CodeDom.Compiler;

namespace DalviVex.Injection
{
    internal class OptionsNode : AttributeBase
    {
        private readonly Compilation compilation;
        private SyntaxNode optionsTypeNode;
        protected override string TargetType => "DalviVex.AddOptionsAttribute<TOptions>";
        public OptionsNode(TransformData data) : base(data) => compilation = data.Compilation;
        public string Key { get; private set; }
        public string Name { get; private set; }
        public INamedTypeSymbol OptionsType { get; private set; }
        protected override void SetProperty(SeparatedSyntaxList<AttributeArgumentSyntax> arguments)
        {
            // This is only assigned when the attribute has arguments; otherwise Build reports
            // errors at the attribute node itself.
            optionsTypeNode = genericArgument?.Node;
            if (arguments.Count == 0)
            {
                return;
            }
            foreach (var item in arguments)
            {
                SetArgument(item);
            }
        }
        private void SetArgument(AttributeArgumentSyntax node)
        {
            if (node.NameEquals is null)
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
            // The kind check means only literal text counts, so a constant field or a nameof
            // expression is ignored. When there are several literals, the last one wins.
            if (exp.Kind() == SyntaxKind.StringLiteralExpression && value is { Length: > 0 })
            {
                Key = value;
            }
        }
        private void SetProperty(AttributeArgumentSyntax node)
        {
            if (node.NameEquals is not { } name)
            {
                return;
            }
            var propertyName = name.Name.Identifier.Text;
            var exp = node.Expression;
            var constValue = data.GetConstantValue(exp);
            // A null constant formats as an empty string, and the Name is then left out of the
            // generated call.
            var text = $"{constValue}";
            switch (propertyName)
            {
                case "Name":
                    Name = text;
                    break;
                case "Type":
                    SetOptionsType(exp);
                    break;
                default:
                    // This exception is caught by the base constructor, stored in Exception and
                    // rethrown from BuildCode.
                    throw new NotImplementedException($"待补充'{propertyName}'");
            }
        }

        private void SetOptionsType(ExpressionSyntax exp)
        {
            if (exp is not TypeOfExpressionSyntax typeOf)
            {
                return;
            }
            OptionsType = data.GetTypeSymbol(typeOf.Type) as INamedTypeSymbol;
            optionsTypeNode = typeOf.Type;
        }
        private INamedTypeSymbol GetTypeSymbol()
        {
            // Precedence runs from the generic type argument, to Type = typeof(...), to the
            // annotated class or the constructor's class.
            return genericArgument?.GetNamedTypeSymbol() ??
                OptionsType ??
                targetType?.GetNamedTypeSymbol();
        }
        protected override void Build(IndentedTextWriter tw)
        {
            var symbol = GetTypeSymbol() ?? throw new Exception("不应为空");
            Error.CheckInstanceType(symbol, compilation, optionsTypeNode ?? Node);
            tw.WriteLine($"// {Extends.GetFileLineInfo(Node, Generator.project_dir)}");
            List<string> range = new();
            if (Name is { Length: > 0 })
            {
                range.Add($"\"{Name}\"");
            }
            if (Key is { Length: > 0 })
            {
                range.Add($"config.GetSection(\"{Key}\")");
            }
            else
            {
                range.Add($"config");
            }
            tw.WriteLine($"service.Configure<{symbol}>({range.JoinString(", ")});");
        }
    }
}
