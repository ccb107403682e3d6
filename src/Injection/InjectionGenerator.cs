/*
 * Generates a service-registration extension class. The syntax pass keeps attributes named
 * AddService or AddServiceAttribute, and each kept item becomes an InjectionAttribute. Build
 * groups them by GroupKey and writes one registration method. That method calls UseStart, writes
 * every group as a #region ordered by Index, then calls g_configure and UseEnd and returns the
 * collection. The attribute types are emitted at post-initialization so user code can apply them.
 * A failure while writing one registration is caught for that item alone, so the rest of the file
 * is still produced.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using DalviVex.Injection.Base;
using DalviVex.Injection.Injections;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace DalviVex.Injection
{

    [Generator]
    public class InjectionGenerator : Base.GeneratorBase
    {
        protected override IncrementalValuesProvider<TransformData> GetCollects(IncrementalGeneratorInitializationContext context)
        {
            return context.SyntaxProvider.CreateSyntaxProvider(IsTarget, Transform);
        }

        /// <summary>
        /// Runs on every syntax node without a semantic model, so it matches on the written name
        /// alone, and any attribute spelled this way passes.
        /// </summary>
        static bool IsTarget(SyntaxNode node, CancellationToken token)
        {
            if(node is not AttributeSyntax sn)
                return false;

            var name = GetName(sn.Name);
            // Both spellings are needed because C# lets an attribute be written without its
            // Attribute suffix.
            if(name is "AddService" or "AddServiceAttribute")
                return true;
            return false;
        }



        protected override void RegisterPostInitializationOutput(IncrementalGeneratorPostInitializationContext context)
        {
            // The generic form takes the service type from its type argument and so has no
            // ServiceType property, while the plain form needs ServiceType to be set. A lower
            // Index registers earlier.
            context.AddSource("DalviVex.Injection.ServiceAttribute.cs", $$"""
                         /* {{version}} */
                         #pragma warning disable
                         using Microsoft.Extensions.DependencyInjection;
                         
                         namespace DalviVex;

                         internal abstract partial class AddServiceBase : Attribute
                         {
                             public object? Keyed { get; set; }
                         
                             public bool TryAdd { get; set; }
                         
                             /// <summary>
                             /// 提供实现的工厂方法
                             /// </summary>
                             public string? Factory { get; set; }

                             /// <summary>
                             /// 注册顺序 (值越大，顺序越靠后)
                             /// </summary>
                             public int Index { get; set; }
                         }

                         /// <summary>
                         /// 添加服务 (DalviVex.Injection)
                         /// </summary>
                         /// <param name="lifetime">生命周期</param>
                         [AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor, AllowMultiple = true)]
                         internal partial class AddServiceAttribute(ServiceLifetime lifetime) : AddServiceBase
                         {
                             public Type ServiceType { get; set; } = null!;
                         }

                         /// <summary>
                         /// 添加服务 (DalviVex.Injection生成)
                         /// </summary>
                         /// <param name="lifetime">生命周期</param>
                         [AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor, AllowMultiple = true)]
                         internal partial class AddServiceAttribute<TService>(ServiceLifetime lifetime)
                             : AddServiceBase
                         { }  
                         """);
        }

        protected override void InitConfigCollect(System.Text.StringBuilder config)
        {
            config
                .AppendLine($"project_dir : {project_dir}")
                .AppendLine($"root_namespace : {root_namespace}")
                .AppendLine($"class_name : {class_name}")
                .AppendLine($"use_method_name : {use_method_name}");

        }

        /// <summary>
        /// 构建
        /// </summary>
        /// <param name="context"></param>
        /// <param name="compilation"></param>
        /// <param name="array"></param>
        /// <param name="start"></param>
        protected override void Build(SourceProductionContext context, Compilation compilation, ImmutableArray<TransformData> array, DateTime start)
        {
            // GroupBy keeps groups in the order their keys first appear in the collected array.
            var items = array
                .Select(x => new InjectionAttribute(x))
                .GroupBy(x => x.GroupKey);


            var stringBuilder = Writer(writer =>
            {
                WriteClassStart(writer);
                writer.WriteScope(() =>
                {
                    WriteClassBody(writer, items, context);
                });
            });
            // Measured from the start time that the base class took, so the header shows the whole
            // output step.
            var time = (DateTime.Now - start).TotalMilliseconds;
            // Inserted at position 0 so the header comes before the class text, which is only
            // complete at this point.
            stringBuilder.Insert(0, $"/* [{index}] {version} {time:0}ms */\r\n");

            // 生成最终源代码
            context.AddSource("DalviVex.Injection.Extension.cs", stringBuilder.ToString());
        }

        private void WriteClassBody(IndentedTextWriter writer, IEnumerable<IGrouping<string, InjectionAttribute>> groups, SourceProductionContext context)
        {
            writer.WriteLine("/// <summary> 注册服务 </summary>");
            // The method name comes from configuration, and config may be omitted by callers.
            var define = $"""public static IServiceCollection {use_method_name}(this IServiceCollection service, IConfigurationManager? config = null)""";
            writer.WriteLine(define);
            writer.WriteScope(() =>
            {
                WriteMethodBody(writer, groups, context);
            });
            writer.WriteLine();

            writer.WriteLine(generatorSummary);
            writer.WriteLine($"""[Obsolete("由生成器调用，请勿使用！")]""");
            // These partial methods are void and have no access modifier, so calls to any the user
            // leaves unimplemented are removed and the file still compiles.
            writer.WriteLine("static partial void g_configure(IServiceCollection service, IConfigurationManager? config = null);");
            writer.WriteLine();

            writer.WriteLine(userusageSummary);
            writer.WriteLine("static partial void UseStart(IServiceCollection service, IConfigurationManager? config = null);");
            writer.WriteLine();

            writer.WriteLine(userusageSummary);
            writer.WriteLine("static partial void UseEnd(IServiceCollection service, IConfigurationManager? config = null);");
            writer.WriteLine();
        }

        private void WriteMethodBody(IndentedTextWriter writer, IEnumerable<IGrouping<string, InjectionAttribute>> groups, SourceProductionContext context)
        {
            writer.WriteLine("UseStart(service, config);");
            foreach (var item in groups)
            {

                // OrderBy is stable, so registrations with equal Index keep their source order.
                var array = item.OrderBy(x => x.Index).ToArray();

                // Add region
                writer.WriteLine($"#region {item.Key} [{array.Length}]");

                foreach (var data in array)
                {
                    // Called once per item so that a throw stops only that registration.
                    Build(writer, data, context);
                }
                // Add endregion
                writer.WriteLine("#endregion");
            }
            writer.WriteLine("g_configure(service, config);");
            writer.WriteLine("UseEnd(service, config);");
            writer.WriteLine("return service;");
        }


        /// <summary>
        /// 构建
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="data"></param>
        /// <param name="context"></param>
        void Build(IndentedTextWriter writer, InjectionAttribute data, SourceProductionContext context)
        {

            try
            {
                data.Build(writer);
            }
            catch (Error ex)
            {
                // An Error carries a descriptor and a node, so it is reported as a compiler
                // diagnostic, while other exceptions appear only as a #warning and a comment.
                context.ReportDiagnostic(ex.Diagnostic);
                writer.WriteLine("#warning 生成时发生异常");
                writer.WriteLine($"/* \r\n{ex.Message}\r\n */");
            }
            catch (Exception err)
            {
                writer.WriteLine("#warning 生成时发生异常");
                // The full exception text, stack trace included, is written because no diagnostic
                // is reported for this case.
                writer.WriteLine($"/* \r\n{err}\r\n */");
            }
        }

    }
}
