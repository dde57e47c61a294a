/*
 * Defines the data shapes for a settlement network: immutable settlement records, mutable runtime
 * node and route state, immutable link and objective snapshots, event log entries, and a separate
 * set of save classes. Runtime nodes and routes point to settlements by list index, while the save
 * classes point to them by settlement Id. The save classes keep only part of the runtime state:
 * node Load and route FlowRate, Capacity, Utilization and Latency have no saved counterpart.
 * NetworkSaveData gathers the whole saved game in one object.
 */
using System.Collections.Generic;
using Godot;

namespace AnonymousNet;

public readonly record struct GeoSettlement(
    int Id,
    string Name,
    Vector2 Position,
    int Population,
    byte Tier,
    SettlementKind Kind);

/// <summary>
/// Refers to its settlement by list index rather than by Id; InstalledNodeSave stores the Id
/// instead, and Load is not carried over into it.
/// </summary>
public sealed class InstalledNode
{
    public int SettlementIndex { get; set; }
    public int Level { get; set; } = 1;
    public bool Relay { get; set; }
    public bool EdgeCache { get; set; }
    public bool Online { get; set; } = true;
    public float Condition { get; set; } = 100f;
    public float Load { get; set; }
}

/// <summary>
/// Endpoints are list indices; the flow figures here are not part of NetworkRouteSave, so they are
/// not stored in a save.
/// </summary>
public sealed class NetworkRoute
{
    public long Id { get; set; }
    public int FromIndex { get; set; }
    public int ToIndex { get; set; }
    public RouteKind Kind { get; set; }
    public int Level { get; set; } = 1;
    public bool Online { get; set; } = true;
    public float Condition { get; set; } = 100f;
    public float FlowRate { get; set; }
    public float Capacity { get; set; }
    public float Utilization { get; set; }
    public float Latency { get; set; }
}

/// <summary>
/// Immutable value bundling a route's endpoints, kind and flow figures with its RouteId.
/// </summary>
public readonly record struct NetworkLink(
    int FromIndex,
    int ToIndex,
    float Utilization,
    long RouteId,
    RouteKind Kind,
    float FlowRate,
    float Capacity);

public readonly record struct NetworkObjectiveSnapshot(
    NetworkObjectiveKind Kind,
    string Title,
    string Description,
    double Progress,
    double Target,
    long Reward,
    string ProgressText);

public sealed class NetworkEvent
{
    public int Day { get; set; }
    public string Time { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Tone { get; set; } = "neutral";
}

public sealed class NetworkUpgradeState
{
    public NetworkUpgrade Kind { get; set; }
    public int Level { get; set; }
}

public sealed class NetworkSaveData
{
    /// <summary>
    /// Defaults to 8, so a newly constructed save object reports that format version.
    /// </summary>
    public int Version { get; set; } = 8;
    public int Day { get; set; }
    public float Hour { get; set; }
    public long Budget { get; set; }
    public double FractionalBudget { get; set; }
    public double DataUnits { get; set; }
    public long DeliveredPackets { get; set; }
    public long DroppedPackets { get; set; }
    public float Reputation { get; set; }
    public int Speed { get; set; }
    public int SelectedSettlementId { get; set; }
    public long SelectedRouteId { get; set; }
    /// <summary>
    /// These three sections are nullable, so code reading a save must handle their absence.
    /// </summary>
    public RegulatorySaveData? Regulation { get; set; }
    public PipelineSaveData? Pipeline { get; set; }
    public DefenseSaveData? Defense { get; set; }
    public List<InstalledNodeSave> Nodes { get; set; } = new();
    public List<int> ConnectedSettlementIds { get; set; } = new();
    public List<NetworkRouteSave> Routes { get; set; } = new();
    public List<NetworkUpgradeState> Upgrades { get; set; } = new();
    public List<NetworkEvent> Events { get; set; } = new();
    public bool AutoExpansionEnabled { get; set; }
    public int AutoDeploymentLevel { get; set; }
    public double AutoDeploymentElapsedHours { get; set; }
    public int ObjectiveIndex { get; set; }
    public double ObjectiveBaseline { get; set; }
    public double ObjectiveTarget { get; set; }
    public double ObjectiveStableHours { get; set; }
    public int CompletedObjectives { get; set; }
    public long BroadcastAudience { get; set; }
    public int CommissioningStep { get; set; }
    public int OnboardingStep { get; set; }
    public double MandateStableHours { get; set; }
    public bool VictoryAchieved { get; set; }
    public int VictoryDay { get; set; }
    public bool MoscowStoryShown { get; set; }
    public Dictionary<int, string> CustomSettlementNames { get; set; } = new();
    public string LastSavedUtc { get; set; } = "";
}

/// <summary>
/// Unlike InstalledNode, these properties have no initializers, so a new instance starts at level
/// 0, offline and at condition 0 until filled in.
/// </summary>
public sealed class InstalledNodeSave
{
    public int SettlementId { get; set; }
    public int Level { get; set; }
    public bool Relay { get; set; }
    public bool EdgeCache { get; set; }
    public bool Online { get; set; }
    public float Condition { get; set; }
}

public sealed class NetworkRouteSave
{
    public long Id { get; set; }
    public int FromSettlementId { get; set; }
    public int ToSettlementId { get; set; }
    public RouteKind Kind { get; set; }
    public int Level { get; set; }
    public bool Online { get; set; }
    public float Condition { get; set; }
}
