/*
 * Base classes that keep the TransformData for a node. The generic form casts data.SyntaxNode to
 * TNode once at construction, so a mismatched node throws an InvalidCastException at that point.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.CodeDom.Compiler;

namespace DalviVex.Injection;

internal abstract class NodeBase
{
    protected readonly TransformData data;
    protected NodeBase(TransformData data) => this.data = data;
    /// <summary>
    /// 查找指定节点类定义
    /// </summary>
    /// <returns>返回最近的类定义或null</returns>
    public ClassDeclarationSyntax FindClass(SyntaxNode node)
    {
        if (node is null)
        {
            return null;
        }
        // Ancestors(true) includes the node itself, so a class declaration returns itself.
        return node.Ancestors(true).OfType<ClassDeclarationSyntax>().FirstOrDefault();
    }
}
internal abstract class NodeBase<TNode> : NodeBase where TNode : SyntaxNode
{
    public TNode Node { get; }
    protected NodeBase(TransformData data) : base(data) => Node = (TNode)data.SyntaxNode;
    /// <summary>
    /// 写入编译时异常信息
    /// </summary>
    protected void WriteException(IndentedTextWriter tw, Exception ex, SyntaxNode node = null)
    {
        // Emits a #warning so the build reports the failure, then puts the location and message
        // inside a block comment so the generated file still compiles.
        tw.WriteLine("#warning 生成时发生异常");
        tw.WriteLine("/*");
        tw.WriteLine((node ?? Node).GetLocation().GetLineSpan());
        tw.WriteLine(ex.Message);
        tw.WriteLine("*/");
    }
}
