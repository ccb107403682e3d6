/*
 * Generates options registration. Attribute syntax named AddOptions or AddOptionsAttribute is
 * collected into TransformData, and the attribute classes themselves are added as source during
 * post-initialization. Build wraps each collected item in an OptionsAttribute, and that object's
 * Build writes one Configure line inside a generated g_configure partial method. Each item is
 * written in its own try block, so a failing attribute leaves a #warning and the error text in the
 * output while the rest are still emitted. The finished text gets a header with index, version and
 * elapsed milliseconds.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using DalviVex.Injection.Base;
using DalviVex.Injection.Options;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace DalviVex.Injection;

[Generator]
public class OptionsGenerator : Base.GeneratorBase
{
    protected override IncrementalValuesProvider<TransformData> GetCollects(
        IncrementalGeneratorInitializationContext context)
    {
        return context.SyntaxProvider.CreateSyntaxProvider(IsTarget, Transform);
    }

    private static bool IsTarget(SyntaxNode node, CancellationToken token)
    {
        if (node is not AttributeSyntax attributeSyntax) return false;
        // The filter is purely syntactic: only the attribute's name is checked, so any attribute
        // with a matching name reaches Transform.
        var name = GetName(attributeSyntax.Name);
        return name is "AddOptions" or "AddOptionsAttribute";
    }

    protected override void RegisterPostInitializationOutput(IncrementalGeneratorPostInitializationContext context)
    {
        // The attribute classes are emitted during post-initialization so user code can reference
        // AddOptions before the main pipeline runs; the non-generic form carries a Type property
        // and the generic form carries TOptions.
        context.AddSource("DalviVex.Injection.Options.Attribute.cs", /*lang=cs*/ $$"""
            /* {{version}} */
            #pragma warning disable
            namespace DalviVex;

            internal abstract partial class AddOptionsBase : Attribute
            {
                private readonly string? sectionKey;

                public AddOptionsBase() { }

                public AddOptionsBase(string sectionKey) => this.sectionKey = sectionKey;

                public string? GetSectionKey() => sectionKey;

                /// <summary>
                /// 选项实例的名称
                /// </summary>
                public string Name { get; set; } = string.Empty;

            }

            /// <summary>
            /// 添加选项 (DalviVex.Injection)
            /// </summary>
            [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
            internal partial class AddOptionsAttribute : AddOptionsBase
            {
                public AddOptionsAttribute() : base() { }

                /// <summary>
                /// <inheritdoc cref="AddOptionsAttribute"/>
                /// </summary>
                /// <param name="sectionKey">config.GetSection(sectionKey)</param>
                public AddOptionsAttribute(string sectionKey) : base(sectionKey) { }

                /// <summary>
                /// (用于泛型类)选项的类型，泛型类要求类型实参
                /// </summary>
                public Type? Type { get; set; }
            }

            /// <summary>
            /// 添加选项 (DalviVex.Injection)
            /// </summary>
            /// <typeparam name="TOptions"> (用于泛型类)选项的类型，泛型类要求类型实参</typeparam>
            [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
            internal partial class AddOptionsAttribute<TOptions> : AddOptionsBase
            {
                public AddOptionsAttribute() : base() { }

                /// <summary>
                /// <inheritdoc cref="AddOptionsAttribute"/>
                /// </summary>
                /// <param name="sectionKey">config.GetSection(sectionKey)</param>
                public AddOptionsAttribute(string sectionKey) : base(sectionKey) { }

                public Type GetOptionsType() => typeof(TOptions);
            }
            """);
    }

    protected override void AddConfigCode(SourceProductionContext context)
    {
    }

    protected override void Build(SourceProductionContext context, Compilation compilation,
        ImmutableArray<TransformData> array, DateTime start)
    {
        // Select is deferred, so OptionsAttribute objects are created only when WriteMethodBody
        // enumerates them inside the writer.
        var items = array.Select(x => new OptionsAttribute(x));
        var stringBuilder = Writer(writer =>
        {
            WriteClassStart(writer);

            writer.WriteScope(() =>
            {
                BuildCode(writer, items, context);
            });
        });
        // Elapsed time runs from start, which the caller passes in, to the moment all code has
        // been written.
        var compileTime = (DateTime.Now - start).TotalMilliseconds;
        // The header is inserted at position 0 after writing, because the time is only known once
        // generation ends.
        stringBuilder.Insert(0, $"/* [{index}] {version} {compileTime:0}ms */\r\n");
        context.AddSource("DalviVex.Injection.Options.Extension.cs", stringBuilder.ToString());
    }

    private void BuildCode(IndentedTextWriter writer, IEnumerable<OptionsAttribute> items, SourceProductionContext context)
    {
        // Every emitted Configure line reads from config, either directly or through GetSection.
        writer.WriteLine("static partial void g_configure(IServiceCollection service, IConfigurationManager? config = null)");
        writer.WriteScope(() => WriteMethodBody(writer, items, context));
    }

    private void WriteMethodBody(IndentedTextWriter writer, IEnumerable<OptionsAttribute> items, SourceProductionContext context)
    {
        foreach (var item in items)
        {
            WriteMethodBody(writer, item, context);
        }
    }

    private void WriteMethodBody(IndentedTextWriter writer, OptionsAttribute item, SourceProductionContext context)
    {
        try
        {
            item.Build(writer);
        }
        catch (Error ex)
        {
            // An Error carries a diagnostic, which is reported to the compiler and also left in
            // the output as a comment with its message.
            context.ReportDiagnostic(ex.Diagnostic);
            writer.WriteLine("#warning 生成时发生异常");
            writer.WriteLine($"/* \r\n{ex.Message}\r\n */");
        }
        catch (Exception ex)
        {
            // Other exceptions are not reported as diagnostics; their full text, including the
            // stack trace, goes into a comment after a #warning.
            writer.WriteLine("#warning 生成时发生异常");
            writer.WriteLine($"/* \r\n{ex}\r\n */");
        }
    }
}
