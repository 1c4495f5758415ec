using System.Diagnostics;
using System.Reflection;

namespace BusySimulatorLauncher;

/// <summary>
/// The newer .NET members that the launcher calls and net48 lacks, so every call site stays as
/// written.
/// </summary>
internal static class Polyfills
{
    private const StringSplitOptions TrimEntriesOption = (StringSplitOptions)2;

    extension(Environment)
    {
        /// <summary>
        /// The launcher's own executable; under Mono the process image is the runtime, so the
        /// entry assembly is used. Null where there is no entry assembly.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;

        public static int ProcessId => Process.GetCurrentProcess().Id;

        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => TrimEntriesOption;
    }

    public static string[] Split(this string value, char separator, StringSplitOptions options)
    {
        // net48 rejects the TrimEntries bit, so the trimming is done here.
        var parts = value.Split(new[] { separator }, options & ~TrimEntriesOption);
        if ((options & TrimEntriesOption) == 0)
        {
            return parts;
        }

        var trimmed = parts.Select(part => part.Trim());
        return (options & StringSplitOptions.RemoveEmptyEntries) != 0
            ? trimmed.Where(part => part.Length > 0).ToArray()
            : trimmed.ToArray();
    }

    public static string[] Split(this string value, char separator, int count)
    {
        return value.Split(new[] { separator }, count);
    }

    /// <summary>
    /// net48 has no tree kill, so only the process itself is killed.
    /// </summary>
    public static void Kill(this Process process, bool entireProcessTree)
    {
        process.Kill();
    }
}
