using System.Reflection;
using System.Runtime.InteropServices;
using TypistCore;

namespace TypistWin.Native;

/// <summary>
/// Attaches to the person's running Word. On Windows through COM (the running object of
/// "Word.Application"); where COM is missing, the setting TYPISTWIN_WORD names the assembly whose
/// <c>WordStandIn.Application</c> stands in for Word (one instance for the process, as one Word runs).
/// </summary>
public static class WordConnection
{
    public const string StandInSetting = "TYPISTWIN_WORD";
    private static readonly object Gate = new();
    private static readonly Dictionary<string, object> StandIns = [];

    /// <summary>Word's Application object; <see cref="WordUnavailableException"/> carries
    /// WordAvailability's message when Word is not installed or not running.</summary>
    public static object Attach()
        => OperatingSystem.IsWindows() ? AttachCom() : StandIn(Environment.GetEnvironmentVariable(StandInSetting));

    internal static object StandIn(string? assemblyPath)
    {
        if (string.IsNullOrEmpty(assemblyPath)) throw new WordUnavailableException(WordAvailability.NotInstalledMessage);
        var path = Path.GetFullPath(assemblyPath);
        lock (Gate)
        {
            if (!StandIns.TryGetValue(path, out var word))
                StandIns[path] = word = Activator.CreateInstance(
                    Assembly.LoadFrom(path).GetType("WordStandIn.Application", throwOnError: true)!)!;
            return word;
        }
    }

    private static object AttachCom()
    {
        object? word = null;
        int hr = CLSIDFromProgID("Word.Application", out var clsid);
        if (hr >= 0) hr = GetActiveObject(ref clsid, IntPtr.Zero, out word);
        if (hr >= 0 && word is not null) return word;
        if (WordAvailability.IndicatesNotInstalled(hr)) throw new WordUnavailableException(WordAvailability.NotInstalledMessage);
        if (hr == WordAvailability.MkEUnavailable) throw new WordUnavailableException(WordAvailability.NotRunningMessage);
        throw Marshal.GetExceptionForHR(hr)!;
    }

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object? unknown);
}

/// <summary>Word cannot be reached; the message says why (WordAvailability).</summary>
public sealed class WordUnavailableException(string message) : Exception(message);
