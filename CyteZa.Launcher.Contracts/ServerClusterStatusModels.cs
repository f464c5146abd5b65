/*
 * Models the server cluster's status for display: one ServerClusterStatus with aggregate counters
 * and a list of SubServerStatus rows. Counters are nullable ints, so an unknown figure can stay
 * null instead of showing zero. Three factories build the unavailable, awaiting-connection and
 * maintenance shapes, each with an empty sub-server list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

/// <summary>
/// One row per sub-server; its counts are nullable, so a row can carry no figure at all.
/// </summary>
public sealed class SubServerStatus
{
    public int ServerCode { get; set; }
    public string Name { get; set; }
    public string RoleDescription { get; set; }
    public int Port { get; set; }
    public ServerAvailabilityState State { get; set; }
    public int? OnlinePlayers { get; set; }
    public int? OfflineAttackCount { get; set; }
    public int? LoadPercentage { get; set; }
    public string StatusBadgeText { get; set; }
}

public sealed class ServerClusterStatus
{
    public string ClusterName { get; set; } = "CyteZa Season 21";
    public string SeasonTitle { get; set; } = "Part 1-2";
    public ServerAvailabilityState State { get; set; }
    public string StatusMessage { get; set; } = "Aguardando conexão";
    public string MaintenanceNotice { get; set; } = string.Empty;
    public bool IsMaintenanceMode { get; set; }
    public bool IsServiceAvailable { get; set; } = true;
    public bool? IsConnectServerOnline { get; set; }
    public int? ActivePlayers { get; set; }
    public int? AccountsConnected { get; set; }
    public int? CharactersOnline { get; set; }
    public int? TotalSessions { get; set; }
    public int? ActiveOffAttack { get; set; }
    public int? LoadPercentage { get; set; }
    public string TelemetrySource { get; set; } = string.Empty;
    public string Reliability { get; set; } = string.Empty;
    public List<SubServerStatus> SubServers { get; set; } = new();
    public string LastCheckedDisplay { get; set; } = "--:--:--";

    /// <summary>
    /// Only this factory sets IsServiceAvailable to false. The reason goes into MaintenanceNotice
    /// while StatusMessage keeps fixed text, and LastCheckedDisplay takes local time as HH:mm:ss
    /// when it runs.
    /// </summary>
    public static ServerClusterStatus CreateUnavailable(string reason = "Indisponível") => new()
    {
        ClusterName = "CyteZa Season 21",
        SeasonTitle = "Part 1-2",
        State = ServerAvailabilityState.Unavailable,
        StatusMessage = "Indisponível",
        MaintenanceNotice = reason,
        ActivePlayers = null,
        TotalSessions = null,
        ActiveOffAttack = null,
        LoadPercentage = null,
        IsServiceAvailable = false,
        LastCheckedDisplay = DateTime.Now.ToString("HH:mm:ss"),
        SubServers = new List<SubServerStatus>()
    };

    /// <summary>
    /// Keeps the "--:--:--" placeholder time and an empty MaintenanceNotice; IsServiceAvailable
    /// stays at its initializer value true.
    /// </summary>
    public static ServerClusterStatus CreateAwaitingConnection() => new()
    {
        ClusterName = "CyteZa Season 21",
        SeasonTitle = "Part 1-2",
        State = ServerAvailabilityState.AwaitingConnection,
        StatusMessage = "Aguardando conexão",
        ActivePlayers = null,
        LoadPercentage = null,
        LastCheckedDisplay = "--:--:--",
        SubServers = new List<SubServerStatus>()
    };

    /// <summary>
    /// State and MaintenanceNotice carry the maintenance information; IsMaintenanceMode and
    /// IsServiceAvailable keep their initializer values false and true.
    /// </summary>
    public static ServerClusterStatus CreateMaintenance(string notice = "Manutenção programada em andamento.") => new()
    {
        ClusterName = "CyteZa Season 21",
        SeasonTitle = "Part 1-2",
        State = ServerAvailabilityState.Maintenance,
        StatusMessage = "Em manutenção",
        MaintenanceNotice = notice,
        ActivePlayers = null,
        LoadPercentage = null,
        LastCheckedDisplay = DateTime.Now.ToString("HH:mm:ss"),
        SubServers = new List<SubServerStatus>()
    };
}
