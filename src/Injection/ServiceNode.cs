/*
 * Turns a service-registration attribute on a type or constructor into generated registration
 * code. The first positional argument gives the lifetime, and named arguments fill the key,
 * TryAdd, factory, index and explicit service type. Build reads that state and writes a scope into
 * the output. The scope holds a source-location comment, a serviceType local, an optional keyed
 * local, an implementation part and a final service.Add or service.TryAdd call with a
 * ServiceDescriptor.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace DalviVex.Injection;

/// <summary>
/// DalviVex提供特性，用来将接口/类绑定到各种类型的生命周期中。
/// </summary>
class ServiceNode : AttributeBase
{
    /// <summary>
    /// Stays Unknown unless the first argument is a constant whose text parses as a byte. For
    /// example, "1" casts to Scoped.
    /// </summary>
    public MsServiceLifetime Lifetime { get; private set; } = MsServiceLifetime.Unknown;

    public ServiceNode(TransformData data)
            : base(data)
    {
        // Computed once at construction. It holds "Unknown" when no service type can be resolved.
        this.ServiceTypeFullName = GetServiceType()?.UnGenericParameterType().ToString() ?? "Unknown";
    }

    protected override string TargetType => "DalviVex.AddServiceAttribute<TService>";

    public string ServiceTypeFullName { get; }

    public TypeNode? PropertyServiceType { get; private set; }

    /// <summary>
    /// 工厂
    /// </summary>
    public FactoryNode? Factory { get; private set; }

    /// <summary>
    /// 指定键
    /// </summary>
    public object? Keyed { get; private set; }
    /// <summary>
    /// The type symbol of the Keyed expression, which TryAddKeyed passes to GetKeyedCode when
    /// writing the key.
    /// </summary>
    private ITypeSymbol? keyedType;

    /// <summary>
    /// 尝试添加
    /// </summary>
    public bool TryAdd { get; private set; }

    /// <summary>
    /// 固定顺序
    /// </summary>
    public int Index { get; private set; }

    protected override void SetProperty(SeparatedSyntaxList<AttributeArgumentSyntax> arguments)
    {
        // Assumes at least one argument and treats the first as the lifetime whatever its form.
        // The remaining arguments are handled by name.
        SetLifetime(arguments[0].Expression);
        foreach (var item in arguments.Skip(1))
            SetProperty(item);
    }

    private void SetLifetime(ExpressionSyntax first)
    {
        // A null constant becomes "", which fails to parse, so Lifetime keeps its current value.
        if (byte.TryParse(data.GetConstantStringValue(first) ?? "", out byte value))
            Lifetime = (MsServiceLifetime)value;
    }

    #region SetProperty

    private void SetProperty(AttributeArgumentSyntax node)
    {
        // Positional arguments after the first have no NameEquals and are skipped.
        if (node.NameEquals is not { } nameEq)
            return;

        var nameText = nameEq.Name.Identifier.Text;
        var exp = node.Expression;
        var value = data.GetConstantValue(exp);
        var valueStr = $"{value}";

        switch (nameText)
        {
            case "Keyed":
                Keyed = value.Value;
                keyedType = data.GetTypeSymbol(exp);
                break;

            // If the value text does not parse, the when guard fails and control falls to default,
            // which throws. The Index case behaves the same way.
            case "TryAdd" when bool.TryParse(valueStr, out bool tryAdd):
                TryAdd = tryAdd;
                break;

            case "Factory":
                Factory = FactoryNode.Create(data, exp, targetType);
                break;

            case "Index" when int.TryParse(valueStr, out int index):
                Index = index;
                break;

            case "ServiceType":
                SetPropertyServiceType(exp);
                break;

            default:
                throw new NotImplementedException($"待补充'{nameText}'");
        }
    }

    private void SetPropertyServiceType(ExpressionSyntax exp)
    {
        // Only a typeof(...) expression is accepted here. Anything else raises an
        // unexpected-syntax error.
        if (exp is not TypeOfExpressionSyntax typeExp)
            throw Error.CreateUnexpected(exp);

        PropertyServiceType = new TypeNode(data, typeExp.Type);
    }

    #endregion SetProperty

    #region Get Type

    public INamedTypeSymbol? GetServiceType()
    {
        // Resolution order is the attribute's generic argument first, then the ServiceType
        // property, then the target type itself.
        return
            genericArgument?.GetNamedTypeSymbol()
            ?? PropertyServiceType?.GetNamedTypeSymbol()
            ?? targetType?.GetNamedTypeSymbol();
    }

    #endregion Get Type

    protected override void Build(IndentedTextWriter tw)
    {
        // A factory is rejected when the attribute sits on a constructor, because the constructor
        // writes its own creation code.
        if (Factory != null && targetType is ConstructorNode constructor)
        {
            string message = "构造函数上不能使用factory！";
            throw ErrorExtends.CreateError(Error.ProhibitFactory, message, Factory.Node);
        }

        var serviceType = GetServiceType() ?? throw new NotImplementedException($"{nameof(GetServiceType)}() 不应为空");
        var implementType = serviceType.ReplaceGenericArgument(targetType.GetNamedTypeSymbol());
        tw.WriteLine("// " + Node.GetFileLineInfo(Generator.project_dir));
        tw.WriteScope(() => this.Build(tw, serviceType, implementType));
        return;
    }

    public void Build(IndentedTextWriter tw, INamedTypeSymbol serviceType, INamedTypeSymbol implementType)
    {
        // The argument order is serviceType, then keyed if present, then the implementation
        // arguments, then the lifetime. For example, an unkeyed Transient class gives
        // service.Add(new ServiceDescriptor(serviceType, implementType,
        // ServiceLifetime.Transient)).
        List<string> argList = new List<string>(10) { "serviceType" };

        tw.WriteLine($"var serviceType = typeof({GetCodeType(serviceType)});");
        Build(tw, serviceType, argList, implementType);
        argList.Add($"ServiceLifetime.{Lifetime}");

        var args = string.Join(", ", argList);
        var tryStr = TryAdd ? "Try" : string.Empty;
        tw.WriteLine($"service.{tryStr}Add(new ServiceDescriptor({args}));");
    }

    private void Build(IndentedTextWriter tw, INamedTypeSymbol serviceType, List<string> arg, INamedTypeSymbol implementType)
    {
        bool isKeyed = TryAddKeyed(arg, tw);

        // A constructor target takes precedence over a factory, and a factory takes precedence
        // over a plain implementation type.
        if (this.targetType is ConstructorNode constructor)
            constructor.WriteCode(arg, tw, isKeyed, serviceType);
        else if (Factory != null)
            Factory.WriteCode(arg, serviceType, isKeyed);
        else
            this.AddImplementType(arg, tw, implementType);

        return;
    }

    private void AddImplementType(List<string> argList, IndentedTextWriter textWriter, INamedTypeSymbol? implementType)
    {
        if (implementType == null) throw new Exception($"{nameof(implementType)} 不应为空");
        var codeType = GetCodeType(implementType);
        textWriter.WriteLine($"var implementType = typeof({codeType});");
        argList.Add($"implementType");
    }

    INamedTypeSymbol GetCodeType(INamedTypeSymbol type)
    {
        // A type with any type-parameter argument becomes unbound, so Repo<T> is emitted as
        // typeof(Repo<>). A closed type such as Repo<int> is kept as is.
        if (!type.IsGenericType)
            return type;

        if (type.TypeArguments.Any(x => x.IsTypeParameter()))
            return type.ConstructUnboundGenericType();

        return type;
    }

    private bool TryAddKeyed(List<string> argList, IndentedTextWriter textWriter)
    {
        // The false result tells the constructor or factory writer that the descriptor carries no
        // key.
        if (Keyed == null)
            return false;

        textWriter.WriteLine($"object? keyed = {Keyed.GetKeyedCode(keyedType)};");

        argList.Add($"keyed");
        return true;
    }
}

/// <summary>
/// MicrosoftServiceLifetime
/// </summary>
public enum MsServiceLifetime
{
    /// <summary>
    /// Member names are written verbatim into ServiceLifetime.{name}. Their order sets the byte
    /// mapping: 0, 1, 2, 3.
    /// </summary>
    Singleton,
    Scoped,
    Transient,
    Unknown
}
