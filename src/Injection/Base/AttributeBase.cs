/*
 * Base for the generator's view of one attribute usage. The constructor checks that the syntax
 * node is an attribute, resolves the optional generic type argument, then hands any arguments to
 * the derived SetProperty, all before the derived constructor body runs. Target is resolved lazily
 * on first read through the derived GetTarget, and Build writes the generated code for the usage.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.CodeDom.Compiler;

namespace DalviVex.Injection.Base
{
    public abstract class AttributeBase<TTarget>
        where TTarget : UnitBase
    {
        /// <summary> 转换器 </summary>
        protected readonly TransformData data;

        protected AttributeBase(TransformData data)
        {
            this.data = data;
            AttributeSyntax = data.SyntaxNode switch
            {
                AttributeSyntax target => target,
                var node => throw new Exception($"表达式不是目标类型：{node}"),
            };

            // Runs before SetProperty, so derived argument handling can already see
            // GenericArgument.
            GenericArgument = GetGenericArgument();
            if (AttributeSyntax.ArgumentList is { Arguments: { Count: > 0 } arguments })
            {
                SetProperty(arguments);
            }
        }

        /// <summary> 语法特性 </summary>
        public AttributeSyntax AttributeSyntax { get; }
        /// <summary> 泛型类型语法 </summary>
        public TypeSyntax? GenericArgumentTypeSyntax { get; set; }
        /// <summary> 泛型类型 </summary>
        public INamedTypeSymbol? GenericArgument { get; }
        /// <summary> 分组名 </summary>
        public abstract string GroupKey { get; }
        /// <summary> 特性所在的目标类 </summary>
        public TTarget Target => target ??= GetTarget();
        private TTarget? target;

        /// <summary> 获取特性所在的目标类 </summary>
        protected abstract TTarget GetTarget();

        /// <summary> 设置属性 </summary>
        protected abstract void SetProperty(SeparatedSyntaxList<AttributeArgumentSyntax> arguments);

        /// <summary> 获取实际类型 </summary>
        private INamedTypeSymbol? GetGenericArgument()
        {
            // Only an attribute written with a generic name such as Name<T> has a type argument;
            // any other name form leaves both generic members null. Only the first type argument
            // is read.
            if (AttributeSyntax.Name is not GenericNameSyntax syntax) return null;
            GenericArgumentTypeSyntax = syntax.TypeArgumentList.Arguments[0];
            return data.GetTypeSymbol(GenericArgumentTypeSyntax) as INamedTypeSymbol;
        }

        internal abstract void Build(IndentedTextWriter writer);
    }
}
