/*
 * Base for the class or constructor an injection attribute sits on; GroupKey and Declaration are
 * created once, on first read. CanSimple tells InjectionAttribute whether plain type arguments are
 * enough; otherwise ImplementBuild writes the remaining arguments.
 */
using Microsoft.CodeAnalysis;
using DalviVex.Injection.Base;
using System.CodeDom.Compiler;

namespace DalviVex.Injection.Injections
{
    public abstract class InjectionUnitBase : UnitBase
    {
        private string? groupKey;
        private INamedTypeSymbol? typeDeclaration;

        protected abstract INamedTypeSymbol CreateTypeDeclaration();
        protected abstract string CreateGroupKey();
        protected InjectionUnitBase(TransformData data) : base(data)
        { }

        /// <summary> 统一分组 </summary>
        public string GroupKey => groupKey ??= CreateGroupKey();
        /// <summary> 属性、方法等所在的类 </summary>
        public INamedTypeSymbol Declaration => typeDeclaration ??= CreateTypeDeclaration();

        /// <summary> 语法节点 </summary>
        public virtual SyntaxNode? Node { get; set; }
        internal abstract void ImplementBuild(InjectionAttribute attribute, IndentedTextWriter writer, List<string> arguments);
        internal abstract bool CanSimple { get; }
    }
}
