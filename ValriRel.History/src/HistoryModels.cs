/*
 * Immutable records carrying per-application traffic totals, first internet sightings, notices,
 * firewall entries and collector commands; they hold only data and compare by value.
 */
namespace ValriRel.History;

public sealed record ResumenAplicacion(
    string Aplicacion,
    string RutaEjecutable,
    long BytesDescargados,
    long BytesSubidos);

public sealed record InternetObservation(
    string UserSid,
    string AppPath,
    string Application,
    long FirstSeenUtc);

public sealed record InternetNotice(
    long Id,
    string Application,
    string AppPath,
    long FirstSeenUtc);

public sealed record FirewallEntry(
    string AppPath,
    string Executable,
    string Status,
    bool Complete);

/// <summary>
/// FromUtc, ToUtc and NotificationId default to 0, so a request may give only its Command.
/// </summary>
public sealed record CollectorRequest(
    string Command,
    long FromUtc = 0,
    long ToUtc = 0,
    long NotificationId = 0);
