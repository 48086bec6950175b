/*
 * Records the latest paragraph-snapshot failure as one ASCII line under
 * LocalApplicationData/WordTypist/logs, replacing the previous record. TryWrite resolves the
 * location and version and swallows every error. TryWriteToDirectory writes a uniquely named
 * temporary file, then moves it over the destination, and refuses paths where an ancestor or the
 * destination is a reparse point.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using TypistCore;

namespace TypistWin.Native;

internal static class ParagraphSnapshotFailureLog
{
    internal const int MaximumBytes = 4096;
    internal const string FileName = "paragraph-snapshot-last.txt";

    public static void TryWrite(ParagraphSnapshotFailureDiagnostic diagnostic)
    {
        try
        {
            string? root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root)) return;
            Assembly? assembly = Assembly.GetEntryAssembly();
            string version = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? assembly?.GetName().Version?.ToString() ?? "unknown";
            TryWriteToDirectory(diagnostic, Path.Combine(root, "WordTypist", "logs"),
                DateTimeOffset.UtcNow, Environment.ProcessId, version);
        }
        catch (Exception)
        {
            // Logging is observational and must not change the original typing failure.
        }
    }

    internal static string Payload(
        ParagraphSnapshotFailureDiagnostic diagnostic,
        DateTimeOffset utc,
        int pid,
        string version)
    {
        // The version is kept only if it is 1 to 96 ASCII letters, digits or '.', '-', '+', '_'.
        // Anything else becomes "unknown", which keeps ';' and '=' out of the line.
        string safeVersion = version.Length is > 0 and <= 96
            && version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+' or '_')
            ? version : "unknown";
        // The O format gives a round-trip ISO 8601 UTC timestamp independent of culture.
        return string.Create(CultureInfo.InvariantCulture, $"schema=1;kind=paragraph_snapshot_failure;"
            + $"utc={utc.UtcDateTime:O};pid={pid};version={safeVersion};{diagnostic.ToInvariantString()}\n");
    }

    /// <summary>
    /// Walks from the full path up to the root. Any existing component that is a reparse point
    /// fails the check, while missing components pass.
    /// </summary>
    private static bool RegularAncestors(string path)
    {
        for (DirectoryInfo? directory = new(Path.GetFullPath(path)); directory is not null; directory = directory.Parent)
        {
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        }
        return true;
    }

    internal static bool TryWriteToDirectory(
        ParagraphSnapshotFailureDiagnostic diagnostic,
        string directory,
        DateTimeOffset utc,
        int pid,
        string version)
    {
        string? temporary = null;
        bool temporaryLeft = false;
        try
        {
            byte[] bytes = Encoding.ASCII.GetBytes(Payload(diagnostic, utc, pid, version));
            // An oversized payload is not truncated. Nothing is written and false is returned.
            if (bytes.Length > MaximumBytes || !RegularAncestors(directory)) return false;
            Directory.CreateDirectory(directory);
            // Checked again because CreateDirectory may have created components that the first
            // check saw as missing.
            if (!RegularAncestors(directory)) return false;
            string destination = Path.Combine(directory, FileName);
            // && binds tighter than ||, so this rejects a directory at the destination or a file
            // there that is a reparse point. An ordinary file is overwritten.
            if (Directory.Exists(destination) || File.Exists(destination)
                && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) return false;
            // The GUID name together with CreateNew means an existing file is never opened.
            temporary = Path.Combine(directory, ".paragraph-snapshot-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after creation succeeds, so cleanup never deletes a file this call did
                // not create.
                temporaryLeft = true;
                stream.Write(bytes);
                stream.Flush();
            }
            // The same checks are repeated just before the move, covering changes made while the
            // file was written.
            if (!RegularAncestors(directory) || Directory.Exists(destination) || File.Exists(destination)
                && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) return false;
            File.Move(temporary, destination, overwrite: true);
            temporaryLeft = false;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // After a failure the temporary file is removed, unless it has become a reparse point.
            // Errors during removal are ignored.
            if (temporaryLeft && temporary is not null)
            {
                try
                {
                    if (File.Exists(temporary) && (File.GetAttributes(temporary) & FileAttributes.ReparsePoint) == 0)
                        File.Delete(temporary);
                }
                catch (Exception) { }
            }
        }
    }
}
