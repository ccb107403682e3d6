/*
 * Error is an exception that carries a diagnostic descriptor and an optional syntax node.
 * Generation code throws it, and the catcher turns it into a compiler diagnostic at that node. The
 * descriptors sc00 to sc08 all come from Create, which makes each one enabled, error severity and
 * a "{0}" format. The constructor falls back to the Unexpected descriptor, while CreateError and
 * CheckInstanceType raise errors under a specific descriptor.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace DalviVex.Injection
{
    /// <summary>
    /// 生成异常代码
    /// </summary>
    class Error : Exception
    {
        public Error(string message, SyntaxNode? node = null) : base(message)
        {
            // Every Error starts with the sc00 descriptor, and CreateError replaces it afterwards
            // through an object initializer.
            Descriptor = Unexpected;
            Node = node;
        }

        /// <summary>
        /// With the default "{0}" format the diagnostic text is just the Message, which the
        /// Diagnostic property passes as the only argument.
        /// </summary>
        public static DiagnosticDescriptor Create(
            string id,
            string? description = null,
            string messageFormat = "{0}",
            string title = "DalviVex.Injection",
            string category = "DalviVex",
            DiagnosticSeverity severity = DiagnosticSeverity.Error)
        {
            return new DiagnosticDescriptor(
                id: id,
                title: title,
                messageFormat: messageFormat,
                description: description,
                category: category,
                defaultSeverity: severity,
                isEnabledByDefault: true,
                helpLinkUri: null);
        }

        /// <summary>
        /// Settable so an initializer can swap the descriptor after construction.
        /// </summary>
        public DiagnosticDescriptor Descriptor { get; set; } 

        public SyntaxNode? Node { get; set; }

        /// <summary>
        /// 非预期错误
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static Error CreateUnexpected(SyntaxNode? node = null)
        {
            return  new Error($"非预期表达式:{node}", node);
        }

        /// <summary>
        /// A null Node gives a null location, which Diagnostic.Create accepts as a diagnostic that
        /// has no source position.
        /// </summary>
        public Diagnostic? Diagnostic => Diagnostic.Create(Descriptor, Node?.GetLocation(), Message);


        /// <summary>
        /// 检查类型, 是否是未实例化类型
        /// </summary>
        /// <param name="type"></param>
        /// <param name="compilation"></param>
        /// <param name="node"></param>
        /// <exception cref="Error"></exception>
        internal static void CheckInstanceType(INamedTypeSymbol type, Compilation compilation, SyntaxNode node)
        {
            // Passes when no argument is a type parameter, e.g. IService<int> returns here but
            // IService<T> goes on to throw.
            if (!type.TypeArguments.Any(x => x.IsTypeParameter()))
                return;

            // The definition is used so the hint is built from the declared parameters, giving a
            // form like IService<X> where X is a special type.
            var demo = compilation.GetSampleType(type.OriginalDefinition);
            var msg = $"不支持{type}, 需指定类型实参,例如 {demo}";
            // Thrown under sc06, so the catcher reports it with that id and at the given node.
            throw NotGeneric.CreateError(msg, node);
        }

        internal static DiagnosticDescriptor NotFoundMethodName { get; } = Create("sc01",
            description: """
                         Factory 设置为字符串时，会查找当前类下的所有静态方法，建议使用 nameof('静态方法名称')。
                         签名要求如下：
                         标准: Func<IServiceProvider, TService>
                         键控: Func<IServiceProvider, object?, TService>
                         """);

        internal static DiagnosticDescriptor StandardSignatureError { get; } = Create("sc02",
            description: """
                         签名要求如下：
                         标准: Func<IServiceProvider, TService>
                         """);

        internal static DiagnosticDescriptor KeyedSignatureError { get; } = Create("sc03",
            description: """
                         签名要求如下：
                         键控: Func<IServiceProvider, object?>
                         """);

        /// <summary>
        /// 需要静态方法
        /// </summary>
        /// <returns></returns>
        internal static DiagnosticDescriptor RequiredStatic { get; } = Create("sc04");

        /// <summary>
        /// 工厂方法已设置
        /// </summary>
        /// <returns></returns>
        internal static DiagnosticDescriptor ProhibitFactory { get; } = Create("sc05");

        /// <summary>
        /// 没有类型参数
        /// </summary>
        /// <returns></returns>
        internal static DiagnosticDescriptor NotGeneric { get; } = Create("sc06");

        /// <summary>
        /// 依赖注入不支持实现接口
        /// </summary>
        /// <returns></returns>
        internal static DiagnosticDescriptor NotSupported { get; } = Create("sc07");


        /// <summary>
        /// 需要指定泛型参数
        /// </summary>
        /// <returns></returns>
        internal static DiagnosticDescriptor RequireGenericArguments { get; } = Create("sc08", 
            description: """
                         例如: [AddService<IService<string>>()] 
                               class MyClass<T> : IService<T> { }

                         或者  [AddService(ServiceType = typeof(IService<>))]   
                               class MyClass<T> : IService<T> { }
                         """);

        /// <summary>
        /// The descriptor that the constructor assigns when no other is set.
        /// </summary>
        internal static DiagnosticDescriptor Unexpected { get; } = Create("sc00");
    }

    internal static class ErrorExtends
    {
        /// <summary>
        /// 错误描述
        /// </summary>
        /// <param name="descriptor"></param>
        /// <param name="message"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        public static Error CreateError(this DiagnosticDescriptor descriptor, string message, SyntaxNode? node = null)
        {
            // The initializer runs after the constructor, so this descriptor overrides the
            // Unexpected default.
            return new Error(message, node)
            {
                Descriptor = descriptor
            };
        }
    }
}
