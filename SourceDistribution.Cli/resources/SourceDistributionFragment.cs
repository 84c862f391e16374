// The body of the inline task's Execute method; the factory ends it with "return !Log.HasLoggedErrors;".
var values = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
foreach (var kv in PreprocessorValues ?? new string[0])
{
    // Split on the first '=', as the template-to-source command does.
    var eq = kv.IndexOf('=');
    if (eq < 0) Log.LogError("Invalid preprocessor value: " + kv + " (expected Name=Value)");
    else values[kv.Substring(0, eq)] = kv.Substring(eq + 1);
}
var syncer = new SourceDistribution.Shared.TemplateToSource.TemplateToSourceSyncer(new SourceDistribution.Shared.ConsoleSyncLogger());
if (!syncer.Sync(new SourceDistribution.Shared.TemplateToSource.SyncOptions
{
    SourceFolder = SourceFolder,
    TargetFolder = TargetFolder,
    DeleteSuperfluous = DeleteSuperfluous,
    GitIgnoreUseWildcard = GitIgnoreUseWildcard,
    PreprocessorValues = values
}))
{
    Log.LogError("Syncing the templates from " + SourceFolder + " failed.");
}
