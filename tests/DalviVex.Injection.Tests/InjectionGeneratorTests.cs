using Microsoft.Extensions.DependencyInjection;

namespace DalviVex.Injection.Tests;

public class InjectionGeneratorTests
{
    [Fact]
    public void AddService_on_a_class_registers_the_class_as_a_singleton()
    {
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton)]
            public class Clock { }
            """);

        var clock = run.Type("Clock");
        var descriptor = Assert.Single(run.Use());
        Assert.Equal(ServiceLifetime.Singleton, descriptor.Lifetime);
        Assert.Equal(clock, descriptor.ServiceType);
        Assert.Equal(clock, descriptor.ImplementationType);
    }

    [Fact]
    public void A_failing_registration_leaves_its_diagnostic_and_the_next_one_still_registers()
    {
        var run = new Generate("""
            [AddService(ServiceLifetime.Singleton, Factory = nameof(Create))]
            public class A { internal A Create(IServiceProvider s) => new A(); }

            [AddService(ServiceLifetime.Singleton)]
            public class Good { }
            """);

        Assert.Equal("sc04", Assert.Single(run.GeneratorDiagnostics).Id);
        Assert.Equal(run.Type("Good"), Assert.Single(run.Use()).ServiceType);
    }
}
