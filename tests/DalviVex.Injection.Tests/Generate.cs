/*
 * Builds an in-memory compilation from a test source with shared global usings and framework
 * references. It runs the injection and options generators over it, with build properties given as
 * key/value pairs, and keeps the updated compilation, the generator diagnostics and the run
 * result. Tests read generated text with Source, compile and load the assembly lazily through
 * Assembly, and call the generated extension method through Use.
 */
using System.Collections.Immutable;
using System.Reflection;
using DalviVex.Injection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DalviVex.Injection.Tests;

/// <summary>
/// Runs both generators over a source as the compiler does for a consumer project, then compiles
/// and loads the result.
/// </summary>
internal sealed class Generate
{
    /// <summary>
    /// Prepended to every source so that test snippets can use the attributes and ServiceLifetime
    /// without their own using directives.
    /// </summary>
    private const string Usings = """
        global using System;
        global using System.Collections.Generic;
        global using DalviVex;
        global using Microsoft.Extensions.DependencyInjection;

        """;

    /// <summary>
    /// Only System.*, Microsoft.Extensions.*, netstandard and mscorlib are taken from the running
    /// process's trusted platform assemblies, so the compilation sees the framework plus the DI,
    /// options and configuration libraries.
    /// </summary>
    private static readonly MetadataReference[] References = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
        .Split(Path.PathSeparator)
        .Where(path => Path.GetFileName(path) is var name && (name.StartsWith("System.") || name.StartsWith("Microsoft.Extensions.") || name is "netstandard.dll" or "mscorlib.dll"))
        .Select(path => MetadataReference.CreateFromFile(path))
        .ToArray();

    public Compilation Output { get; }
    public ImmutableArray<Diagnostic> GeneratorDiagnostics { get; }
    public GeneratorDriverRunResult RunResult { get; }
    private readonly string root;

    public Generate(string source, params (string Key, string Value)[] options)
    {
        var parseOptions = new CSharpParseOptions(LanguageVersion.Latest);
        // The fixed path under /work/proj/ lets a test that sets projectdir to "/work/proj/" see
        // the file named relative to it, as "Input.cs".
        var tree = CSharpSyntaxTree.ParseText(Usings + source, parseOptions, path: "/work/proj/Input.cs");
        // A fresh GUID in the assembly name lets each test load its own assembly into the same
        // process without a name clash.
        var compilation = CSharpCompilation.Create("Input" + Guid.NewGuid().ToString("N"), [tree], References,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
        // With no options, the root namespace defaults to "Root". When options are given without
        // one, root becomes "_root_namespace", the namespace Use then searches.
        if (options.Length == 0) options = [("build_property.rootnamespace", "Root")];
        root = options.FirstOrDefault(x => x.Key == "build_property.rootnamespace").Value ?? "_root_namespace";

        GeneratorDriver driver = CSharpGeneratorDriver.Create(
            [new InjectionGenerator().AsSourceGenerator(), new OptionsGenerator().AsSourceGenerator()],
            parseOptions: parseOptions, optionsProvider: new ConfigOptions(options));
        // The returned driver must be kept, because the run result is read from it and not from
        // the driver before the run.
        driver = driver.RunGeneratorsAndUpdateCompilation(compilation, out var output, out var diagnostics);
        Output = output;
        GeneratorDiagnostics = diagnostics;
        RunResult = driver.GetRunResult();
    }

    /// <summary> Errors of the compiled result, generated files included </summary>
    public IEnumerable<Diagnostic> Errors => Output.GetDiagnostics().Where(x => x.Severity == DiagnosticSeverity.Error);

    /// <summary> The text of a generated file, found by the end of its name </summary>
    public string Source(string fileName) => RunResult.Results.SelectMany(x => x.GeneratedSources)
        .First(x => x.HintName.EndsWith(fileName)).SourceText.ToString();

    private Assembly? assembly;
    public Assembly Assembly => assembly ??= Load();

    private Assembly Load()
    {
        // Loading first asserts that there are no errors and that emit succeeds, so any test
        // touching Assembly fails at the first compile fault.
        Assert.Empty(Errors);
        using var stream = new MemoryStream();
        var emit = Output.Emit(stream);
        Assert.True(emit.Success);
        return Assembly.Load(stream.ToArray());
    }

    public Type Type(string name) => Assembly.GetType(name, throwOnError: true)!;

    /// <summary> Calls the generated Use method, the one method of the generated class that is public </summary>
    public ServiceCollection Use(IConfigurationManager? config = null)
    {
        var services = new ServiceCollection();
        // Single throws unless the generated class has exactly one public static method.
        var method = Type($"{root}.DalviVexInjectionExtensions").GetMethods(BindingFlags.Public | BindingFlags.Static).Single();
        method.Invoke(null, [services, config]);
        return services;
    }

    /// <summary> Reads a property of an object of the compiled source </summary>
    public static object? Get(object target, string property) => target.GetType().GetProperty(property)!.GetValue(target);

    /// <summary>
    /// Supplies the test's pairs as global build properties, while per-file options are always
    /// empty.
    /// </summary>
    private sealed class ConfigOptions((string Key, string Value)[] options) : AnalyzerConfigOptionsProvider
    {
        private static readonly Options Empty = new([]);
        public override AnalyzerConfigOptions GlobalOptions { get; } = new Options(options);
        public override AnalyzerConfigOptions GetOptions(SyntaxTree tree) => Empty;
        public override AnalyzerConfigOptions GetOptions(AdditionalText textFile) => Empty;
    }

    private sealed class Options((string Key, string Value)[] options) : AnalyzerConfigOptions
    {
        public override bool TryGetValue(string key, out string value)
        {
            // A missing key yields the default tuple, whose Value is null, so TryGetValue returns
            // false. With duplicate keys, the first one wins.
            value = options.FirstOrDefault(x => x.Key == key).Value!;
            return value is not null;
        }
    }
}
