/*
 * Defines the data shapes for a pipeline simulation: an immutable snapshot of network metrics, and
 * mutable save records whose public settable properties let a caller or serializer fill them in.
 * PipelineSaveData nests a list of stage states, a set of research, and an optional active
 * incident described by PipelineIncidentSave.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AnonymousNet;

/// <summary>
/// Both flags default to true, so callers that leave them out get passive intake and incidents
/// enabled. As a readonly record struct it compares by value.
/// </summary>
public readonly record struct PipelineNetworkContext(
    float PacketRate,
    int OnlineNodes,
    float Coverage,
    float Uptime,
    float DropPercent,
    float Reputation,
    bool PassiveIntakeEnabled = true,
    bool IncidentsEnabled = true
);

public sealed class PipelineSaveData
{
    /// <summary>
    /// A newly constructed save starts at version 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public PolicyProfile Policy { get; set; }
    public QueueDiscipline Discipline { get; set; }
    public double ValidatedData { get; set; }
    public double LifetimeSignals { get; set; }
    public double LifetimeVerified { get; set; }
    public double RevisionVerified { get; set; }
    public double LifetimeDismissed { get; set; }
    public double LifetimeCorrected { get; set; }
    public double LifetimeCollateral { get; set; }
    public double CurrentInputRate { get; set; }
    public double CurrentOutputRate { get; set; }
    public double LegalAccuracy { get; set; }
    public double TechnicalAccuracy { get; set; }
    public double CollateralRate { get; set; }
    public double SlaCompliance { get; set; }
    public int MandateLevel { get; set; }
    public int Standards { get; set; }
    public long NextIncidentId { get; set; }
    public double SimulationTime { get; set; }
    public double NextIncidentAt { get; set; }
    /// <summary>
    /// Starts as an empty collection so a new save holds no null list. The HashSet also drops
    /// duplicate research entries.
    /// </summary>
    public List<PipelineStageState> Stages { get; set; } = new();
    public HashSet<ResearchTech> Research { get; set; } = new();
    /// <summary>
    /// Has no initializer, so it stays null unless an incident is assigned.
    /// </summary>
    public PipelineIncidentSave ActiveIncident { get; set; }
    public double EffectHours { get; set; }
    public double EffectCapacityModifier { get; set; }
    public double EffectInputModifier { get; set; }
    public double EffectQualityModifier { get; set; }
}

public sealed class PipelineIncidentSave
{
    public long Id { get; set; }
    public PipelineIncidentType Type { get; set; }
    /// <summary>
    /// Strings default to empty rather than null.
    /// </summary>
    public string FictionalResource { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public double CreatedAt { get; set; }
    public double DeadlineAt { get; set; }
}
