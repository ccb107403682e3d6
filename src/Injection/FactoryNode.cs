/*
 * Resolves a user-named static factory method and emits it as a method group for a registration
 * call. The method is given either as nameof(Method) or as a string literal looked up on the
 * annotated member's type. Create dispatches on the expression kind, and the private constructor
 * rejects non-static methods. WriteCode checks the parameter signature for the keyed or standard
 * case before adding Type.Method to the argument list.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DalviVex.Injection
{
    internal class FactoryNode : MemberBase
    {
        /// <summary>
        /// Holds System.IServiceProvider, the display text that the first factory parameter must
        /// match.
        /// </summary>
        static readonly string serviceProvider = typeof(IServiceProvider).FullName;
        private readonly IMethodSymbol method;
        private readonly Compilation compilation;
        private FactoryNode(IMethodSymbol method, SyntaxNode node, Compilation compilation) : base(node)
        {
            this.method = method;
            this.compilation = compilation;
            if (method.IsStatic)
            {
                return;
            }
            var text = $"要求'{method.Name}'必须为静态方法";
            throw ErrorExtends.CreateError(Error.RequiredStatic, text, node);
        }
        internal static FactoryNode Create(TransformData data, ExpressionSyntax node, MemberBase targetType)
        {
            return node switch
            {
                InvocationExpressionSyntax exp => Create(ref data, exp),
                LiteralExpressionSyntax literal => Create(ref data, literal, targetType),
                _ => throw Error.CreateUnexpected(node),
            };
        }

        private static FactoryNode Create(ref TransformData data, InvocationExpressionSyntax node)
        {
            const string nameof = "nameof";
            var expNode = node.Expression;
            var nameNode = node.ArgumentList.Arguments.FirstOrDefault();
            // Only an invocation spelled exactly nameof with at least one argument is accepted;
            // anything else, such as Build(x), is reported as unexpected.
            if (nameNode is null || expNode is not IdentifierNameSyntax exp || exp.Identifier.Text != nameof)
            {
                throw Error.CreateUnexpected(node);
            }
            var expr = nameNode.Expression;
            // Symbol lookup on the nameof operand must yield a method, so nameof(SomeField) ends
            // in NotFoundMethodName.
            if (data.GetSymbolInfo(expr) is not IMethodSymbol method)
            {
                throw ErrorExtends.CreateError(Error.NotFoundMethodName, $"找不到名为'{expr}'的静态方法", node);
            }
            return new FactoryNode(method, expr, data.SemanticModel.Compilation);
        }
        private static FactoryNode Create(ref TransformData data, LiteralExpressionSyntax node, MemberBase targetType)
        {
            var name = data.GetConstantStringValue(node);
            // A constant that is null or has no characters is reported as unexpected.
            if (name is not { Length: > 0 })
            {
                throw Error.CreateUnexpected(node);
            }
            // Takes the first method with that name, static or not, on the class, or on the
            // containing class when the target is a constructor. An instance method found here
            // then fails the constructor's static check.
            var method = targetType.GetMethods().FirstOrDefault(x => x.Name == name);
            if (method is not null)
            {
                return new FactoryNode(method, node, data.SemanticModel.Compilation);
            }
            var text = $"找不到名为'{name}'的静态方法";
            throw ErrorExtends.CreateError(Error.NotFoundMethodName, text, node);
        }
        public void WriteCode(List<string> arg, INamedTypeSymbol serviceType, bool isKeyed)
        {
            var replace = serviceType.ReplaceGenericArgument(method.ContainingType);
            Error.CheckInstanceType(replace, compilation, Node);
            if (isKeyed)
            {
                KeyedSignature(method);
            }
            else
            {
                StandardSignature(method);
            }
            arg.Add($"{replace}.{method.Name}");
        }
        private void KeyedSignature(IMethodSymbol method)
        {
            // Keyed factories need an overload taking (IServiceProvider, object), while standard
            // ones need just (IServiceProvider).
            if (FindSignature(method, serviceProvider, "object"))
            {
                return;
            }
            var text = $"'{method}'方法签名不正确!";
            throw ErrorExtends.CreateError(Error.KeyedSignatureError, text, Node);
        }
        private void StandardSignature(IMethodSymbol method)
        {
            if (FindSignature(method, serviceProvider))
            {
                return;
            }
            var text = $"'{method}'方法签名不正确!";
            throw ErrorExtends.CreateError(Error.StandardSignatureError, text, Node);
        }
        /// <summary>
        /// Matching compares the joined display text of the parameter types after UnNull, such as
        /// "System.IServiceProvider, object" in the keyed case. It accepts any same-named overload
        /// of the containing type, not only the resolved method.
        /// </summary>
        private bool FindSignature(IMethodSymbol method, params string[] targets)
        {
            var target = targets.JoinString(", ");
            return method.ContainingType.GetMembers()
                                        .OfType<IMethodSymbol>()
                                        .Where(x => x.Name == method.Name)
                                        .Any(x => GetParamType(x) == target);
        }
        private string GetParamType(IMethodSymbol method)
        {
            return method.Parameters.Select(x => $"{x.Type.UnNull()}").JoinString(", ");
        }
    }
}
