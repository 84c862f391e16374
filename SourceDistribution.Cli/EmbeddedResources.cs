/*
 * Reads files built into this assembly as manifest resources, each looked up by its exact logical
 * name, and returns them as text or raw bytes for Program's library-project command to write to
 * disk. A name with no matching resource throws InvalidOperationException instead of giving null.
 */
using System.Reflection;

namespace SourceDistribution.Cli;

internal static class EmbeddedResources
{
    private static string ReadText(string logical_name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(logical_name)
            ?? throw new InvalidOperationException($"Embedded resource '{logical_name}' not found.");
        // StreamReader decodes as UTF-8 unless the resource starts with a byte order mark naming
        // another encoding.
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static byte[] ReadBytes(string logical_name)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(logical_name)
            ?? throw new InvalidOperationException($"Embedded resource '{logical_name}' not found.");
        // The whole stream is buffered so the DLL is returned byte for byte, with no text
        // decoding.
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    public static string LibraryProjectProps() => ReadText("SourceDistributionLibraryProject.props");
    public static string TargetBuildProps() => ReadText("SourceDistributionTargetBuild.props");
    public static string TargetBuildTargets() => ReadText("SourceDistributionTargetBuild.targets");
    public static string FragmentCs() => ReadText("SourceDistributionFragment.cs");
    public static byte[] SharedDll() => ReadBytes("SourceDistribution.Shared.dll");
}
