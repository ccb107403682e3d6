/*
 * Generator reads MSBuild global analyzer options into per-generator settings and writes the
 * opening of the generated static partial extension class. AttributeBase turns one attribute
 * occurrence into a node that can write code. AnalyzerConfigHandler has to run before
 * WriteClassStart, because the namespace and the method name keep their placeholder defaults until
 * it does. An AttributeBase resolves the attribute's constructor and checks it against TargetType.
 * It then records the annotated class or constructor and any generic type argument, and hands the
 * argument list to the subclass. Any failure is stored and only surfaces when BuildCode is called.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;
using DalviVex.Injection;
using System.CodeDom.Compiler;

namespace DalviVex
{
    public abstract class Generator : GeneratorBase
    {
        internal string use_method_name = "_use_method_name";
        internal string root_namespace = "_root_namespace";
        internal string class_name = "DalviVexInjectionExtensions";
        /// <summary>
        /// This field is static, so the project directory read most recently by any Generator
        /// instance is the one every node sees through Generator.project_dir.
        /// </summary>
        internal static string project_dir = "_project_dir";
        /// <summary> IServiceCollection service, IConfigurationManager config </summary>
        protected const string parameter = "IServiceCollection service, IConfigurationManager config";
        /// <summary>
        /// These two labels and the two summaries below hold the same texts; the summaries wrap
        /// them as one-line XML doc comments ready to emit.
        /// </summary>
        protected const string userusage = "预留用户扩展入口";
        protected const string generator = "生成器调用(请勿使用)";
        protected const string userusageSummary = "/// <summary> 预留用户扩展入口 </summary>";
        protected const string generatorSummary = "/// <summary> 生成器调用(请勿使用) </summary>";
        /// <summary>
        /// Returns the bare identifier for simple and generic names, so List&lt;int&gt; gives List.
        /// Qualified, alias-qualified and any other name kinds give an empty string.
        /// </summary>
        protected static string GetName(NameSyntax nameSyntax)
        {
            return nameSyntax switch
            {
                IdentifierNameSyntax n => n.Identifier.ValueText,
                GenericNameSyntax n => n.Identifier.ValueText,
                _ => string.Empty
            };
        }
        protected virtual TransformData Transform(GeneratorSyntaxContext context, CancellationToken token)
        {
            return new TransformData(context);
        }
        protected override void AnalyzerConfigHandler(AnalyzerConfigOptionsProvider options)
        {
            var globalOptions = options.GlobalOptions;
            if (globalOptions.TryGetValue("build_property.projectdir", out var dir))
            {
                project_dir = dir;
            }
            // The out variable shadows the field, which is why the assignment needs this. A blank
            // or whitespace-only value keeps the previous namespace.
            if (globalOptions.TryGetValue("build_property.rootnamespace", out var root_namespace) && root_namespace.Trim() is { Length: > 0 })
            {
                this.root_namespace = root_namespace.Trim();
            }
            // This is derived after the namespace step so it uses the trimmed value: root
            // namespace My.App gives UseMy_App. A non-blank dalvivex_injection_usemethodname then
            // overrides it, with spaces and dots turned into underscores, so my app.Setup becomes
            // my_app_Setup.
            use_method_name = "Use" + this.root_namespace.Replace('.', '_');
            if (globalOptions.TryGetValue("build_property.dalvivex_injection_usemethodname", out var useMethodName) && useMethodName.Trim() is { Length: > 0 })
            {
                use_method_name = useMethodName.Trim().Replace(' ', '_').Replace('.', '_');
            }
        }
        internal void WriteClassStart(IndentedTextWriter textWriter)
        {
            // The text ends at the class declaration with no opening brace, so the caller writes
            // the class body. Because the class is partial, other declarations of it in the
            // compilation merge with it.
            textWriter.WriteLine($"""
#pragma warning disable
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace {root_namespace};
public static partial class {class_name}
""");
        }
    }
}

namespace DalviVex.Injection
{
    internal abstract class AttributeBase : NodeBase<AttributeSyntax>
    {
        protected readonly MemberBase targetType;
        protected readonly TypeNode genericArgument;
        protected readonly IMethodSymbol attributeSymbol;
        public Exception Exception { get; set; }
        protected abstract string TargetType { get; }
        /// <summary>
        /// SetProperty is virtual and runs here, inside the base constructor, so any subclass field
        /// assigned in the subclass constructor body is still unset while it executes.
        /// </summary>
        public AttributeBase(TransformData data) : base(data)
        {
            // An attribute that is unresolved or is not the target leaves every field null and
            // Exception unset.
            if (data.GetSymbolInfo(Node) is not IMethodSymbol ctorMethod)
            {
                return;
            }
            if (!IsTarget(ctorMethod))
            {
                return;
            }
            try
            {
                attributeSymbol = ctorMethod;
                targetType = CreateMember(data, Node);
                genericArgument = CreateGenericArgument(Node);
                var argument = Node.ArgumentList?.Arguments;
                if (argument is { Count: > 0 })
                {
                    SetProperty(argument.Value);
                }
            }
            catch (Exception ex)
            {
                Exception = ex;
            }
        }
        protected abstract void SetProperty(SeparatedSyntaxList<AttributeArgumentSyntax> arguments);
        protected bool IsTarget(IMethodSymbol ctor)
        {
            // ct is the unconstructed containing type. The prefix test lets both a generic and a
            // non-generic form match: DalviVex.AddOptionsAttribute is a prefix of
            // DalviVex.AddOptionsAttribute<TOptions>.
            string ct = ctor.ContainingType.OriginalDefinition.ToDisplayString() ?? "_";
            return TargetType.StartsWith(ct);
        }
        private MemberBase CreateMember(TransformData data, AttributeSyntax node)
        {
            // Picks the nearest enclosing class or constructor. An attribute on a constructor
            // yields a ConstructorNode, and one on a method or on the class itself yields the
            // class's ClassNode. With neither ancestor, the target is null and MemberBase.Create
            // returns null.
            var nodes = node.Ancestors();
            var target = nodes.Where(x => x is ClassDeclarationSyntax or ConstructorDeclarationSyntax).FirstOrDefault();
            return MemberBase.Create(ref data, target!);
        }
        private TypeNode CreateGenericArgument(AttributeSyntax node)
        {
            // Only the first type argument is used. A qualified name such as
            // DalviVex.AddOptions<T> is a QualifiedNameSyntax rather than a GenericNameSyntax, so
            // it also yields null.
            if (node.Name is not GenericNameSyntax generic)
            {
                return null;
            }
            return new TypeNode(data, generic.TypeArgumentList.Arguments[0]);
        }
        protected abstract void Build(IndentedTextWriter tw);
        public void BuildCode(IndentedTextWriter tw)
        {
            // A failure stored during construction skips Build and is rethrown here, so it reaches
            // the code that writes output rather than the constructor's caller.
            if (Exception is null)
            {
                Build(tw);
            }
            if (Exception is not null)
            {
                throw Exception;
            }
        }
    }
}
