// The host's part: the generators run in this project's build and write UseSample.
using DalviVex;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Sample;

// The key "Greeting:Text" lies under the section named by AddOptions("Greeting") on
// GreetingOptions, so Greeter returns this text instead of the empty default.
var config = new ConfigurationManager();
config.AddInMemoryCollection(new Dictionary<string, string?> { ["Greeting:Text"] = "Hello from configuration" });

// UseSample is generated from the attributes below and receives the configuration as the source
// for options binding.
using var provider = new ServiceCollection().UseSample(config).BuildServiceProvider();

var clock = provider.GetRequiredService<Clock>();
// Clock is registered as a singleton, so resolving it twice gives the same instance and this
// prints True.
Console.WriteLine($"Clock (singleton): {clock.GetType().Name}, same instance: {ReferenceEquals(clock, provider.GetRequiredService<Clock>())}");
var greeter = provider.GetRequiredService<IGreeter>();
Console.WriteLine($"IGreeter -> {greeter.GetType().Name}: {greeter.Greet()}");
Console.WriteLine($"GreetingOptions.Text: {provider.GetRequiredService<IOptions<GreetingOptions>>().Value.Text}");

[AddService(ServiceLifetime.Singleton)]
class Clock { }

interface IGreeter { string Greet(); }

[AddService<IGreeter>(ServiceLifetime.Transient)]
class Greeter(IOptions<GreetingOptions> options) : IGreeter
{
    public string Greet() => options.Value.Text;
}

[AddOptions("Greeting")]
class GreetingOptions
{
    public string Text { get; set; } = "";
}
