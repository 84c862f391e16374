/*
 * Defines a command-line tool with three subcommands and runs whichever one the arguments select.
 * The first turns source trees into templates, the second syncs templates back into source, and
 * the third writes a new library project directory. Each action parses its Key=Value style
 * arguments first and stops with exit code 1 on the first malformed entry, before any work is
 * done. After that, it hands the parsed values to a converter, a syncer, or the project generator
 * and embedded resources. The action's integer result becomes the process exit code.
 */
using System.CommandLine;
using SourceDistribution.Cli;
using SourceDistribution.Shared;
using SourceDistribution.Shared.SourceToTemplate;
using SourceDistribution.Shared.TemplateToSource;

// The subcommands are only attached at the end, so every option and action must be set up before
// Parse runs.
var root_command = new RootCommand("Source distribution converter tool");

// === source-to-template subcommand ===
var source_option = new Option<string[]>("--source")
{
    Description = "source_path=output_prefix mappings",
    Required = true,
    AllowMultipleArgumentsPerToken = true
};

var output_dir_option = new Option<string>("--output-dir")
{
    Description = "Base output directory",
    Required = true
};

// AllowMultipleArgumentsPerToken lets one flag take several values, so "--replacement A=X B=Y"
// gives two entries.
var replacement_option = new Option<string[]>("--replacement")
{
    Description = "SourcePattern=TokenName pairs",
    Required = true,
    AllowMultipleArgumentsPerToken = true
};

var extensions_option = new Option<string[]>("--extensions")
{
    Description = "File extensions filter (e.g. *.cs *.razor*)",
    AllowMultipleArgumentsPerToken = true
};

// The default is used only when --exclude is absent; giving the flag replaces "obj/" rather than
// adding to it.
var exclude_option = new Option<string[]>("--exclude")
{
    Description = "Exclude patterns",
    AllowMultipleArgumentsPerToken = true,
    DefaultValueFactory = _ => ["obj/"]
};

var s2t_command = new Command("source-to-template", "Convert source files to .pp template files")
{
    source_option,
    output_dir_option,
    replacement_option,
    extensions_option,
    exclude_option
};

s2t_command.SetAction((result, cancellation_token) =>
{
    var source_args = result.GetValue(source_option)!;
    var output_dir = result.GetValue(output_dir_option)!;
    var replacement_args = result.GetValue(replacement_option)!;
    var extensions = result.GetValue(extensions_option);
    // An empty extension list is passed on as null rather than as an empty filter.
    if (extensions is { Length: 0 }) extensions = null;
    var exclude = result.GetValue(exclude_option)!;

    var logger = new ConsoleSyncLogger();

    var replacements = new List<ReplacementPair>();
    // Each pair is split at its first '=', so "Foo=BAR=X" becomes pattern "Foo" and token "BAR=X".
    // All replacements are checked before the source mappings.
    foreach (var rep in replacement_args)
    {
        var eq = rep.IndexOf('=');
        if (eq < 0)
        {
            Console.Error.WriteLine($"❌ Invalid replacement format: {rep} (expected SourcePattern=TokenName)");
            return Task.FromResult(1);
        }
        replacements.Add(new ReplacementPair
        {
            SourcePattern = rep[..eq],
            TokenName = rep[(eq + 1)..]
        });
    }

    // Source mappings use the same first-'=' split; "src=out" becomes ("src", "out").
    var source_mappings = new List<(string SourcePath, string OutputPrefix)>();
    foreach (var src in source_args)
    {
        var eq = src.IndexOf('=');
        if (eq < 0)
        {
            Console.Error.WriteLine($"❌ Invalid source format: {src} (expected source_path=output_prefix)");
            return Task.FromResult(1);
        }
        source_mappings.Add((src[..eq], src[(eq + 1)..]));
    }

    // The conversion runs synchronously inside the action. Its result is not checked, so only an
    // exception keeps the success message from printing.
    var converter = new SourceToTemplateConverter(replacements, logger);
    converter.ConvertDirectory(new ConvertDirectoryOptions
    {
        SourceMappings = source_mappings,
        OutputDirectory = output_dir,
        FileExtensions = extensions,
        ExcludePatterns = exclude
    });

    Console.WriteLine("✅ source-to-template complete.");
    return Task.FromResult(0);
});

