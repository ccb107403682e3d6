/*
 * Models one dependency-injection registration attribute and writes the registration call for it.
 * The base constructor passes the arguments to SetProperty: the first sets the lifetime, and named
 * ones set the key, try-add, factory, index or service type. Target is the nearest enclosing
 * constructor or class. GetServiceType picks the service type, ReplaceGeneric closes a generic
 * implementation over it, and BuildCode assembles the argument list and ends with one call such as
 * service.AddScoped(...).
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using DalviVex.Injection.Base;
using System.CodeDom.Compiler;

namespace DalviVex.Injection.Injections
{
    /// <summary> 服务生命周期 </summary>
    public enum MsServiceLifetime
    {
        /// <summary>
        /// The numeric values follow declaration order (0, 1, 2) because SetLifetime casts a parsed
        /// number straight to this enum, and the names are appended verbatim to the registration
        /// method name.
        /// </summary>
        Singleton = default,
        Scoped,
        Transient,
    }

    /// <summary> 依赖注入服务 </summary>
    public class InjectionAttribute(TransformData data) : AttributeBase<InjectionUnitBase>(data)
    {
        /// <summary> 生命周期 </summary>
        public MsServiceLifetime Lifetime { get; private set; } = MsServiceLifetime.Scoped;

        protected override InjectionUnitBase GetTarget()
        {
            // Ancestors walks outward from the attribute, so an attribute on a constructor binds
            // to that constructor before its class. OfType drops the nulls produced for other
            // nodes.
            return AttributeSyntax.Ancestors()
                .Select(CreateUnit).OfType<InjectionUnitBase>().FirstOrDefault()
            ?? throw new Exception($"找不到类型或构造函数: {data.SyntaxTree}");
        }

        private UnitBase? CreateUnit(SyntaxNode node)
        {
            return node switch
            {
                ClassDeclarationSyntax i => new ClassUnit(data, i),
                ConstructorDeclarationSyntax i => new ConstructorUnit(data, i),
                _ => null,
            };
        }

        /// <summary> 分组名 </summary>
        public override string GroupKey => Target.GroupKey;

        /// <summary> 获取当前目标特性的服务类型 </summary>
        public INamedTypeSymbol GetServiceType()
        {
            // Priority order: the attribute's generic argument, then the ServiceType named
            // argument, then the type the attribute sits on.
            return GenericArgument ?? PropertyServiceType ?? Target.Declaration;
        }

        /// <summary> 泛型替换 </summary>
        public ReplaceGeneric ReplaceGeneric => replaceGeneric ??= new(GetServiceType(), Target.Declaration);
        private ReplaceGeneric? replaceGeneric;

        /// <summary> 服务类型 </summary>
        public INamedTypeSymbol? PropertyServiceType { get; private set; }

        /// <summary> 匿名方法工厂 </summary>
        public FactoryUnit? Factory { get; private set; }

        /// <summary> 服务键 </summary>
        public object? Keyed { get; private set; }
        private ITypeSymbol? keyedType;

        /// <summary> 尝试添加服务 </summary>
        public bool TryAdd { get; private set; }

        /// <summary> 索引 </summary>
        public int Index { get; private set; }

        /// <summary> 添加键控服务 </summary>
        public bool IsKeyed { get; private set; }

        protected override void SetProperty(SeparatedSyntaxList<AttributeArgumentSyntax> arguments)
        {
            // The first argument is always read as the lifetime, named or not; the remaining
            // arguments are only read when they are named.
            SetLifetime(arguments[0].Expression);
            foreach (var argument in arguments.Skip(1))
            {
                SetProperty(argument);
            }
        }

        private void SetLifetime(ExpressionSyntax expression)
        {
            var value = data.GetConstantStringValue(expression) ?? "";
            // A constant that parses as a byte is cast to the enum, so "2" gives Transient.
            // Anything else keeps the Scoped initializer, which has already run because derived
            // initializers run before the base constructor that calls this.
            if (byte.TryParse(value, out var i))
            {
                Lifetime = (MsServiceLifetime)i;
            }
        }

        private void SetProperty(AttributeArgumentSyntax node)
        {
            var nameEquals = node.NameEquals;
            if (nameEquals is null) return;

            var name = nameEquals.Name.Identifier.Text;
            var expression = node.Expression;
            var value = data.GetConstantValue(expression);
            var valueText = $"{value}";

            switch (name)
            {
                case nameof(Keyed):
                    // IsKeyed follows whether the constant value is non-null, and keyedType is
                    // kept so the key code can be written in its own type.
                    Keyed = value.Value;
                    keyedType = data.GetTypeSymbol(expression);
                    IsKeyed = Keyed is not null;
                    break;
                // TryAdd and Index change only when the constant's text parses; otherwise they
                // keep false and 0.
                case nameof(TryAdd) when bool.TryParse(valueText, out var b):
                    TryAdd = b;
                    break;
                case nameof(Factory):
                    Factory = new(data, expression);
                    break;
                case nameof(Index) when int.TryParse(valueText, out var index):
                    Index = index;
                    break;
                case "ServiceType":
                    SetPropertyServiceType(expression);
                    break;
                default:
                    // Any other named argument stops generation with an exception.
                    throw new NotImplementedException($"待补充'{name}'");
            }
        }

        private void SetPropertyServiceType(ExpressionSyntax exp)
        {
            if (exp is not TypeOfExpressionSyntax typeOf)
            {
                throw Error.CreateUnexpected(exp);
            }
            PropertyServiceType = data.GetTypeSymbol(typeOf.Type) as INamedTypeSymbol;
        }

        internal override void Build(IndentedTextWriter writer)
        {
            // Writes a comment pointing at the attribute's source location, then writes the
            // registration inside its own scope so the serviceType, keyed and implementType locals
            // of separate registrations don't collide.
            writer.WriteLine($"// {AttributeSyntax.GetFileLineInfo("^")}");
            writer.WriteScope(() => BuildCode(writer));
        }

        private void BuildCode(IndentedTextWriter writer)
        {
            var strs = new List<string>();
            var serviceType = GetServiceType();
            var implementType = ReplaceGeneric.ImplementType;
            var serviceTypeCode = $"typeof({serviceType.TryUnGeneric().ToDisplayString()})";

            // Arguments are gathered in call order: service type, then key, then the
            // implementation type or factory, matching the parameter order of the registration
            // methods.
            if (Factory is not null)
            {
                AddServiceType();
                AddHandleKeyed();

                strs.Add(Factory.GetMethodPath(this));
            }
            else if (Target.CanSimple)
            {
                // When the service and implementation are the same type, only one typeof argument
                // is passed, for example service.AddScoped(typeof(Foo)).
                if (serviceType.EqualsDefault(implementType))
                {
                    strs.Add(serviceTypeCode);
                    AddHandleKeyed();
                }
                else if (serviceTypeCode.Contains("?"))
                {
                    // A display string containing "?" carries a nullable annotation, which is
                    // stripped before it goes into typeof.
                    AddServiceType(serviceTypeCode.Replace("?", ""));
                    AddHandleKeyed();
                    AddImplementType(implementType);
                }
                else
                {
                    AddServiceType();
                    AddHandleKeyed();
                    AddImplementType(implementType);
                }
            }
            else
            {
                // A generic service type that IsOriginalGenericType flags stops generation with an
                // error asking for generic arguments.
                if (serviceType.IsGenericType && serviceType.IsOriginalGenericType())
                {
                    throw ErrorExtends.CreateError(Error.RequireGenericArguments, "需要指定泛型实参！", AttributeSyntax);
                }
                AddServiceType();
                AddHandleKeyed();

                // The target writes its own remaining arguments and any setup code they need.
                Target.ImplementBuild(this, writer, strs);
            }

            writer.WriteLine($"{GetMethodName()}({strs.JoinString(", ")});");

            // 添加服务类型
            void AddServiceType(string? type = null)
            {
                strs.Add("serviceType");
                writer.WriteLine($"var serviceType = {type ?? serviceTypeCode};");
            }

            // 添加实现类型
            void AddImplementType(INamedTypeSymbol implementType)
            {
                var code = implementType.TryUnGeneric().ToDisplayString().Replace("?", "");
                writer.WriteLine($"var implementType = typeof({code});");
                strs.Add("implementType");
            }

            // 处理键控类型
            void AddHandleKeyed()
            {
                SendKeyed(writer, strs);
            }
        }

        private void SendKeyed(IndentedTextWriter writer, List<string> arguments)
        {
            // With no key, nothing is written and the argument list stays unkeyed.
            if (Keyed is null) return;

            arguments.Add("keyed");
            writer.WriteLine($"object? keyed = {Keyed.GetKeyedCode(keyedType)};");
        }

        private string GetMethodName()
        {
            var tryAdd = TryAdd ? "TryAdd" : "Add";
            var keyed = IsKeyed ? "Keyed" : "";
            var lifetime = Lifetime.ToString();
            // For example, TryAdd with a key and a Transient lifetime gives
            // service.TryAddKeyedTransient, while the defaults give service.AddScoped.
            return "service." + tryAdd + keyed + lifetime;
        }
    }
}
