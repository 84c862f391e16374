/*
 * Offers a Kill(bool) extension on Process that ignores the flag and calls plain Kill.
 */
using System.Diagnostics;

namespace CliWrap.Utils;

internal static class PolyfillExtensions
{
    public static void Kill(this Process process, bool entireProcessTree) => process.Kill();
}