// === template-to-source subcommand ===
var t2s_source_folder_option = new Option<string>("--source-folder")
{
    Description = "Template source folder",
    Required = true
};

var t2s_target_folder_option = new Option<string>("--target-folder")
{
    Description = "Target output folder",
    Required = true
};

// The values are parsed into a case-insensitive dictionary further down, so token names match
// regardless of case.
var preprocessor_value_option = new Option<string[]>("--preprocessor-value")
{
    Description = "TokenName=Value pairs",
    Required = true,
    AllowMultipleArgumentsPerToken = true
};

var delete_superfluous_option = new Option<bool>("--delete-superfluous")
{
    Description = "Delete files not in source"
};

var gitignore_use_wildcard_option = new Option<bool>("--gitignore-use-wildcard")
{
    Description = "Use wildcard gitignore mode"
};

var t2s_command = new Command("template-to-source", "Sync template files to source files")
{
    t2s_source_folder_option,
    t2s_target_folder_option,
    preprocessor_value_option,
    delete_superfluous_option,
    gitignore_use_wildcard_option
};

t2s_command.SetAction((result, cancellation_token) =>
{
    var source_folder = result.GetValue(t2s_source_folder_option)!;
    var target_folder = result.GetValue(t2s_target_folder_option)!;
    var preprocessor_args = result.GetValue(preprocessor_value_option)!;
    var delete_superfluous = result.GetValue(delete_superfluous_option);
    var gitignore_use_wildcard = result.GetValue(gitignore_use_wildcard_option);

    var logger = new ConsoleSyncLogger();

    // Because the comparer ignores case, "Name=a" followed by "name=b" leaves one entry with value
    // "b", since later entries overwrite earlier ones.
    var preprocessor_values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var kv in preprocessor_args)
    {
        var eq = kv.IndexOf('=');
        if (eq < 0)
        {
            Console.Error.WriteLine($"❌ Invalid preprocessor-value format: {kv} (expected TokenName=Value)");
            return Task.FromResult(1);
        }
        preprocessor_values[kv[..eq]] = kv[(eq + 1)..];
    }

    var syncer = new TemplateToSourceSyncer(logger);
    // Sync reports success as a boolean, and false maps to exit code 1.
    if (syncer.Sync(new SyncOptions
    {
        SourceFolder = source_folder,
        TargetFolder = target_folder,
        DeleteSuperfluous = delete_superfluous,
        GitIgnoreUseWildcard = gitignore_use_wildcard,
        PreprocessorValues = preprocessor_values
    }))
    {
        Console.WriteLine("✅ template-to-source complete.");
        return Task.FromResult(0);
    }

    Console.Error.WriteLine("❌ template-to-source failed.");
    return Task.FromResult(1);
});

// === create-library-project subcommand ===
var clp_output_dir_option = new Option<string>("--output-dir")
{
    Description = "Output directory",
    Required = true
};

// The name becomes both the .csproj file name and, with its dots removed, the short id substituted
// into the build files.
var clp_package_name_option = new Option<string>("--package-name")
{
    Description = "Package name (e.g. lr.Shared.Collections)",
    Required = true
};

var clp_package_ref_option = new Option<string[]>("--package-reference")
{
    Description = "NuGet package names (no versions)",
    AllowMultipleArgumentsPerToken = true
};

var clp_framework_ref_option = new Option<string[]>("--framework-reference")
{
    Description = "Framework reference names",
    AllowMultipleArgumentsPerToken = true
};

var clp_project_ref_option = new Option<string[]>("--project-reference")
{
    Description = "Other library names (e.g. lr.Shared.Collections)",
    AllowMultipleArgumentsPerToken = true
};

