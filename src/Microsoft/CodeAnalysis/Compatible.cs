/*
 * Declares internal attribute types in the namespaces where the C# compiler looks them up by full
 * name, so it can record embedded-type, readonly, nullable and ref-safety metadata with them.
 * Warnings are disabled for the whole file.
 */
#pragma warning disable
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    { }
}

namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    { }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field |
            AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property |
            AttributeTargets.ReturnValue,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag applies to the whole annotated type.
        /// </summary>
        public NullableAttribute(byte i)
        {
            NullableFlags = new byte[] { i };
        }

        /// <summary>
        /// One flag per type position within the annotated type.
        /// </summary>
        public NullableAttribute(byte[] i)
        {
            NullableFlags = i;
        }
    }

    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Method |
            AttributeTargets.Struct,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        /// <summary>
        /// Default nullability flag for members within the annotated declaration.
        /// </summary>
        public NullableContextAttribute(byte i)
        {
            Flag = i;
        }
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int i)
        {
            Version = i;
        }
    }
}
