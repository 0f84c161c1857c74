/*
 * Turns launch at sign-in on or off through a value in the current user's Run registry key. The
 * value holds the quoted full executable path plus --startup. IStartupRegistration separates
 * registry access so callers can supply their own implementation. IsEnabled compares the stored
 * command, while SetEnabled writes or removes it and then deletes two named shortcut files from
 * the Startup folder.
 */
using System.IO;
using Microsoft.Win32;

namespace ValriRel.Services;

internal interface IStartupRegistration
{
    string? Read();
    /// <summary>
    /// A null command removes the value instead of storing one.
    /// </summary>
    void Write(string? command);
}

internal static class WindowsStartup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private sealed class UserRunRegistration : IStartupRegistration
    {
        public string? Read()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("ValriRel") as string;
        }

        public void Write(string? command)
        {
            if (command == null)
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                key?.DeleteValue("ValriRel", false);
                return;
            }
            using var writableKey = Registry.CurrentUser.CreateSubKey(RunKey)!;
            writableKey.SetValue("ValriRel", command, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Quoting keeps paths with spaces intact, so C:\My Apps\x.exe becomes "C:\My Apps\x.exe"
    /// --startup.
    /// </summary>
    internal static string Command(string executable) =>
        '"' + Path.GetFullPath(executable) + "\" --startup";

    internal static bool IsEnabled(string executable,
        IStartupRegistration? registration = null)
    {
        try
        {
            // The comparison is case-insensitive. If the executable moves, its command no longer
            // matches and startup reads as disabled.
            return StringComparer.OrdinalIgnoreCase.Equals(
                (registration ?? new UserRunRegistration()).Read(), Command(executable));
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    internal static void SetEnabled(bool enabled, string executable,
        IStartupRegistration? registration = null, string? legacyDirectory = null)
    {
        // Enabling requires an existing .exe that is not the dotnet host, because registering the
        // host would launch the host rather than the application.
        if (enabled && (!File.Exists(executable)
            || !executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(executable).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("Abre ValriRel.exe para configurar el inicio con Windows.");
        (registration ?? new UserRunRegistration()).Write(enabled ? Command(executable) : null);
        RemoveLegacyShortcuts(legacyDirectory);
    }

    internal static void RemoveLegacyShortcuts(string? directory = null)
    {
        // File.Delete does nothing when a file is missing, so both names are tried every time.
        directory ??= Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        File.Delete(Path.Combine(directory, "ValriRel.lnk"));
        File.Delete(Path.Combine(directory, "Pulso de Red.lnk"));
    }
}
