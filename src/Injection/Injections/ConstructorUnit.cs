/*
 * Turns a constructor marked for injection into generated registration code. It resolves the
 * constructor symbol and groups it under its containing type. It then writes a static local
 * factory named implement that calls new on the implementing type, choosing a service-provider
 * lookup for each parameter based on whether the parameter is optional and whether it has a
 * FromKeyedServices or ServiceKey attribute. Keyed registrations get an extra key parameter k,
 * which ServiceKey parameters read back with a type check.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;

namespace DalviVex.Injection.Injections;

public class ConstructorUnit : InjectionUnitBase
{
    public override SyntaxNode Node { get; set; }

    public ConstructorUnit(TransformData data, ConstructorDeclarationSyntax constructorDeclaration) : base(data)
    {
        Constructor = (IMethodSymbol)data.GetDeclaredSymbol(constructorDeclaration)!;
        Node = constructorDeclaration;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    public IMethodSymbol Constructor { get; }

    protected override string CreateGroupKey()
    {
        return Constructor.ContainingType.ToDisplayString();
    }

    protected override INamedTypeSymbol CreateTypeDeclaration()
    {
        return Constructor.ContainingType;
    }

    internal override void ImplementBuild(InjectionAttribute attribute, IndentedTextWriter writer, List<string> arguments)
    {
        var implementType = attribute.ReplaceGeneric.ImplementType;

        arguments.Add("implement");
        // Keyed registrations need the two-argument factory shape so the key k reaches the
        // constructor arguments; example: an unkeyed Foo(IBar b) emits static object
        // implement(IServiceProvider s) => new Foo ( s.GetRequiredService<IBar>() );
        var signature = attribute.IsKeyed ? "static object implement(IServiceProvider s, object? k) => new" : "static object implement(IServiceProvider s) => new";
        writer.WriteLine($"{signature} {implementType.ToDisplayString()}");
        writer.WriteLine("(");
        // The last parameter is found up front so every argument except it gets a trailing comma;
        // with no parameters the loop never runs and the output is new Foo ( ).
        var last = Constructor.Parameters.LastOrDefault();
        foreach (var item in Constructor.Parameters)
        {
            writer.WriteLine($"\t// {item.Name} :");

            var code = GetCode(item, attribute);
            if (item.Equals(last, SymbolEqualityComparer.Default))
            {
                writer.WriteLine($"\t{code}");
            }
            else
            {
                writer.WriteLine($"\t{code} ,");
            }
        }
        writer.WriteLine(");");
    }

    private static string GetCode(IParameterSymbol p, InjectionAttribute attribute)
    {
        var typeDisplayString = p.Type.ToDisplayString();
        // Optional parameters use GetService, which yields null when nothing is registered,
        // instead of GetRequiredService.
        var required = p.IsOptional ? "" : "Required";

        foreach (var item in p.GetAttributes())
        {
            var attributeClassName = item.AttributeClass?.ToDisplayString();
            // An attribute whose class cannot be resolved ends the scan, so the parameter falls
            // back to plain service resolution below.
            if (attributeClassName == null) break;
            if (attributeClassName == "Microsoft.Extensions.DependencyInjection.FromKeyedServicesAttribute")
            {
                // The key constant is rendered as C# source, so a string key "db" emits
                // s.GetRequiredKeyedService<T>("db").
                var value = item.ConstructorArguments[0].ToCSharpString();
                return $"s.Get{required}KeyedService<{typeDisplayString}>({value})";
            }
            else if (attributeClassName == "Microsoft.Extensions.DependencyInjection.ServiceKeyAttribute")
            {
                // A ServiceKey parameter receives the registration key only when the registration
                // itself is keyed; otherwise it gets default(T).
                if (attribute.IsKeyed)
                {
                    return GetServiceKeyCode(p,attribute);
                }
                else
                {
                    return $"default({typeDisplayString})";
                }
            }
        }

        return $"s.Get{required}Service<{typeDisplayString}>()";
    }

    private static string GetServiceKeyCode(IParameterSymbol p, InjectionAttribute attribute)
    {
        var typeDisplayString = p.Type.ToDisplayString();
        //ServiceKey不为空时 Keye类型必须 与 k 类型一致
        return $"k is {typeDisplayString} v ? v : throw new Exception(\"参数{p.Name} 和 Keye 类型不一致!\")";
    }

    /// <summary>
    /// True only when Declaration has exactly one constructor.
    /// </summary>
    internal override bool CanSimple => Declaration.Constructors.Length == 1;
}
