/*
 * Reads firewall blocks through the service and changes them by relaunching this same executable
 * elevated. Read sends a "firewall-list" request and turns the reply into a FirewallListing.
 * Change starts Environment.ProcessPath with the "runas" verb, a block or unblock flag and the
 * path in Base64, then waits for the process's exit code. At startup, IsHelper recognises those
 * arguments and RunHelper applies the change in the elevated process. IsHelper must be checked
 * first, because RunHelper reads args[0] without checking the length.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;

using ValriRel.Firewall;

namespace ValriRel.Services;

/// <summary>
/// Datos y cambios de los bloqueos aplicados por Windows Firewall. El servicio consulta los datos; para el cambio, la
/// propia aplicación se vuelve a abrir con permisos de administrador y aplica la regla.
/// </summary>
internal static class FirewallActions
{
    internal static async Task<FirewallListing> Read(TrafficHistoryClient? client)
    {
        if (client is null)
            throw new IOException("El servicio de ¡ValriRel! no está conectado.");

        var response = await client.Request(new("firewall-list", 0, 0, 0));
        // When the reply has no program list, its status text becomes the error, or an update hint
        // when that is null too.
        if (response.FirewallPrograms is null)
            throw new IOException(response.FirewallStatus ?? "Actualiza ¡ValriRel! y su servicio para consultar los bloqueos.");

        return new([.. response.FirewallPrograms.Select(p => new FirewallProgram(p.AppPath, p.Executable, p.Status, p.Complete))],
            response.FirewallStatus ?? "");
    }

    internal static async Task<bool> Change(Window owner, string appPath, bool block)
    {
        // The path is normalised here so the helper process receives the same form that
        // FirewallManager works with.
        string path = FirewallManager.NormalizeProgramPath(appPath);

        var startInfo = new ProcessStartInfo(Environment.ProcessPath
            ?? throw new IOException("No se puede localizar ¡ValriRel!."))
        {
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = AppContext.BaseDirectory
        };
        startInfo.ArgumentList.Add(block ? "--firewall-block" : "--firewall-unblock");
        // Base64 of the UTF-8 path keeps it a single argument, whatever spaces or quotes it
        // contains, and RunHelper decodes it strictly.
        startInfo.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(path)));

        // Only a Win32Exception with native code 1223 becomes false; any other failure, including
        // a non-zero exit, propagates as an exception.
        try
        {
            using Process process = Process.Start(startInfo)
                ?? throw new IOException("Windows no ha abierto el control de bloqueo.");
            await process.WaitForExitAsync();
            // The exit code is RunHelper's result: 1 means a failure whose message the helper has
            // already shown.
            if (process.ExitCode != 0)
                throw new IOException("No se ha completado el cambio. Consulta el estado en Programas bloqueados.");
            return true;
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223) { return false; }
    }

    internal static bool IsHelper(string[] args) => args.Length > 0
        && args[0] is "--firewall-block" or "--firewall-unblock" or "--remove-firewall-rules";

    internal static int RunHelper(string[] args)
    {
        bool removeAll = args[0] == "--remove-firewall-rules";
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // A failed GetTokenInformation call is treated the same as a token that is not
            // elevated.
            bool administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            // SYSTEM puede aplicar el cambio sin más; cualquier otro usuario necesita ser administrador con el token elevado.
            if (!identity.IsSystem && (!administrator || !GetTokenInformation(identity.AccessToken, 20, out int elevation, 4, out _) || elevation == 0))
                throw new UnauthorizedAccessException("Windows debe autorizar el cambio con permisos de administrador.");
            var manager = new FirewallManager();
            if (removeAll)
            {
                if (args.Length != 1) throw new ArgumentException("Solicitud de limpieza no válida.");
                manager.RemoveAll();
            }
            else
            {
                // The encoded path is capped at 16,000 characters before decoding, and extra or
                // missing arguments are rejected.
                if (args.Length != 2 || args[1].Length > 16_000) throw new ArgumentException("Solicitud de bloqueo no válida.");
                // The strict decoder throws on invalid UTF-8 and bad Base64 throws too, so both
                // end in exit code 1.
                string path = new UTF8Encoding(false, true).GetString(Convert.FromBase64String(args[1]));
                if (args[0] == "--firewall-block") manager.Block(path);
                else manager.Unblock(path);
            }

            return 0;
        }
        catch (Exception exception)
        {
            // Cleanup fails silently with exit code 1, while block and unblock show the error
            // first.
            if (!removeAll)
                MessageBox.Show(exception.Message, "Bloqueo de conexiones · ¡ValriRel!", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(Microsoft.Win32.SafeHandles.SafeAccessTokenHandle token,
        int informationClass, out int information, int length, out int returnedLength);
}
