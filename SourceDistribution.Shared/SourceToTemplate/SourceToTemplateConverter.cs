/*
 * Turns source files into token templates: for each source folder it collects the files that match
 * any extension pattern, skips excluded relative paths, and swaps each replacement pattern for its
 * $Token$ form. It then writes the text under the output directory with a .pp suffix. Files are
 * handled in ordinal path order, and replacements run in list order on the text left by earlier
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SourceDistribution.Shared.SourceToTemplate;

public sealed class ReplacementPair
{
    public string SourcePattern { get; set; } = "";
    public string TokenName { get; set; } = "";
}

public sealed class ConvertDirectoryOptions
{
    public IReadOnlyList<(string SourcePath, string OutputPrefix)> SourceMappings { get; set; } = [];
    public string OutputDirectory { get; set; } = "";
    // Null means every file.
    public IReadOnlyList<string>? FileExtensions { get; set; }
    public IReadOnlyList<string> ExcludePatterns { get; set; } = [];
}

public sealed class SourceToTemplateConverter(IReadOnlyList<ReplacementPair> replacements, ConsoleSyncLogger logger)
{
    public void ConvertDirectory(ConvertDirectoryOptions options)
    {
        foreach (var (source_path, output_prefix) in options.SourceMappings)
        {
            // The trailing separator makes Substring(root.Length) yield a relative path with no
            // leading separator.
            var root = Path.GetFullPath(source_path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A set, so a file that two patterns match is converted once.
            var files = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var pattern in options.FileExtensions ?? ["*"])
                files.UnionWith(Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories));

            foreach (var file in files)
            {
                var relative = file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                // A pattern matches at the start of any path segment, so "obj/" also excludes "a/obj/x.cs".
                if (options.ExcludePatterns.Any(p => ("/" + relative).Contains("/" + p))) continue;

                var text = File.ReadAllText(file);
                // An empty SourcePattern makes string.Replace throw.
                foreach (var pair in replacements)
                    text = text.Replace(pair.SourcePattern, $"${pair.TokenName}$");

                // For example, mapping src to Lib turns src/sub/B.cs into
                // <output>/Lib/sub/B.cs.pp.
                var output = Path.Combine(options.OutputDirectory, output_prefix, relative + ".pp");
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                File.WriteAllText(output, text);
                logger.Info($"Wrote {output}");
            }
        }
    }
}
