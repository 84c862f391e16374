using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace SourceDistribution.Tests;

public class CliTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, and Dispose removes it with all contents, so
    /// tests never see each other's files.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("sd-tests-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    // The program's own entry point, with the arguments a user types.
    private static int Run(params string[] args) =>
        (int)Assembly.Load("SourceDistribution.Cli").EntryPoint!.Invoke(null, [args])!;

    private string Write(string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Slashes are normalized and names sorted ordinally, so the arrays compare equally on every
    /// platform.
    /// </summary>
    private static string[] Files(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).Order(StringComparer.Ordinal).ToArray();

    [Fact]
    public void SourceToTemplate_converts_matching_files_outside_excluded_folders()
    {
        Write("src/A.cs", "namespace Acme.Lib;");
        Write("src/sub/B.cs", "class B { string n = \"Acme.Lib.B\"; }");
        // No exclude option is passed, yet the expected output leaves out both obj files, at the
        // top and nested.
        Write("src/obj/C.cs", "Acme.Lib");
        Write("src/sub/obj/D.cs", "Acme.Lib");
        // notes.txt is left out by the *.cs extension filter.
        Write("src/notes.txt", "Acme.Lib");
        var out_dir = Path.Combine(root, "out");

        // The =Lib suffix on --source becomes the output prefix, hence the Lib/ folder in the
        // expected paths.
        Assert.Equal(0, Run("source-to-template", "--source", Path.Combine(root, "src") + "=Lib", "--output-dir", out_dir,
            "--replacement", "Acme.Lib=RootNamespace", "--extensions", "*.cs"));

        Assert.Equal(["Lib/A.cs.pp", "Lib/sub/B.cs.pp"], Files(out_dir));
        Assert.Equal("namespace $RootNamespace$;", File.ReadAllText(Path.Combine(out_dir, "Lib/A.cs.pp")));
        // Only the Acme.Lib part of the string literal is replaced, leaving .B after the token.
        Assert.Equal("class B { string n = \"$RootNamespace$.B\"; }", File.ReadAllText(Path.Combine(out_dir, "Lib/sub/B.cs.pp")));
    }

    [Fact]
    public void TemplateToSource_fills_tokens_keeps_unchanged_files_deletes_superfluous_and_writes_gitignore()
    {
        // $Other$ gets a value, while $Unknown$ has none and must stay as written.
        Write("t/A.cs.pp", "namespace $RootNamespace$; // $Other$ $Unknown$");
        Write("t/sub/B.cs.pp", "class B {}");
        // The target already holds B.cs with the template's text and an old write time, which must
        // survive the sync.
        var unchanged = Write("target/sub/B.cs", "class B {}");
        var old_time = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(unchanged, old_time);
        // stale.cs has no template, so --delete-superfluous must remove it.
        Write("target/stale.cs", "old");
        // The lower-case key rootnamespace still fills $RootNamespace$, and one
        // --preprocessor-value takes several Name=Value arguments.
        string[] args = ["template-to-source", "--source-folder", Path.Combine(root, "t"), "--target-folder", Path.Combine(root, "target"),
            "--preprocessor-value", "rootnamespace=My.App", "Other=x"];

        Assert.Equal(0, Run([.. args, "--delete-superfluous"]));

        Assert.Equal([".gitignore", "A.cs", "sub/B.cs"], Files(Path.Combine(root, "target")));
        Assert.Equal("namespace My.App; // x $Unknown$", File.ReadAllText(Path.Combine(root, "target/A.cs")));
        Assert.Equal(old_time, File.GetLastWriteTimeUtc(unchanged));
        // Lines start with a slash and follow ordinal path order.
        Assert.Equal("/A.cs\n/sub/B.cs\n", File.ReadAllText(Path.Combine(root, "target/.gitignore")));

        // The second run drops --delete-superfluous and only switches the .gitignore to ignore
        // everything.
        Assert.Equal(0, Run([.. args, "--gitignore-use-wildcard"]));
        Assert.Equal("*\n", File.ReadAllText(Path.Combine(root, "target/.gitignore")));
    }

    /// <summary>
    /// Each case breaks one input: a replacement or property without '=', a source without its
    /// =prefix, or a missing source folder.
    /// </summary>
    [Theory]
    [InlineData("source-to-template --source {src}=Lib --output-dir {out} --replacement NoEquals")]
    [InlineData("source-to-template --source {src} --output-dir {out} --replacement Acme=Token")]
    [InlineData("template-to-source --source-folder {root}/missing --target-folder {out} --preprocessor-value A=B")]
    [InlineData("create-library-project --output-dir {out} --package-name Acme.Lib --property NoEquals")]
    public void Invalid_input_exits_1_and_writes_nothing(string command_line)
    {
        // src/A.cs exists so failures come from the arguments, not from an empty source.
        Write("src/A.cs", "Acme");
        var args = command_line.Replace("{src}", Path.Combine(root, "src")).Replace("{out}", Path.Combine(root, "out"))
            .Replace("{root}", root).Split(' ');

        // Exit code 1 with no out folder means the input is rejected before any output is created.
        Assert.Equal(1, Run(args));
        Assert.False(Directory.Exists(Path.Combine(root, "out")));
    }

    [Fact]
    public void CreateLibraryProject_writes_project_build_files_and_shared_dll()
    {
        var out_dir = Path.Combine(root, "lib");

        Assert.Equal(0, Run("create-library-project", "--output-dir", out_dir, "--package-name", "Acme.Lib",
            "--package-reference", "Newtonsoft.Json", "--framework-reference", "Microsoft.AspNetCore.App",
            "--project-reference", "Acme.Other", "--property", "TargetFramework=net9.0"));

        // Besides the project and build files, the fragment source and the Shared assembly are
        // copied in.
        Assert.Equal(["Acme.Lib.csproj", "LibraryProject.props", "SourceDistribution.Shared.dll", "SourceDistributionFragment.cs",
            "SourceDistributionTargetBuild.props", "SourceDistributionTargetBuild.targets"], Files(out_dir));
        var project = XDocument.Load(Path.Combine(out_dir, "Acme.Lib.csproj"));
        // --property TargetFramework=net9.0 yields a second TargetFramework element, after
        // net10.0.
        Assert.Equal(["net10.0", "net9.0"], project.Descendants("TargetFramework").Select(e => e.Value));
        Assert.Equal("Newtonsoft.Json", project.Descendants("PackageReference").Single().Attribute("Include")!.Value);
        Assert.Equal("Microsoft.AspNetCore.App", project.Descendants("FrameworkReference").Single().Attribute("Include")!.Value);
        // A project reference name becomes a path into a sibling folder, written with backslashes.
        Assert.Equal(@"..\Acme.Other\Acme.Other.csproj", project.Descendants("ProjectReference").Single().Attribute("Include")!.Value);
        foreach (var name in new[] { "SourceDistributionTargetBuild.props", "SourceDistributionTargetBuild.targets" })
        {
            var text = File.ReadAllText(Path.Combine(out_dir, name));
            // The package name with its dot removed replaces the placeholder in both build files.
            Assert.Contains("AcmeLib", text);
            Assert.DoesNotContain("__PackageIdShort__", text);
        }
        Assert.Equal("SourceDistribution.Shared", AssemblyName.GetAssemblyName(Path.Combine(out_dir, "SourceDistribution.Shared.dll")).Name);
    }

    /// <summary>
    /// Runs the dotnet CLI in the given folder, fails the test with its output on a nonzero exit
    /// code, and returns standard output.
    /// </summary>
    private string Dotnet(string dir, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // A fresh package folder, so no cached older package is used; no build servers outlive the run.
        info.Environment["NUGET_PACKAGES"] = Path.Combine(root, "packages");
        info.Environment["MSBUILDDISABLENODEREUSE"] = "1";
        info.Environment["UseSharedCompilation"] = "false";
        using var process = Process.Start(info)!;
        // Reading all output before WaitForExit keeps a full pipe buffer from blocking the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }

    [Fact]
    public void Packed_library_syncs_its_templates_into_a_referencing_project()
    {
        // A new name on each run keeps restore from picking up an earlier package of the same
        // name.
        var package_name = "Acme.E2e" + Guid.NewGuid().ToString("N");
        var lib = Path.Combine(root, "lib");
        // The template uses $RootNamespace$ in both the namespace and the string, so both must be
        // filled from the consuming project.
        Write("lib/sub/Greeter.cs.pp",
            "namespace $RootNamespace$.Sub;\npublic static class Greeter { public static string Hello() => \"hello from $RootNamespace$\"; }\n");
        Assert.Equal(0, Run("create-library-project", "--output-dir", lib, "--package-name", package_name));
        Dotnet(lib, "pack");

        // RestoreSources points restore at the pack output, where version 1.0.0 is expected.
        Write("app/App.csproj", $"""
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <OutputType>Exe</OutputType>
                <TargetFramework>net10.0</TargetFramework>
                <RootNamespace>Consumer.App</RootNamespace>
                <RestoreSources>{lib}/artifacts</RestoreSources>
              </PropertyGroup>
              <ItemGroup>
                <PackageReference Include="{package_name}" Version="1.0.0" />
              </ItemGroup>
            </Project>
            """);
        // This line only compiles if the build synced the template into Consumer.App.Sub.Greeter.
        Write("app/Program.cs", "System.Console.Write(Consumer.App.Sub.Greeter.Hello());");
        var app = Path.Combine(root, "app");
        Dotnet(app, "build");

        // --no-build runs the program already built, so its output shows the token inside the
        // string was filled too.
        Assert.Equal("hello from Consumer.App", Dotnet(app, "run", "--no-build"));
        // The synced files land in a folder named after the package without dots, along with their
        // .gitignore.
        Assert.True(File.Exists(Path.Combine(app, package_name.Replace(".", ""), ".gitignore")));
    }
}
