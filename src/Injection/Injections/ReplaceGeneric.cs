/*
 * Closes a generic implementation type over the type arguments of a constructed service type,
 * computing the result once on first read of ImplementType.
 */
using Microsoft.CodeAnalysis;
using DalviVex.Injection.Base;

namespace DalviVex.Injection.Injections
{
    /// <summary> 泛型替换器 </summary>
    public class ReplaceGeneric(INamedTypeSymbol serviceType, INamedTypeSymbol implementType)
    {
        /// <summary> 替换后的类型 </summary>
        public INamedTypeSymbol ImplementType => resType ??= GetImplementType();
        private INamedTypeSymbol? resType;

        private INamedTypeSymbol GetImplementType()
        {
            if (!implementType.IsGenericType || implementType.EqualsDefault(serviceType))
            {
                return implementType;
            }

            // For example, with class Repo<T> : IRepo<T> and service IRepo<int>, the match is
            // IRepo<T>. Its argument T sits at index 0, so Repo's T becomes int and the result is
            // Repo<int>.
            var targetType = FindTargetType();
            var types = GetTypes(targetType).ToArray();
            return implementType.Construct(types);
        }

        private IEnumerable<ITypeSymbol> GetTypes(INamedTypeSymbol targetType)
        {
            var types = targetType.TypeArguments
                .Select((t, i) => (t, i))
                .GroupBy(x => x.t.Name)
                .ToDictionary(x => x.Key, x => x.First().i);

            foreach (var type in implementType.TypeParameters)
            {
                if (!types.TryGetValue(type.Name, out var i)) continue;

                yield return serviceType.TypeArguments[i];
            }
        }

        private INamedTypeSymbol FindTargetType()
        {
            var originalDefinition = serviceType.OriginalDefinition;
            // Base classes are searched nearest first, then interfaces. The first whose original
            // definition equals the service's wins, and without a match the implementation type
            // itself is used.
            foreach (var type in GetBaseTypes(implementType).Concat(implementType.AllInterfaces))
            {
                if (type.OriginalDefinition.EqualsDefault(originalDefinition)) return type;
            }
            return implementType;
        }

        private IEnumerable<INamedTypeSymbol> GetBaseTypes(INamedTypeSymbol namedType)
        {
            var baseType = namedType.BaseType;
            while (baseType is not null)
            {
                yield return baseType;
                baseType = baseType.BaseType;
            }
        }
    }
}
