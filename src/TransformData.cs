/*
 * Holds the context of one matched syntax node and gives later stages shortcuts to its semantic
 * model, tree and compilation.
 */
using Microsoft.CodeAnalysis;
using System.Linq;

namespace DalviVex
{
    public readonly partial struct TransformData(GeneratorSyntaxContext context)
    {
        /// <summary>
        /// 生成器提供的包含语义模型以及语法对象的上下文对象
        /// </summary>
        public readonly GeneratorSyntaxContext Context = context;
        public SemanticModel SemanticModel => Context.SemanticModel;
        public SyntaxNode SyntaxNode => Context.Node;
        public Compilation Compilation => SemanticModel.Compilation;
        public SyntaxTree SyntaxTree => SyntaxNode.SyntaxTree;

        public ISymbol? GetSymbolInfo(SyntaxNode node)
        {
            var info = SemanticModel.GetSymbolInfo(node);
            // When binding fails or is ambiguous, the first candidate is used, e.g. an overload
            // set that could not be resolved.
            return info.Symbol ?? info.CandidateSymbols.FirstOrDefault();
        }

        public ITypeSymbol? GetTypeSymbol(SyntaxNode node) => SemanticModel.GetTypeInfo(node).Type;

        public ISymbol? GetDeclaredSymbol(SyntaxNode node) => SemanticModel.GetDeclaredSymbol(node);

        public Optional<object> GetConstantValue(SyntaxNode node) => SemanticModel.GetConstantValue(node);

        /// <summary>
        /// Null when the node is not constant or the constant is null, and other constants become
        /// text, e.g. 1 gives "1".
        /// </summary>
        public string? GetConstantStringValue(SyntaxNode node) => GetConstantValue(node).Value?.ToString();

    }
}
