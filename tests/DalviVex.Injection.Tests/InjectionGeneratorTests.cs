/*
 * Each test writes a consumer source using AddService and runs it through Generate. It then checks
 * either the ServiceDescriptor list filled by the generated Use method or what a provider built
 * from it resolves. Together the tests cover lifetimes, service-type mapping with open and closed
 * generics, keyed registration, TryAdd, factories, constructor-level attributes, ordering by
 * Index, diagnostic ids and the partial UseStart and UseEnd hooks.
 */
using Microsoft.Extensions.DependencyInjection;

namespace DalviVex.Injection.Tests;

public class InjectionGeneratorTests
{
    [Fact]
    public void AddService_on_a_class_registers_the_class_with_its_lifetime()
    {
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton)]
            public class Clock { }
            [AddService(ServiceLifetime.Scoped)]
            public class Unit { }
            [AddService(ServiceLifetime.Transient)]
            public class Job { }
            """);

        // Assert.Equal compares the sequences element by element, so the registrations must appear
        // in the classes' declaration order.
        var registered = run.Use().Select(x => (x.ServiceType, x.ImplementationType, x.Lifetime));
        Assert.Equal(
            [
                (run.Type("Clock"), run.Type("Clock"), ServiceLifetime.Singleton),
                (run.Type("Unit"), run.Type("Unit"), ServiceLifetime.Scoped),
                (run.Type("Job"), run.Type("Job"), ServiceLifetime.Transient),
            ], registered);
    }

    [Fact]
    public void The_service_type_maps_to_the_implementation_and_generics_are_closed_or_kept_open()
    {
        // Repo<T> is registered open through ServiceType = typeof(IRepo<>), H<T> only under the
        // closed IS<long>, and A under an interface closed over an array type.
        var run = new Generate("""
            public interface IClock { }
            [AddService<IClock>(ServiceLifetime.Singleton)]
            public class Clock : IClock { }
            public interface IRepo<T> { }
            [AddService(ServiceLifetime.Scoped, ServiceType = typeof(IRepo<>))]
            public class Repo<T> : IRepo<T> { }
            public interface IS<T> { }
            [AddService<IS<long>>(ServiceLifetime.Scoped)]
            public class H<T> : IS<T> { }
            [AddService<IS<int[]>>(ServiceLifetime.Scoped)]
            public class A : IS<int[]> { }
            """);

        using var provider = run.Use().BuildServiceProvider();
        Assert.Equal(run.Type("Clock"), provider.GetRequiredService(run.Type("IClock")).GetType());
        // Asking for IRepo<int> yields Repo<int>, so the open registration was kept open for the
        // container to close.
        Assert.Equal(run.Type("Repo`1").MakeGenericType(typeof(int)), provider.GetRequiredService(run.Type("IRepo`1").MakeGenericType(typeof(int))).GetType());
        // IS<long> resolves to H<long>, which means the service type's argument closed the generic
        // implementation.
        Assert.Equal(run.Type("H`1").MakeGenericType(typeof(long)), provider.GetRequiredService(run.Type("IS`1").MakeGenericType(typeof(long))).GetType());
        Assert.Equal(run.Type("A"), provider.GetRequiredService(run.Type("IS`1").MakeGenericType(typeof(int[]))).GetType());
    }

    [Fact]
    public void Keyed_registers_by_a_string_number_bool_char_or_enum_key()
    {
        // Five attributes on one class give five keyed singletons, one for each kind of key.
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton, Keyed = "a")]
            [AddService(ServiceLifetime.Singleton, Keyed = 5)]
            [AddService(ServiceLifetime.Singleton, Keyed = true)]
            [AddService(ServiceLifetime.Singleton, Keyed = 'c')]
            [AddService(ServiceLifetime.Singleton, Keyed = Side.Right)]
            public class K { }
            public enum Side { Left, Right }
            """);

        using var provider = run.Use().BuildServiceProvider();
        var k = run.Type("K");
        Assert.IsType(k, provider.GetRequiredKeyedService(k, "a"));
        Assert.IsType(k, provider.GetRequiredKeyedService(k, 5));
        Assert.IsType(k, provider.GetRequiredKeyedService(k, true));
        Assert.IsType(k, provider.GetRequiredKeyedService(k, 'c'));
        // Side exists only in the compiled assembly, so the key is built with Enum.ToObject. The
        // value 1 is Right, its second member.
        Assert.IsType(k, provider.GetRequiredKeyedService(k, Enum.ToObject(run.Type("Side"), 1)));
        // K has no unkeyed registration, so a plain lookup returns null.
        Assert.Null(provider.GetService(k));
    }

    [Fact]
    public void TryAdd_skips_a_service_that_is_already_registered()
    {
        var run = new Generate("""
            public interface IS { }
            [AddService<IS>(ServiceLifetime.Singleton, TryAdd = true)]
            public class First : IS { }
            [AddService<IS>(ServiceLifetime.Singleton, TryAdd = true)]
            public class Second : IS { }
            """);

        // Only one descriptor remains, because the second TryAdd finds IS already registered by
        // First and adds nothing.
        Assert.Equal(run.Type("First"), Assert.Single(run.Use()).ImplementationType);
    }

    [Fact]
    public void Factory_names_the_static_method_that_creates_the_service()
    {
        // The unkeyed registration uses the Make that takes only the provider, and the keyed one
        // uses the overload that also takes the key, giving "standard" and "keyed k".
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton, Factory = nameof(Make))]
            [AddService(ServiceLifetime.Singleton, Factory = "Make", Keyed = "k")]
            public class F
            {
                public string From { get; init; } = "";
                public static F Make(IServiceProvider s) => new F { From = "standard" };
                public static F Make(IServiceProvider s, object? key) => new F { From = "keyed " + key };
            }
            """);

        using var provider = run.Use().BuildServiceProvider();
        var f = run.Type("F");
        Assert.Equal("standard", Generate.Get(provider.GetRequiredService(f), "From"));
        Assert.Equal("keyed k", Generate.Get(provider.GetRequiredKeyedService(f, "k"), "From"));
    }

    [Fact]
    public void AddService_on_a_constructor_calls_that_constructor()
    {
        // The attribute on C's second constructor selects it over the parameterless one.
        // FromKeyedServices resolves K by the key "a", and ServiceKey receives the registration
        // key "x".
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton, Keyed = "a")]
            public class K { }
            public class C
            {
                public object? Dependency { get; }
                public string Key { get; } = "";
                public C() { }
                [AddService(ServiceLifetime.Singleton, Keyed = "x")]
                public C([FromKeyedServices("a")] K k, [ServiceKey] string key) => (Dependency, Key) = (k, key);
            }
            public class Only
            {
                [AddService(ServiceLifetime.Transient)]
                public Only(K? k = null) { }
            }
            """);

        var services = run.Use();
        using var provider = services.BuildServiceProvider();
        var c = provider.GetRequiredKeyedService(run.Type("C"), "x");
        // K is a singleton, so getting the same instance proves the generated call passed the
        // keyed dependency.
        Assert.Same(provider.GetRequiredKeyedService(run.Type("K"), "a"), Generate.Get(c, "Dependency"));
        Assert.Equal("x", Generate.Get(c, "Key"));
        // Only's single constructor takes an optional parameter, and its descriptor still names
        // Only as the implementation type.
        Assert.Equal(run.Type("Only"), services.Single(x => x.ServiceType == run.Type("Only")).ImplementationType);
    }

    [Fact]
    public void Index_orders_the_registrations_of_a_class()
    {
        // The Index 2 attribute is written first, so the expected order "first", "second" shows
        // that Index, not source order, decides the sequence.
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton, Index = 2, Keyed = "second")]
            [AddService(ServiceLifetime.Singleton, Index = 1, Keyed = "first")]
            public class I { }
            """);

        Assert.Equal(["first", "second"], run.Use().Select(x => x.ServiceKey));
    }

    [Fact]
    public void Each_fault_is_reported_with_its_diagnostic()
    {
        // Seven declarations each carry one misuse of a factory, an options type or an open
        // service type on a constructor, and one id is expected per declaration. No sc07 is
        // expected.
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton, Factory = "Missing")]
            public class D1 { }
            [AddService(ServiceLifetime.Singleton, Factory = nameof(M))]
            public class D2 { public static D2 M() => new(); }
            [AddService(ServiceLifetime.Singleton, Keyed = "k", Factory = nameof(M))]
            public class D3 { public static D3 M(IServiceProvider s) => new(); }
            [AddService(ServiceLifetime.Singleton, Factory = nameof(M))]
            public class D4 { public D4 M(IServiceProvider s) => new(); }
            public class D5
            {
                [AddService(ServiceLifetime.Singleton, Factory = nameof(M))]
                public D5() { }
                public static D5 M(IServiceProvider s) => new();
            }
            [AddOptions(Type = typeof(O6<>))]
            public class O6<T> { }
            public interface IX<T> { }
            public class D8<T> : IX<T>
            {
                [AddService(ServiceLifetime.Singleton, ServiceType = typeof(IX<>))]
                public D8() { }
                public D8(int i) { }
            }
            """);

        // Order sorts the ids, so the check does not depend on the order in which the generators
        // report them.
        Assert.Equal(["sc01", "sc02", "sc03", "sc04", "sc05", "sc06", "sc08"], run.GeneratorDiagnostics.Select(x => x.Id).Order());
    }

    [Fact]
    public void A_failing_registration_leaves_its_diagnostic_and_the_next_one_still_registers()
    {
        // Create is an internal instance method, which makes this registration fail, while Good
        // after it must still be emitted.
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton, Factory = nameof(Create))]
            public class A { internal A Create(IServiceProvider s) => new A(); }

            [AddService(ServiceLifetime.Singleton)]
            public class Good { }
            """);

        Assert.Equal("sc04", Assert.Single(run.GeneratorDiagnostics).Id);
        Assert.Equal(run.Type("Good"), Assert.Single(run.Use()).ServiceType);
    }

    [Fact]
    public void UseStart_and_UseEnd_run_before_and_after_the_registrations()
    {
        // The partial class lies in Root, the default root namespace Generate sets, so these
        // bodies implement the generated hooks.
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton)]
            public class Clock { }
            namespace Root
            {
                public static partial class DalviVexInjectionExtensions
                {
                    static partial void UseStart(IServiceCollection service, Microsoft.Extensions.Configuration.IConfigurationManager? config) => service.AddKeyedSingleton<object>("start", new object());
                    static partial void UseEnd(IServiceCollection service, Microsoft.Extensions.Configuration.IConfigurationManager? config) => service.AddKeyedSingleton<object>("end", new object());
                }
            }
            """);

        // The null key in the middle is the unkeyed Clock, which shows UseStart running before the
        // registrations and UseEnd after them.
        Assert.Equal(["start", null, "end"], run.Use().Select(x => x.ServiceKey));
    }
}
