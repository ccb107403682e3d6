using Microsoft.CodeAnalysis;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;

namespace DalviVex
{
    internal static partial class Extends
    {

        /// <summary>
        /// 返回文件行数以及路径，可转换自定义目录头 : "path/to/file(行号): "
        /// 返回类似 : "path/to/file : 行号"
        /// </summary>
        /// <param name="span">文件位置</param>
        /// <param name="projectdir"></param>
        /// <returns></returns>
        public static string GetFileLineInfo(this FileLinePositionSpan span, string projectdir = "^")
        {
            // The line is zero-based in the span, so one is added to give the editor's one-based
            // line number.
            return $"{span.Path.Replace(projectdir, "")} : {span.StartLinePosition.Line + 1} 行";
        }

        /// <summary>
        /// 返回文件行数以及路径，可转换自定义目录头 : "path/to/file(行号): "
        /// 返回类似 : "path/to/file : 行号"
        /// </summary>
        /// <param name="node"></param>
        /// <param name="projectdir"></param>
        /// <returns></returns>
        public static string GetFileLineInfo(this SyntaxNode node, string projectdir = "^")
        {
            return node.GetLocation().GetLineSpan().GetFileLineInfo(projectdir);
        }

        /// <summary>
        /// 泛型替换, 见 ReplaceGeneric
        /// </summary>
        public static INamedTypeSymbol ReplaceGenericArgument(this INamedTypeSymbol serviceType, INamedTypeSymbol implementType)
        {
            return new Injection.Injections.ReplaceGeneric(serviceType, implementType).ImplementType;
        }

        /// <summary>
        /// 服务键的代码
        /// </summary>
        public static string GetKeyedCode(this object key, ITypeSymbol? type)
        {
            // The key is written as a C# literal, so true stays lower case and a string or char is
            // quoted and escaped; it is cast to the key expression's type, so an enum or long key
            // keeps its type, e.g. (MyEnum)(1).
            var literal = Microsoft.CodeAnalysis.CSharp.SymbolDisplay.FormatPrimitive(key, quoteStrings: true, useHexadecimalNumbers: false);
            return type is null ? literal : $"({type.ToDisplayString()})({literal})";
        }

        public static ITypeSymbol UnNull(this ITypeSymbol type)
        {
            return type.WithNullableAnnotation(NullableAnnotation.NotAnnotated);
        }

        public static string JoinString<T>(this IEnumerable<T> values, string symbol = ", ")
        {
            return string.Join(symbol, values);
        }

        /// <summary>
        /// 如果泛型则编译成原始类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static ITypeSymbol UnGenericParameterType(this ITypeSymbol type)
        {
            // Only generic named types are turned unbound; arrays, type parameters and non-generic
            // types come back unchanged.
            if (type is not INamedTypeSymbol { IsGenericType: true } namedType)
                return type;

            return namedType.UnGenericParameterType();
        }

        /// <summary>
        /// 如果泛型则编译成原始类型
        /// </summary>
        /// <param name="namedType"></param>
        /// <returns></returns>
        public static INamedTypeSymbol UnGenericParameterType(this INamedTypeSymbol namedType)
        {
            if (!namedType.IsGenericType)
                return namedType;

            // Drops every type argument, even concrete ones, so a closed type such as a list of
            // int also becomes the open definition.
            return namedType.ConstructUnboundGenericType();
        }


        /// <summary>
        /// 是类型参数 如 T,TKey,TValue
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsTypeParameter(this ITypeSymbol type)
        {
            // The error-typed arguments of an unbound generic, which belong to no module, also
            // count; arrays and dynamic have no module either but are real type arguments.
            return type is ITypeParameterSymbol || type is { TypeKind: TypeKind.Error, ContainingModule: null };
        }


        /// <summary>
        /// 编写方法体
        /// </summary>
        /// <param name="textWriter"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public static IndentedTextWriter WriteScope(this IndentedTextWriter textWriter, Action action)
        {
            textWriter.WriteLine('{');
            textWriter.Indent++;
            // The scope is closed even when the action throws, so a failing part leaves no open
            // brace behind.
            try
            {
                action.Invoke();
            }
            finally
            {
                textWriter.Indent--;
                textWriter.WriteLine('}');
            }
            return textWriter;
        }

        /// <summary> 
        /// 返回一个未实现异常
        /// </summary>
        /// <param name="caller"></param>
        /// <returns></returns>
        public static NotImplementedException CreateNotImplemented(this Type caller)
        {
            return new NotImplementedException(caller.FullName! + " 未实现方法");
        }

        /// <summary>
        /// 类型与索引
        /// </summary>
        /// <param name="types"></param>
        /// <returns></returns>
        public static Dictionary<ITypeSymbol, int> GetGenericTypeIndex(this IEnumerable<ITypeSymbol> types)
        {
            // Keys use the default symbol comparer, so two symbols for the same type share one
            // entry; on duplicates the later position overwrites the earlier index.
            var dc = new Dictionary<ITypeSymbol, int>(SymbolEqualityComparer.Default);

            int index = 0;
            foreach (var item in types)
            {
                dc[item] = index++;
            }
            return dc;
        }

        /// <summary>
        /// 使用默认类型比较
        /// </summary>
        /// <param name="source"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool EqualsDefault(this ISymbol source, ISymbol type)
        {
            return source.Equals(type, SymbolEqualityComparer.Default);
        }



        /// <summary>
        /// 泛型实例转泛型定义 如 Task《int》 -> Task《int》 ; IEnumerable《T》 -> IEnumerable《》;
        /// 不是泛型实际则返回自身
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static ITypeSymbol TryUnGeneric(this ITypeSymbol type)
        {
            if (type is not INamedTypeSymbol { IsGenericType: true } namedType)
                return type;

            // Only a type whose arguments are all type parameters becomes unbound; a type closed
            // over real types is kept as it is.
            if (namedType.IsOriginalGenericType())
                return namedType.ConstructUnboundGenericType();

            return namedType;
        }

        public static bool IsOriginalGenericType(this INamedTypeSymbol type)
        {
            // For a non-generic type the argument list is empty, so All returns true.
            return type.TypeArguments.All(x => IsTypeParameter(x));
        }

        public static bool IsOriginalGenericType(this ITypeSymbol type)
        {
            if (type is not INamedTypeSymbol namedType)
                return false;

            return IsOriginalGenericType(namedType);
        }
    }
}
