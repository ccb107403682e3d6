/*
 * Wraps the class an options attribute sits on and resolves its type symbol lazily, caching it
 * after the first read of Type.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using DalviVex.Injection.Base;

namespace DalviVex.Injection.Options;

public class OptionsClassUnit(TransformData data, ClassDeclarationSyntax classSyntax) : UnitBase(data)
{
    private readonly ClassDeclarationSyntax classDeclaration = classSyntax;

    private INamedTypeSymbol? type;

    /// <summary>
    /// 类
    /// </summary>
    public INamedTypeSymbol Type => type ??= GetAttributeType(classDeclaration);
}
