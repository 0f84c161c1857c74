/*
 * Shared names, row and notice limits, and the response record exchanged with the traffic
 * collector.
 */
namespace ValriRel.History;

public static class CollectorProtocol
{
    public const string PipeName = "ValriRel.Traffic.v1", ServiceName = "ValriRelTraffic";
    public const int MaxRows = 5000, MaxNotices = 32;
}

/// <summary>
/// Only Status and Recording are required; every other member defaults to zero, false or null.
/// </summary>
public sealed record CollectorResponse(string Status, bool Recording, long LostEvents = 0, long UnattributedEvents = 0,
 HistoryRow[]? Rows = null, bool Truncated = false, string? ErrorCode = null, InternetNotice[]? Notices = null,
 bool NoticeClaimed = false, FirewallEntry[]? FirewallPrograms = null, string? FirewallStatus = null,
 ResumenAplicacion[]? ResumenAplicaciones = null);
