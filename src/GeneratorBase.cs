/*
 * Base of an incremental source generator, where subclasses supply the syntax items to collect and
 * the code to write. Initialize connects them: each run combines the compilation, the analyzer
 * config options and every collected item, then calls the options handler, Build and AddConfigCode
 * in that order. The counter index is shared across runs and is raised once per output step.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Diagnostics;
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Threading;

namespace DalviVex
{
    /// <summary>
    /// 生成器基类
    /// </summary>
    public abstract class GeneratorBase : IIncrementalGenerator
    {
        #region AddService
        protected abstract void Build(SourceProductionContext context, Compilation compilation, ImmutableArray<TransformData> array, DateTime start);

        protected abstract IncrementalValuesProvider<TransformData> GetCollects(IncrementalGeneratorInitializationContext context);
        #endregion

        #region Ext

        protected static readonly AssemblyName assembly = typeof(GeneratorBase).Assembly.GetName();
        protected static readonly string assemblyName = assembly.Name ?? "未知";
        protected static readonly string version = $"{assembly.Name} {assembly.Version}";
        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            context.RegisterPostInitializationOutput(RegisterPostInitializationOutput);

            // Collect merges all items into one array, so Build sees every match at once and can
            // write a single file.
            var collect = GetCollects(context).Collect();

            // The nesting is ((compilation, options), items), which is why the callback reads
            // r.Left as a pair and r.Right as the array.
            var all = context.CompilationProvider.Combine(context.AnalyzerConfigOptionsProvider).Combine(collect);

            context.RegisterImplementationSourceOutput(all, (t, r) =>
            {
                // Taken before any work, so the time that Build reports includes option handling.
                var start = DateTime.Now;

                // 增加API使用次数
                Interlocked.Increment(ref index);

                // 获取相关数据
                var (compilation, options) = r.Left;
                var datas = r.Right;

                // 处理生成器选项数据
                AnalyzerConfigHandler(options);

                // 构建源代码
                Build(t, compilation, datas, start);

                // 增加调试配置
                AddConfigCode(t);
            });
        }

        protected virtual void RegisterPostInitializationOutput(IncrementalGeneratorPostInitializationContext context) { }

        protected virtual void AnalyzerConfigHandler(AnalyzerConfigOptionsProvider options) { }

        protected virtual void Log(string value) { }


        /// <summary>
        /// 初始化生成器配置
        /// </summary>
        /// <param name="config"></param>
        protected virtual void InitConfigCollect(StringBuilder config) { }

        /// <summary>
        /// Raised with Interlocked in the output step; subclasses can print it to show how many
        /// runs have happened.
        /// </summary>
        protected int index = 0;
        protected virtual void AddConfigCode(SourceProductionContext context)
        {
            var config = new StringBuilder();
            InitConfigCollect(config);
            // The text is wrapped in a block comment so the added file holds no code.
            context.AddSource("DalviVex.Config.cs", $"/* \r\n{config}\r\n*/");
        }


        protected const StringSplitOptions RemoveEmptyEntries = StringSplitOptions.RemoveEmptyEntries;
        #endregion
    }
}
