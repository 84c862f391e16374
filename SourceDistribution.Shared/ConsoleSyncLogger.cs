/*
 * Prints info messages to standard output and errors to standard error.
 */
using System;

namespace SourceDistribution.Shared;

public sealed class ConsoleSyncLogger
{
    public void Info(string message) => Console.WriteLine($"✅ {message}");

    public void Error(string message) => Console.Error.WriteLine($"❌ {message}");
}
