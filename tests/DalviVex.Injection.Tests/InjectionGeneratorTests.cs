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
}
