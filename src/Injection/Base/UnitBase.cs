/*
 * Base for the declaration an attribute sits on; GetAttributeType resolves a syntax node to its
 * declared named type and throws when none exists.
 */
using Microsoft.CodeAnalysis;

namespace DalviVex.Injection.Base
{
    public abstract class UnitBase
    {
        private readonly TransformData data;

        protected UnitBase(TransformData data)
        {
            this.data = data;
        }

        protected INamedTypeSymbol GetAttributeType(SyntaxNode syntax)
        {
            return data.GetDeclaredSymbol(syntax) as INamedTypeSymbol
                ?? throw new Exception($"找不到标记特性的类型定义{syntax}");
        }
    }
}
