using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ValriRel.History;

namespace ValriRel.Services;

/// <summary>Comprueba que el canal lo sirve el servicio ValriRelTraffic y describe el estado de ese servicio.</summary>
internal static class CollectorServiceIdentity
{
    private const int Running = 4, ServiceDoesNotExist = 1060;

    internal static void Validate(NamedPipeClientStream pipe)
    {
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverProcess))
            throw new UnauthorizedAccessException("No se puede comprobar qué proceso atiende el canal del historial.");
        if (Query() is not { State: Running, ProcessId: var serviceProcess } || serviceProcess == 0 || serviceProcess != serverProcess)
            throw new UnauthorizedAccessException("El canal del historial no pertenece al servicio de ¡ValriRel!.");
    }

    internal static string DescribeState()
    {
        try
        {
            return Query()?.State switch
            {
                null => "El servicio de historial no está instalado.",
                1 => "El servicio de historial está detenido.",
                2 => "El servicio de historial se está iniciando.",
                3 => "El servicio de historial se está deteniendo.",
                Running => "El servicio de historial está en marcha.",
                5 or 6 or 7 => "El servicio de historial está en pausa.",
                _ => "El estado del servicio de historial es desconocido."
            };
        }
        catch (Exception)
        {
            return "No se puede consultar el estado del servicio de historial.";
        }
    }

    /// <summary>Estado y proceso del servicio según el administrador de servicios; null si no está instalado.</summary>
    private static ServiceStatusProcess? Query()
    {
        var manager = OpenSCManager(null, null, 0x0001);
        if (manager == IntPtr.Zero) throw new Win32Exception();
        try
        {
            var service = OpenService(manager, CollectorProtocol.ServiceName, 0x0004);
            if (service == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                return error == ServiceDoesNotExist ? null : throw new Win32Exception(error);
            }
            try
            {
                if (!QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatusProcess>(), out _))
                    throw new Win32Exception();
                return status;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public int ServiceType, State, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
        public uint ProcessId;
        public int ServiceFlags;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatusProcess status, int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
