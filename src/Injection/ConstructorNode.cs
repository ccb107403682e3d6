/*
 * Turns an annotated constructor into a generated factory function that builds the service type,
 * fetching each constructor parameter from the IServiceProvider. Parameter types are captured at
 * construction. WriteCode then writes the function and records its name among the caller's
 * registration arguments.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System.CodeDom.Compiler;

namespace DalviVex.Injection
{
    internal class ConstructorNode : MemberBase
    {
        private readonly ITypeSymbol[] argumentTypes;
        private readonly Compilation compilation;
        private readonly IMethodSymbol ctor;
        public ConstructorNode(TransformData data, ConstructorDeclarationSyntax node) : base(node)
        {
            compilation = data.SemanticModel.Compilation;
            ctor = data.GetDeclaredSymbol(node) as IMethodSymbol ?? throw ErrorExtends.CreateError(Error.Unexpected, "构造函数不应为空", node);
            argumentTypes = ctor.Parameters.Select(x => x.Type).ToArray();
        }
        public override INamedTypeSymbol GetNamedTypeSymbol()
        {
            return ctor.ContainingType;
        }

        private string GetCode(INamedTypeSymbol serviceType)
        {
            var replace = serviceType.ReplaceGenericArgument(GetNamedTypeSymbol());
            Error.CheckInstanceType(replace, compilation, Node);
            var text = GetArgs().JoinString(", ");
            return $"new {replace}({text})";
        }
        private IEnumerable<string> GetArgs()
        {
            var args = argumentTypes ?? [];
            foreach (var item in args)
            {
                var arg = item.UnNull();
                // A nullable-annotated parameter such as IFoo? is fetched with GetService, which
                // may yield null. An unannotated parameter uses GetRequiredService, which throws
                // when the service is missing.
                if (item.NullableAnnotation == NullableAnnotation.Annotated)
                {
                    yield return $"s.GetService<{arg}>()";
                }
                else
                {
                    yield return $"s.GetRequiredService<{arg}>()";
                }
            }
        }
        public void WriteCode(List<string> argList, IndentedTextWriter textWriter, bool isKeyed, INamedTypeSymbol serviceType)
        {
            var newCode = GetCode(serviceType);
            // For keyed registrations, the function takes the extra object? key parameter that
            // keyed factory delegates receive; it is named _ because the body ignores it.
            var keyed = isKeyed ? $", object? _" : string.Empty;
            textWriter.WriteLine($"static object factory(IServiceProvider s{keyed}) => {newCode};");
            argList.Add("factory");
        }
    }
}
