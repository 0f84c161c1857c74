using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

using ValriRel.Core;

namespace ValriRel.Services;

/// <summary>Adaptador de red disponible para la medición.</summary>
public sealed record AdapterChoice(string Id, string Name)
{
    /// <summary>Texto que muestran las listas de adaptadores.</summary>
    public override string ToString() => Name;
}

/// <summary>
/// Una lectura completa del sistema. Los contadores son null cuando Windows no puede leerlos; en ese caso los campos
/// de texto ya vienen rellenos con el estado para que la muestra pueda pintarlos tal cual.
/// </summary>
public sealed record NetworkReading(
    CounterReading? Counters,
    AdapterChoice[] Adapters,
    string AdapterName,
    string Detail,
    long LinkSpeed,
    string Status);

/// <summary>
/// Lee los contadores de la interfaz de red elegida. Sin elección del usuario, toma entre los adaptadores conectados el
/// que Windows usaría para salir a Internet.
/// </summary>
public static class NetworkReader
{
    /// <summary>
    /// Dirección pública 1.1.1.1 (igual en cualquier orden de bytes): sólo sirve para preguntar a Windows qué interfaz
    /// usaría hacia Internet; no se le envía nada.
    /// </summary>
    private const uint DefaultIpv4Destination = 0x01010101;

    public static NetworkReading Read(string? selectedId)
    {
        try
        {
            var all = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.Name)
                .ToArray();
            var choices = all.Select(n => new AdapterChoice(n.Id, n.Name + (n.OperationalStatus == OperationalStatus.Up ? "" : " · desconectado"))).ToArray();

            // Sólo los adaptadores conectados entran en la elección automática.
            var active = all.Where(n => n.OperationalStatus == OperationalStatus.Up).ToArray();
            var adapter = selectedId is null
                ? SelectAutomatic(active)
                : all.FirstOrDefault(n => n.Id == selectedId);

            if (adapter is null || adapter.OperationalStatus != OperationalStatus.Up)
                return new NetworkReading(null, choices, adapter?.Name ?? "Sin conexión activa",
                    selectedId is null ? "Conecta el equipo a una red para comenzar." : "Esperando al adaptador seleccionado…",
                    0, "Sin conexión");

            var stats = adapter.GetIPStatistics();
            var counters = new CounterReading(adapter.Id, stats.BytesReceived, stats.BytesSent,
                Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency, DateTimeOffset.Now);

            IPInterfaceProperties properties = adapter.GetIPProperties();
            string? address = properties.UnicastAddresses
                .FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString()
                ?? properties.UnicastAddresses
                    .FirstOrDefault(x => x.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)?.Address.ToString()
                ?? "Sin dirección IP";
            string medium = adapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : adapter.NetworkInterfaceType.ToString();

            return new NetworkReading(counters, choices, adapter.Name, $"{medium}  ·  {address}", adapter.Speed, "En directo");
        }
        catch (NetworkInformationException)
        {
            return new NetworkReading(null, [], "Red no disponible", "Windows no ha podido leer los contadores. Se reintentará automáticamente.", 0, "Esperando red");
        }
    }

    /// <summary>
    /// Prefiere el adaptador que Windows usaría para salir a Internet según GetBestInterface; si no se puede saber,
    /// el que tenga puerta de enlace y, a igualdad, el de mayor velocidad.
    /// </summary>
    private static NetworkInterface? SelectAutomatic(NetworkInterface[] active)
    {
        if (GetBestInterface(DefaultIpv4Destination, out uint index) == 0)
            foreach (var candidate in active)
                try
                {
                    if (candidate.Supports(NetworkInterfaceComponent.IPv4) &&
                        candidate.GetIPProperties().GetIPv4Properties()?.Index == index)
                        return candidate;
                }
                catch (NetworkInformationException)
                {
                    // Cambia entre la consulta y la lectura: sigue el desempate normal con el resto de adaptadores.
                }

        return active.OrderByDescending(HasGateway).ThenByDescending(n => n.Speed).FirstOrDefault();
    }

    private static bool HasGateway(NetworkInterface adapter)
    {
        try { return adapter.GetIPProperties().GatewayAddresses.Count > 0; }
        catch (NetworkInformationException) { return false; }
    }

    /// <summary>Busca la interfaz IPv4 que Windows usaría para llegar a un destino.</summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint GetBestInterface(uint destination, out uint interfaceIndex);
}