var clp_property_option = new Option<string[]>("--property")
{
    Description = "Custom MSBuild properties as Key=Value pairs",
    AllowMultipleArgumentsPerToken = true
};

var clp_command = new Command("create-library-project", "Generate a library project directory with csproj and MSBuild files")
{
    clp_output_dir_option,
    clp_package_name_option,
    clp_package_ref_option,
    clp_framework_ref_option,
    clp_project_ref_option,
    clp_property_option
};

clp_command.SetAction((result, cancellation_token) =>
{
    var output_dir = result.GetValue(clp_output_dir_option)!;
    var package_name = result.GetValue(clp_package_name_option)!;
    // Omitted list options become empty arrays, so the generator can rely on Count without null
    // checks.
    var package_refs = result.GetValue(clp_package_ref_option) ?? [];
    var framework_refs = result.GetValue(clp_framework_ref_option) ?? [];
    var project_refs = result.GetValue(clp_project_ref_option) ?? [];
    var props_raw = result.GetValue(clp_property_option) ?? [];

    // The short id strips every dot, e.g. "daldelio.Shared.Collections" becomes
    // "daldelioSharedCollections", and is substituted into both build files.
    var package_id_short = package_name.Replace(".", "");

    // Unlike preprocessor values, property keys are compared case-sensitively; a repeated key
    // keeps its last value.
    var custom_props = new Dictionary<string, string>();
    foreach (var kv in props_raw)
    {
        var eq = kv.IndexOf('=');
        if (eq < 0)
        {
            Console.Error.WriteLine($"❌ Invalid property format: {kv} (expected Key=Value)");
            return Task.FromResult(1);
        }
        custom_props[kv[..eq]] = kv[(eq + 1)..];
    }

    // Creating an existing directory is a no-op, and each WriteAllText below overwrites any file
    // of the same name.
    Directory.CreateDirectory(output_dir);

    // Generate csproj
    var csproj_content = LibraryProjectGenerator.Generate(package_refs, framework_refs, project_refs, custom_props);
    // File.WriteAllText writes UTF-8 without a byte order mark, matching the declaration-free XML
    // from the generator.
    File.WriteAllText(Path.Combine(output_dir, package_name + ".csproj"), csproj_content);

    // Write LibraryProject.props
    // The embedded props resource has a different name from the file written, which must be
    // "LibraryProject.props" because the generated project imports that exact name.
    File.WriteAllText(
        Path.Combine(output_dir, "LibraryProject.props"),
        EmbeddedResources.LibraryProjectProps());

    // Write SourceDistributionTargetBuild.props (with substitution)
    File.WriteAllText(
        Path.Combine(output_dir, "SourceDistributionTargetBuild.props"),
        EmbeddedResources.TargetBuildProps().Replace("__PackageIdShort__", package_id_short));

    // Write SourceDistributionTargetBuild.targets (with substitution)
    File.WriteAllText(
        Path.Combine(output_dir, "SourceDistributionTargetBuild.targets"),
        EmbeddedResources.TargetBuildTargets().Replace("__PackageIdShort__", package_id_short));

    // Write SourceDistributionFragment.cs
    File.WriteAllText(
        Path.Combine(output_dir, "SourceDistributionFragment.cs"),
        EmbeddedResources.FragmentCs());

    // Copy SourceDistribution.Shared.dll
    File.WriteAllBytes(
        Path.Combine(output_dir, "SourceDistribution.Shared.dll"),
        EmbeddedResources.SharedDll());

    Console.WriteLine($"✅ Created library project in {output_dir}");
    return Task.FromResult(0);
});

// === root command dispatch ===
root_command.Add(s2t_command);
// Each subcommand's name must be distinct under the root for dispatch to pick it.
root_command.Add(t2s_command);
root_command.Add(clp_command);

// InvokeAsync runs the matched action and returns its value; parse errors, such as a missing
// required option, are reported by the library with a nonzero code.
return await root_command.Parse(args).InvokeAsync();
