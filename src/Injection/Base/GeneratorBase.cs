/*
 * Shared base for the injection generators. It reads MSBuild properties to choose the namespace
 * and extension method name of the generated code, and offers helpers that write that code into a
 * string. AnalyzerConfigHandler has to run before WriteClassStart or any output using
 * use_method_name, root_namespace or project_dir, because until then they keep their initial
 * values.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using System.CodeDom.Compiler;
using System.Text;

namespace DalviVex.Injection.Base
{
    public abstract class GeneratorBase : DalviVex.GeneratorBase
    {
        /// <summary>
        /// Parameter list text for the generated extension methods; config defaults to null, so
        /// callers may omit it.
        /// </summary>
        protected const string parameter = "IServiceCollection service, IConfigurationManager? config = null";

        protected const string userusage = "预留用户扩展入口";
        protected const string generator = "生成器调用(请勿使用)";
        protected const string userusageSummary = "/// <summary> 预留用户扩展入口 </summary>";
        protected const string generatorSummary = "/// <summary> 生成器调用(请勿使用) </summary>";

        protected static string GetName(NameSyntax nameSyntax)
        {
            // Both a plain and a generic name yield the bare identifier, so Inject and Inject<Foo>
            // both give "Inject"; any other name form, such as a qualified one, gives an empty
            // string.
            return nameSyntax switch
            {
                IdentifierNameSyntax i => i.Identifier.ValueText,
                GenericNameSyntax i => i.Identifier.ValueText,
                _ => string.Empty
            };
        }

        protected virtual TransformData Transform(GeneratorSyntaxContext context, CancellationToken token)
        {
            return new(context);
        }

        protected override void AnalyzerConfigHandler(AnalyzerConfigOptionsProvider options)
        {
            var globalOptions = options.GlobalOptions;

            if (globalOptions.TryGetValue("build_property.projectdir", out var dir))
            {
                project_dir = dir;
            }

            if (globalOptions.TryGetValue("build_property.rootnamespace", out var rootNamespace))
            {
                var value = rootNamespace.Trim();
                if (value is { Length: > 0 })
                {
                    root_namespace = value;
                }
            }
            // Computed after the root namespace is settled. For example, root namespace My.App
            // gives UseMy_App.
            use_method_name = "Use" + root_namespace.Replace('.', '_');

            if (globalOptions.TryGetValue("build_property.dalvivex_injection_usemethodname", out var usemethodname))
            {
                var value = usemethodname.Trim();
                if (value is { Length: > 0 })
                {
                    // A non-blank override replaces the computed name, with spaces and dots turned
                    // into underscores: "Add Services" gives Add_Services.
                    use_method_name = usemethodname.Trim().Replace(' ', '_').Replace('.', '_');
                }
            }
        }

        internal void WriteClassStart(IndentedTextWriter textWriter)
        {
            // Emits only the header up to the class declaration, with no opening brace; the caller
            // writes the class body.
            var code =
                $$"""
                #pragma warning disable
                using Microsoft.Extensions.Configuration;
                using Microsoft.Extensions.DependencyInjection;
                using Microsoft.Extensions.DependencyInjection.Extensions;
                using Microsoft.Extensions.Options;

                namespace {{root_namespace}};
                public static partial class {{class_name}}
                """;
            textWriter.WriteLine(code);
        }

        internal StringBuilder Writer(Action<IndentedTextWriter> action)
        {
            var result = new StringBuilder();
            using var stringWriter = new StringWriter(result);
            using var writer = new IndentedTextWriter(stringWriter);

            action(writer);

            // Disposing the writers leaves the StringBuilder intact, so the returned text holds
            // everything the action wrote.
            return result;
        }

        internal string use_method_name = "_use_method_name";
        /// <summary>
        /// Static, so the project directory read by one instance is seen by all instances.
        /// </summary>
        internal static string project_dir = "_project_dir";
        internal string root_namespace = "_root_namespace";
        internal string class_name = "DalviVexInjectionExtensions";
        protected GeneratorBase()
        { }
    }
}
