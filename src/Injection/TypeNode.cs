/*
 * Wraps a type syntax, such as an attribute's generic argument, with its named type symbol. It
 * throws at construction when the syntax does not resolve to a named type.
 */
using Microsoft.CodeAnalysis;

namespace DalviVex.Injection
{
    internal class TypeNode : MemberBase
    {
        private readonly INamedTypeSymbol Type;
        public TypeNode(TransformData data, SyntaxNode node) : base(node)
        {
            if (data.GetTypeSymbol(node) is not INamedTypeSymbol type)
            {
                throw new Exception($"ClassNode: {node} 转换失败");
            }
            Type = type;
        }

        public override INamedTypeSymbol GetNamedTypeSymbol()
        {
            return Type;
        }
    }
}
