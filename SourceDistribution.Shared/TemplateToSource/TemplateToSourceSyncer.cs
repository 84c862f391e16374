/*
 * Fills templates back into sources: each .pp file under the source folder has its known $Name$
 * tokens replaced and is written, without the suffix, to the same relative path under the target
 * folder. A .gitignore in the target then lists those files, or ignores everything, and optionally
 * all other target files are deleted. Sync returns false only when the source folder is missing,
 * before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SourceDistribution.Shared.TemplateToSource;

public sealed class SyncOptions
{
    public string SourceFolder { get; set; } = "";
    public string TargetFolder { get; set; } = "";
    public bool DeleteSuperfluous { get; set; }
    public bool GitIgnoreUseWildcard { get; set; }
    // The caller's comparer decides how token names match; Program's is case-insensitive.
    public IReadOnlyDictionary<string, string> PreprocessorValues { get; set; } = new Dictionary<string, string>();
}

public sealed class TemplateToSourceSyncer(ConsoleSyncLogger logger)
{
    public bool Sync(SyncOptions options)
    {
        if (!Directory.Exists(options.SourceFolder))
        {
            logger.Error($"Source folder not found: {options.SourceFolder}");
            return false;
        }

        var source_root = Path.GetFullPath(options.SourceFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target_root = Path.GetFullPath(options.TargetFolder);
        // Only the given names are tokens, so other "$...$" text stays as it is.
        var token = new Regex(
            @"\$(" + string.Join("|", options.PreprocessorValues.Keys.Select(Regex.Escape)) + @")\$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        var synced = new List<string>();
        // Ordinal order keeps the .gitignore lines stable from run to run.
        foreach (var template in Directory.EnumerateFiles(source_root, "*.pp", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            // Cuts the root prefix and the .pp suffix, so <source>/sub/B.cs.pp gives sub/B.cs.
            var relative = template.Substring(source_root.Length, template.Length - source_root.Length - ".pp".Length);
            var text = File.ReadAllText(template);
            // With no preprocessor values the pattern matches "$$", and unless an empty name is a
            // key the text stays as it was.
            text = token.Replace(text, m => options.PreprocessorValues.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
            WriteIfChanged(Path.Combine(target_root, relative), text);
            synced.Add(relative.Replace(Path.DirectorySeparatorChar, '/'));
        }

        // Writing the .gitignore creates the target folder if missing, which the deletion scan
        // relies on.
        var git_ignore = Path.Combine(target_root, ".gitignore");
        WriteIfChanged(git_ignore, options.GitIgnoreUseWildcard
            ? "*\n"
            : string.Concat(synced.Select(s => "/" + s + "\n")));

        if (options.DeleteSuperfluous)
        {
            // Paths are built the same way as the writes, and the set compares them
            // case-sensitively.
            var keep = new HashSet<string>(synced.Select(s => Path.Combine(target_root, s.Replace('/', Path.DirectorySeparatorChar)))) { git_ignore };
            // ToList finishes the scan before any delete; emptied folders are left in place.
            foreach (var file in Directory.EnumerateFiles(target_root, "*", SearchOption.AllDirectories).Where(f => !keep.Contains(f)).ToList())
            {
                File.Delete(file);
                logger.Info($"Deleted {file}");
            }
        }

        return true;
    }

    // An unchanged file keeps its write time, so a build that runs the sync stays incremental.
    private void WriteIfChanged(string path, string text)
    {
        var exists = File.Exists(path);
        if (exists && File.ReadAllText(path) == text) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        logger.Info($"{(exists ? "Updated" : "Created")} {path}");
    }
}
