/*
 * Base for syntax nodes that stand for a type. Create maps a class declaration to ClassNode and a
 * constructor declaration to ConstructorNode, and returns null for any other node, including null
 * itself. GetMethods depends on a subclass overriding GetNamedTypeSymbol, whose default throws.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DalviVex.Injection
{
    internal abstract class MemberBase
    {
        protected MemberBase(SyntaxNode node)
        {
            Node = node;
        }

        public virtual INamedTypeSymbol GetNamedTypeSymbol()
        {
            throw Extends.CreateNotImplemented(GetType());
        }
        public IEnumerable<IMethodSymbol> GetMethods()
        {
            return GetNamedTypeSymbol().GetMembers().OfType<IMethodSymbol>();
        }
        internal static MemberBase Create(ref TransformData data, SyntaxNode node)
        {
            return node switch
            {
                ClassDeclarationSyntax n => new ClassNode(data, n),
                ConstructorDeclarationSyntax n => new ConstructorNode(data, n),
                _ => null,
            };
        }
        public SyntaxNode Node { get; }
    }
}
