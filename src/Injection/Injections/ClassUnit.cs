using System.CodeDom.Compiler;
using System.Collections.Generic;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DalviVex.Injection.Injections;

/// <summary>
/// Injection target that is a whole class; the implementation is registered by type, leaving
/// construction to the container.
/// </summary>
public class ClassUnit : InjectionUnitBase
{
    private readonly ClassDeclarationSyntax classDeclaration;
    private INamedTypeSymbol? type;

    public override SyntaxNode Node { get; set; }

    public ClassUnit(TransformData data, ClassDeclarationSyntax classDeclaration) : base(data)
    {
        this.classDeclaration = classDeclaration;
        Node = classDeclaration;
    }

    /// <summary>
    /// 类
    /// </summary>
    public INamedTypeSymbol Type => type ??= GetAttributeType(classDeclaration);

    protected override string CreateGroupKey()
    {
        return Type.ToDisplayString();
    }

    protected override INamedTypeSymbol CreateTypeDeclaration()
    {
        return Type;
    }

    /// <summary>
    /// A class target can always use the simple type-based registration.
    /// </summary>
    internal override bool CanSimple => true;

    internal override void ImplementBuild(InjectionAttribute attribute, IndentedTextWriter writer, List<string> arguments)
    {
        arguments.Add("implement");
        // Example: for class Foo this writes var implement = typeof(Foo); and passes implement as
        // a registration argument. A generic class takes the attribute's generic replacement.
        writer.WriteLine($"var implement = typeof({attribute.ReplaceGeneric.ImplementType.TryUnGeneric().ToDisplayString()});");
    }
}
