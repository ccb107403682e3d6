/*
 * Wraps a class declaration together with its declared type symbol, which is resolved once at
 * construction. A declaration that does not resolve to a named type throws immediately, so
 * GetNamedTypeSymbol never returns null.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DalviVex.Injection
{
    internal class ClassNode:MemberBase
    {
        private readonly INamedTypeSymbol Type;
        public ClassNode(TransformData data, ClassDeclarationSyntax node) : base(node)
        {
            if (data.GetDeclaredSymbol(node) is not INamedTypeSymbol classSymbol)
            {
                throw new Exception($"ClassNode: {node} 转换失败");
            }
            Type = classSymbol;
        }

        public override INamedTypeSymbol GetNamedTypeSymbol()
        {
            return Type;
        }
    }
}
