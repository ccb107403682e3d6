/*
 * Resolves and validates a factory method named by an attribute argument, then renders the method
 * path that generated registration code refers to. The argument node is either a nameof(...)
 * invocation or a constant string looked up on the target's declared type. The method must be
 * static, and some overload with its name must take exactly IServiceProvider, or IServiceProvider
 * and object when the registration is keyed. GetMethodPath is the entry point, and the base-class
 * overrides throw if called because this unit only serves that lookup.
 */
using Microsoft.CodeAnalysis;

using Microsoft.CodeAnalysis.CSharp.Syntax;

using DalviVex.Injection.Injections;

using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;

namespace DalviVex.Injection.Injections;

public class FactoryUnit : InjectionUnitBase
{
    /// <summary>
    /// Holds "System.IServiceProvider", compared as text against parameter type names in
    /// FindSignature.
    /// </summary>
    private static readonly string serviceProvider = typeof(System.IServiceProvider).FullName;

    private readonly SyntaxNode node;
    private readonly TransformData data;

    public FactoryUnit(TransformData data, SyntaxNode node) : base(data)
    {
        this.node = node;
        this.data = data;
    }

    protected override INamedTypeSymbol CreateTypeDeclaration()
    {
        throw new System.NotImplementedException("不应发生调用");
    }

    protected override string CreateGroupKey()
    {
        throw new System.NotImplementedException("不应发生调用");
    }

    internal override bool CanSimple => false;

    private IMethodSymbol GetMethod(INamedTypeSymbol type)
    {
        // An instance method is rejected with Error.RequiredStatic before any signature check
        // runs.
        var method = GetMethod(node, type);
        if (!method.IsStatic)
        {
            var message = $"'{method.Name}'必须为静态方法";
            throw ErrorExtends.CreateError(Error.RequiredStatic,message,node);
        }
        return method;
    }

    /// <summary>
    /// (const string/nameof(.Description)
    /// </summary>
    private IMethodSymbol GetMethod(SyntaxNode node, INamedTypeSymbol type)
    {
        //nameof
        if (node is InvocationExpressionSyntax invocation)
        {
            return GetMethod(data, invocation);
        }
        //const string
        else if (node is LiteralExpressionSyntax literal)
        {
            return GetMethod(data, literal, type);
        }

        throw Error.CreateUnexpected(node);
    }

    private IMethodSymbol GetMethod(TransformData data, LiteralExpressionSyntax node, INamedTypeSymbol type)
    {
        var name = data.GetConstantStringValue(node);
        // A null or empty constant cannot name a method and is reported as unexpected syntax.
        if (name == null || name.Length <= 0) throw Error.CreateUnexpected(node);
        // Overloads are not told apart here: the first method with that name is taken, and
        // FindSignature later passes it if any same-named overload matches.
        var findMember = type.GetMembers().OfType<IMethodSymbol>().FirstOrDefault(x => x.Name == name);
        if (findMember != null) return findMember;
        var message = $"找不到名为'{name}'的静态方法";
        throw ErrorExtends.CreateError(Error.NotFoundMethodName, message, node);
    }

    private IMethodSymbol GetMethod(TransformData data, InvocationExpressionSyntax node)
    {

        var invocationExpression = node.Expression;
        var arg = node.ArgumentList.Arguments.FirstOrDefault();
        // Only a call of the form nameof(x) with at least one argument is accepted; any other
        // invocation is unexpected syntax.
        if (arg == null
            || invocationExpression is not IdentifierNameSyntax identifier
            || identifier.Identifier.Text != "nameof")
        {
            throw Error.CreateUnexpected(node);
        }

        var nameof = arg.Expression;

        // The nameof argument must bind to a method symbol, e.g. nameof(Factory.Create); a
        // property or type name fails here.
        var method = data.GetSymbolInfo(nameof) as IMethodSymbol;
        if (method == null)
        {
            var message = $"找不到名为'{identifier}'的静态方法";
            throw ErrorExtends.CreateError(Error.NotFoundMethodName, message, node);
        }

        return method;
    }

    private void CheckKeyedSignature(IMethodSymbol method)
    {
        if (FindSignature(method, serviceProvider, "object")) return;
        var message = $"'{method}'方法签名不正确!";
        throw ErrorExtends.CreateError(Error.KeyedSignatureError, message, node);
    }

    private void StandardSignature(IMethodSymbol method)
    {
        if (FindSignature(method, serviceProvider)) return;
        var message = $"'{method}'方法签名不正确!";
        throw ErrorExtends.CreateError(Error.StandardSignatureError, message, node);
    }

    private bool FindSignature(IMethodSymbol method, params string[] targets)
    {
        // Parameter types are compared as one joined string, e.g. the keyed target becomes
        // "System.IServiceProvider, object", so count and order must match exactly.
        var target = targets.JoinString(", ");
        return method.ContainingType.GetMembers()
                  .OfType<IMethodSymbol>()
                  .Where(x => x.Name == method.Name)
                  .Any(x => GetParamType(x) == target);
    }

    private string GetParamType(IMethodSymbol method)
    {
        // Each parameter type goes through UnNull before being turned into text, then the types
        // are joined with ", ".
        return method.Parameters.Select(x => x.Type.UnNull() + "").JoinString(", ");
    }

    internal override void ImplementBuild(InjectionAttribute attribute, IndentedTextWriter writer, List<string> arguments)
    {
        throw new System.NotImplementedException("不应发生调用");
    }

    public string GetMethodPath(InjectionAttribute injection)
    {
        var method = GetMethod(injection.Target.Declaration);
        Check(injection, method);
        var methodType = method.ContainingType;
        var serviceType = injection.GetServiceType();
        return GetMethodPath(method, methodType, serviceType);
    }

    private string GetMethodPath(IMethodSymbol method, INamedTypeSymbol methodType, INamedTypeSymbol serviceType)
    {
        // When the factory sits on a generic type whose definition is the service type's
        // definition, the method is rebound to the constructed service type; example:
        // Repo<T>.Create with service Repo<int> yields Repo<int>.Create.
        if (methodType.IsGenericType && methodType.OriginalDefinition.EqualsDefault(serviceType.OriginalDefinition))
        {
            // The service type is checked before its type arguments are used to construct the
            // generic definition.
            Error.CheckInstanceType(serviceType, data.Compilation, node);
            //获取构造后泛型类上方法
            var methodOfServiceType = methodType.OriginalDefinition
                .Construct(serviceType.TypeArguments.ToArray())
                .GetMembers().OfType<IMethodSymbol>()
                .First(x => x.OriginalDefinition.EqualsDefault(method.OriginalDefinition));
            return GetMethodPath(methodOfServiceType);
        }

        return GetMethodPath(method);
    }

    private string GetMethodPath(IMethodSymbol method)
    {
        // The display string is cut at the first parenthesis, dropping the parameter list:
        // Ns.Foo.Create(System.IServiceProvider) becomes Ns.Foo.Create.
        return method.ToDisplayString().Split('(')[0];
    }

    private void Check(InjectionAttribute injection, IMethodSymbol method)
    {
        // Constructor targets are rejected before any signature check, so a factory on a
        // constructor always reports ProhibitFactory.
        if (injection.Target is ConstructorUnit)
        {
            var message = $"构造函数上不能使用factory！";
            throw ErrorExtends.CreateError(Error.ProhibitFactory, message, node);
        }

        // Keyed registrations need the (IServiceProvider, object) shape; the others need
        // (IServiceProvider) alone.
        if (injection.IsKeyed)
        {
            CheckKeyedSignature(method);
        }
        else
        {
            StandardSignature(method);
        }
    }
}
