/*
 * Tests that AddOptions binds configuration sections, named options and explicit or closed generic
 * option types. They also test that build properties change the generated namespace, the method
 * name and the recorded paths.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace DalviVex.Injection.Tests;

public class OptionsGeneratorTests
{
    [Fact]
    public void AddOptions_binds_the_configured_values()
    {
        // O binds twice: to section "Sec", and as named options "n" from "Named". G<string> names
        // no section, and its V reads the root key.
        var run = new Generate("""
            [AddOptions("Sec")]
            [AddOptions("Named", Name = "n")]
            public class O { public string V { get; set; } = ""; }
            [AddOptions<P>("P")]
            public class P { public string V { get; set; } = ""; }
            [AddOptions(Type = typeof(G<string>))]
            public class G<T> { public T? V { get; set; } }
            """);
        var config = new ConfigurationManager();
        config.AddInMemoryCollection(new Dictionary<string, string?> { ["Sec:V"] = "sec", ["Named:V"] = "named", ["P:V"] = "p", ["V"] = "root" });

        using var provider = run.Use(config).BuildServiceProvider();
        object Options(Type type) => Generate.Get(provider.GetRequiredService(typeof(IOptions<>).MakeGenericType(type)), "Value")!;
        var o = run.Type("O");
        var monitor = provider.GetRequiredService(typeof(IOptionsMonitor<>).MakeGenericType(o));
        // O exists only in the compiled assembly, so the named options are read through
        // IOptionsMonitor.Get called by reflection.
        var named = monitor.GetType().GetMethod("Get")!.Invoke(monitor, ["n"])!;
        Assert.Equal("sec", Generate.Get(Options(o), "V"));
        Assert.Equal("named", Generate.Get(named, "V"));
        Assert.Equal("p", Generate.Get(Options(run.Type("P")), "V"));
        Assert.Equal("root", Generate.Get(Options(run.Type("G`1").MakeGenericType(typeof(string))), "V"));
    }

    [Fact]
    public void Build_properties_set_the_namespace_the_method_name_and_the_project_dir()
    {
        const string source = """
            [AddService(ServiceLifetime.Singleton)]
            public class Clock { }
            [AddOptions]
            public class O { }
            """;
        // The second run sets a method name instead of projectdir. "Add All" becomes "Add_All",
        // while "My.App" gives the default name UseMy_App.
        var run = new Generate(source, ("build_property.rootnamespace", "My.App"), ("build_property.projectdir", "/work/proj/"));
        var named = new Generate(source, ("build_property.rootnamespace", "My.App"), ("build_property.dalvivex_injection_usemethodname", "Add All"));

        Assert.NotNull(run.Type("My.App.DalviVexInjectionExtensions").GetMethod("UseMy_App"));
        Assert.NotNull(named.Type("My.App.DalviVexInjectionExtensions").GetMethod("Add_All"));
        // The source lives at /work/proj/Input.cs and the project dir is /work/proj/, so the
        // generated comment shows the relative name.
        Assert.Contains("// Input.cs : ", run.Source("Options.Extension.cs"));
        Assert.Contains("project_dir : /work/proj/", run.Source("DalviVex.Config.cs"));
        Assert.Contains("use_method_name : Add_All", named.Source("DalviVex.Config.cs"));
    }
}
