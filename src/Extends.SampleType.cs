/*
 * Builds an example closed form of a generic type by filling each type parameter with a special
 * type from the compilation, which error messages show as a usage hint.
 */
using Microsoft.CodeAnalysis;
using System.Collections.Generic;

namespace DalviVex;

static partial class Extends
{

    /// <summary>
    /// 泛型类型转默认类型
    /// </summary>
    /// <param name="compilation"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    public static ITypeSymbol GetSampleType(this Compilation compilation, INamedTypeSymbol type)
    {
        var types = GetSpecialTypes(compilation, type.TypeArguments.Length);

        // Construct cannot be called on an unbound type such as List<>, so such a type is turned
        // back into its definition first.
        if (type.IsUnboundGenericType)
            type = type.OriginalDefinition;

        // The argument count equals the type's arity because it was taken from
        // TypeArguments.Length.
        return type.Construct([.. types]);
    }

    /// <summary>
    /// 获取所有特殊类型
    /// </summary>
    /// <param name="compilation"></param>
    /// <param name="count"></param>
    /// <returns></returns>
    static IEnumerable<ITypeSymbol> GetSpecialTypes(this Compilation compilation, int count)
    {
        // Counting starts at 1 to skip SpecialType.None, which has value 0.
        for (int i = 1; i <= count; i++)
            yield return compilation.GetSpecialType((SpecialType)i);
    }
}
