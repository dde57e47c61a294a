/*
 * Simulates worm outbreaks across the installed network nodes, and the player's responses to them,
 * in fixed quarter-hour steps. Advance keeps a per-node state map matched to the installed set and
 * counts down to the next incident. When the countdown ends it starts an incident at a chosen
 * origin. Each step then grows infection locally and along online routes, gathers signature
 * analysis from sandboxed nodes, and cleans nodes that are recovering or covered by a deployed
 * signature. Player actions change node and incident state between steps, and once no node is
 * infected or recovering the incident is contained and a reward is announced through
 * RewardGranted. Revision is incremented on each accepted change, and ExportSave and ImportSave
 * store and restore the state by settlement id rather than index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnonymousNet;

public sealed class DefenseSimulation
{
    /// <summary>
    /// Length of one simulation step in hours. Advance moves the outbreak only in whole steps of
    /// this size, so results do not depend on how finely callers slice time.
    /// </summary>
    private const double FixedStepHours = 0.25;
    /// <summary>
    /// Compromise percent at which a node counts as infected. Spreading, analysis, cleaning and the
    /// action guards all use it, and anything below is treated as clean.
    /// </summary>
    private const float InfectionThreshold = 0.5f;

    /// <summary>
    /// Hours received from Advance that have not yet filled a whole step; they carry over into the
    /// next call.
    /// </summary>
    private double _stepAccumulator;
    /// <summary>
    /// Set on the first unlocked Advance so the two-hour lead-in and its announcement happen only
    /// once. It is saved and restored.
    /// </summary>
    private bool _wasUnlocked;
    /// <summary>
    /// Last incident id handed out. It is incremented before each new incident, so ids start at 1.
    /// </summary>
    private long _incidentSequence;

    /// <summary>
    /// Keyed by settlement index; SyncNodes keeps exactly one entry per installed node.
    /// </summary>
    public Dictionary<int, DefenseNodeState> Nodes { get; private set; } = new();
    public DefenseIncident? Incident { get; private set; }
    public double NextIncidentHours { get; private set; }
    public int ContainedIncidents { get; private set; }
    public int SignatureLibrary { get; private set; }
    /// <summary>
    /// Incremented on each state change this class accepts, so a caller can tell whether anything
    /// moved since it last looked.
    /// </summary>
    public long Revision { get; private set; }

    /// <summary>
    /// Arguments are title, body and a tone tag of "good", "bad" or "neutral".
    /// </summary>
    public event Action<string, string, string>? EventRaised;
    public event Action<long, string>? RewardGranted;

    public bool HasActiveIncident => Incident is { Phase: DefenseIncidentPhase.Active };
    public int CompromisedCount => Nodes.Values.Count(value => value.IsCompromised);
    /// <summary>
    /// 65 is also the compromise at which AdvanceIncidentStep raises a node's alert stage to 2.
    /// </summary>
    public int CriticalCount => Nodes.Values.Count(value => value.Compromise >= 65f);
    public int IsolatedCount => Nodes.Values.Count(value => value.Isolated);
    public int SandboxedCount => Nodes.Values.Count(value => value.Sandboxed);
    public int ProtectedCount => Nodes.Values.Count(value => value.Protected);
    public int RecoveryCount => Nodes.Values.Count(value => value.IsRecovering);
    /// <summary>
    /// DefaultIfEmpty makes an empty node map report 0 instead of throwing from Max.
    /// </summary>
    public float MaximumCompromise => Nodes.Values.Select(value => value.Compromise).DefaultIfEmpty(0f).Max();
    public float AnalysisProgress => Incident?.AnalysisProgress ?? 0f;
    /// <summary>
    /// Accepts 99.999 rather than exactly 100 to tolerate float accumulation of analysis progress.
    /// DeploySignature then snaps the value to 100.
    /// </summary>
    public bool SignatureReady => Incident is { Phase: DefenseIncidentPhase.Active, SignatureDeployed: false, AnalysisProgress: >= 99.999f };
    public float AverageRetainedFlow
    {
        get
        {
            // With no incident nothing is lost, so the result is 100. Otherwise it is a
            // time-weighted mean: percent-hours divided by hours measured, with a fallback to the
            // instantaneous value for the last packet rate before any step has been measured.
            if (Incident is null) return 100f;
            return Incident.MeasuredHours <= 0.0001
                ? GetRetainedFlowPercent(Incident.LastPacketRate)
                : Godot.Mathf.Clamp((float)(Incident.RetainedFlowPercentHours / Incident.MeasuredHours), 0f, 100f);
        }
    }
    public float AverageCompromise => Nodes.Count == 0 ? 0f : Nodes.Values.Average(value => value.Compromise);

    public float ThreatLevel
    {
        get
        {
            // Zero when quiet, meaning no active incident and no compromised node.
            if (!HasActiveIncident && CompromisedCount == 0) return 0f;
            // Weighted blend of the worst node, the average node and the share of compromised
            // nodes. For example, a maximum of 80, an average of 30 and 2 of 10 nodes compromised
            // give 46.4 + 7.2 + 3.6 = 57.2.
            float compromisedRatio = Nodes.Count == 0 ? 0f : CompromisedCount / (float)Nodes.Count;
            return Godot.Mathf.Clamp(MaximumCompromise * 0.58f + AverageCompromise * 0.24f + compromisedRatio * 100f * 0.18f, 0f, 100f);
        }
    }

    /// <summary>
    /// Sums each node's compromise fraction, with isolated nodes counting at only 8 percent,
    /// averages over all nodes, scales by 0.72 and caps at 0.48. Two nodes at 50 and 0 percent give
    /// (0.5 + 0) / 2 * 0.72 = 0.18.
    /// </summary>
    public float MaliciousTrafficShare => Nodes.Count == 0 ? 0f : Godot.Mathf.Clamp(Nodes.Values.Sum(value => value.Compromise / 100f * (value.Isolated ? 0.08f : 1f)) / Nodes.Count * 0.72f, 0f, 0.48f);

    /// <summary>
    /// Resets to an empty, locked state with no incident; ImportSave relies on this before
    /// restoring a save.
    /// </summary>
    public void StartNew()
    {
        Nodes = [];
        Incident = null;
        NextIncidentHours = 0;
        ContainedIncidents = 0;
        SignatureLibrary = 0;
        Revision = 0;
        _stepAccumulator = 0;
        _wasUnlocked = false;
        _incidentSequence = 0;
    }

    public DefenseNodeState? GetNodeState(int settlementIndex)
    {
        return Nodes.GetValueOrDefault(settlementIndex);
    }

    /// <summary>
    /// Public wrapper that also increments Revision when the node set actually changed.
    /// </summary>
    public bool SynchronizeNodes(IEnumerable<int> installedNodeIndices)
    {
        bool changed = SyncNodes(installedNodeIndices);
        if (changed) Revision++;
        return changed;
    }

    public bool IsIsolated(int settlementIndex)
    {
        return Nodes.GetValueOrDefault(settlementIndex)?.Isolated == true;
    }

    /// <summary>
    /// Unknown nodes are unaffected and isolated ones deliver nothing. Otherwise capacity falls
    /// linearly with compromise, from 1 to 0.42, or from 0.62 to 0.48 when sandboxed. At 50 percent
    /// compromise that is 0.71 normally and 0.55 in a sandbox.
    /// </summary>
    public float GetCapacityMultiplier(int settlementIndex)
    {
        var node = Nodes.GetValueOrDefault(settlementIndex);
        if (node is null) return 1f;
        if (node.Isolated) return 0f;
        float normalized = Godot.Mathf.Clamp(node.Compromise / 100f, 0f, 1f);
        if (node.Sandboxed) return Godot.Mathf.Lerp(0.62f, 0.48f, normalized);
        return Godot.Mathf.Lerp(1f, 0.42f, normalized);
    }

    /// <summary>
    /// Extra demand grows with compromise, up to +68 percent normally or +18 percent when
    /// sandboxed. Isolated and unknown nodes stay at 1.
    /// </summary>
    public float GetDemandMultiplier(int settlementIndex)
    {
        var node = Nodes.GetValueOrDefault(settlementIndex);
        if (node is null || node.Isolated) return 1f;
        if (node.Sandboxed) return 1f + Godot.Mathf.Clamp(node.Compromise / 100f, 0f, 1f) * 0.18f;
        return 1f + Godot.Mathf.Clamp(node.Compromise / 100f, 0f, 1f) * 0.68f;
    }

    public float GetRouteThreatIntensity(NetworkRoute route)
    {
        return GetLinkThreatIntensity(route.FromIndex, route.ToIndex);
    }

    /// <summary>
    /// Uses the worse of the two endpoints, normalized to 0..1. Endpoints without defense state
    /// count as clean.
    /// </summary>
    public float GetLinkThreatIntensity(int fromIndex, int toIndex)
    {
        float source = Nodes.GetValueOrDefault(fromIndex)?.Compromise ?? 0f;
        float target = Nodes.GetValueOrDefault(toIndex)?.Compromise ?? 0f;
        return Godot.Mathf.Clamp(Math.Max(source, target) / 100f, 0f, 1f);
    }

    /// <summary>
    /// Expressed as a percent of the packet rate recorded at incident start. A baseline of 1 or
    /// less, including no incident at all, reports 100, and rates above the baseline are capped at
    /// 100.
    /// </summary>
    public float GetRetainedFlowPercent(float currentPacketRate)
    {
        float baseline = Incident?.BaselinePacketRate ?? 0f;
        if (baseline <= 1f) return 100f;
        return Godot.Mathf.Clamp(currentPacketRate / baseline * 100f, 0f, 100f);
    }

    /// <summary>
    /// What the current incident is worth now. AdvanceIncidentStep calls it again after containment
    /// to fix the final payout.
    /// </summary>
    public long GetProjectedReward(float currentPacketRate)
    {
        DefenseIncident? incident = Incident;
        if (incident is null) return 0;
        // While still active, the incident is counted as if already contained. Once
        // AdvanceIncidentStep has marked it contained, the counter already includes it.
        int containedAfterThisIncident = ContainedIncidents + (incident.Phase == DefenseIncidentPhase.Contained ? 0 : 1);
        // A training incident pays only when it is the first contained incident.
        if (incident.Training && containedAfterThisIncident > 1) return 0;
        float retained = incident.MeasuredHours > 0.0001 ? AverageRetainedFlow : GetRetainedFlowPercent(currentPacketRate);
        // The non-training base grows by 2500 per previously contained incident, so the third
        // contained incident gets 10000 + 2 * 2500 = 15000.
        long baseReward = incident.Training ? 8000L : 10000L + (containedAfterThisIncident - 1) * 2500L;
        long flowReward = (long)Math.Round(retained / 100f * 30000f);
        // The full prompt bonus applies up to 12 hours of age and falls linearly to zero at 36
        // hours. At 18 hours, (36 - 18) / 24 = 0.75 gives 15000.
        long promptReward = (long)Math.Round(Godot.Mathf.Clamp((36f - (float)incident.AgeHours) / 24f, 0f, 1f) * 20000f);
        long signatureReward = incident.SignatureDeployed ? 10000L : 0L;
        long total = baseReward + flowReward + promptReward + signatureReward;
        // Rounded to the nearest 500, so a total of 51730 becomes round(103.46) * 500 = 51500.
        return Math.Max(0L, (long)Math.Round(total / 500.0) * 500L);
    }

    /// <summary>
    /// Main tick, returning whether anything changed. The network, routes and packet rate passed in
    /// are read, never modified.
    /// </summary>
    public bool Advance(double simulatedHours, bool unlocked, IReadOnlyDictionary<int, InstalledNode> networkNodes, IReadOnlyList<NetworkRoute> routes, GeoDatabase database, int monitoringLevel, float currentPacketRate)
    {
        // Runs even while locked, so node state always follows the installed set.
        bool changed = SynchronizeNodes(networkNodes.Keys);
        // While locked or with fewer than three nodes, no time accumulates and the countdown stays
        // frozen.
        if (!unlocked || networkNodes.Count < 3) return changed;
        if (!_wasUnlocked)
        {
            _wasUnlocked = true;
            NextIncidentHours = 2.0;
            EventRaised?.Invoke("Центр сетевой обороны развёрнут", "Кольцо принято под наблюдение. Через два часа начнутся контролируемые учения «МЕТЕЛЬ».", "neutral");
            changed = true;
        }

        // At most six hours, or 24 steps, are counted per call; anything beyond that is dropped
        // rather than carried over.
        double clampedHours = Math.Clamp(simulatedHours, 0, 6);
        _stepAccumulator += clampedHours;
        // The small epsilon lets an accumulator that lands just below 0.25 after float subtraction
        // still run its step.
        while (_stepAccumulator + 0.000001 >= FixedStepHours)
        {
            _stepAccumulator -= FixedStepHours;
            // An active incident consumes the step and the countdown pauses. If the incident is
            // contained, later steps in the same call resume the countdown.
            if (HasActiveIncident)
            {
                AdvanceIncidentStep((float)FixedStepHours, networkNodes, routes, database, monitoringLevel, currentPacketRate);
                changed = true;
                continue;
            }

            NextIncidentHours = Math.Max(0, NextIncidentHours - FixedStepHours);
            if (NextIncidentHours <= 0)
            {
                // Incidents are training runs until one has been contained.
                StartIncident(networkNodes, database, currentPacketRate, ContainedIncidents == 0);
                changed = true;
            }
        }

        // Kept current even when no step ran, so the fallback in AverageRetainedFlow uses the
        // latest rate.
        if (Incident is not null) Incident.LastPacketRate = currentPacketRate;
        if (changed) Revision++;
        return changed;
    }

    /// <summary>
    /// Player-triggered training incident. The node sync here does not increment Revision by
    /// itself; the call does so only after passing its checks.
    /// </summary>
    public bool StartExercise(IReadOnlyDictionary<int, InstalledNode> networkNodes, GeoDatabase database, float currentPacketRate)
    {
        SyncNodes(networkNodes.Keys);
        // Refused with fewer than three nodes, an active incident or any compromised node.
        if (networkNodes.Count < 3 || HasActiveIncident || CompromisedCount > 0) return false;
        StartIncident(networkNodes, database, currentPacketRate, training: true);
        Revision++;
        return true;
    }

    /// <summary>
    /// Protection cuts a node's own growth to 58 percent and inbound route exposure to 24 percent.
    /// It also raises its analysis rate by 25 percent and moves it to the back of the origin
    /// choice. Nothing here unsets it apart from a reset or a load.
    /// </summary>
    public bool ProtectNode(int settlementIndex)
    {
        var node = Nodes.GetValueOrDefault(settlementIndex);
        if (node is null || node.Protected) return false;
        node.Protected = true;
        Revision++;
        return true;
    }

    /// <summary>
    /// Only an infected node that is not isolated, not recovering and not already sandboxed
    /// qualifies.
    /// </summary>
    public bool SandboxNode(int settlementIndex)
    {
        var node = Nodes.GetValueOrDefault(settlementIndex);
        if (node is null || node.Isolated || node.IsRecovering || node.Sandboxed || node.Compromise < InfectionThreshold) return false;
        node.Sandboxed = true;
        Revision++;
        return true;
    }

    /// <summary>
    /// Works only once analysis is ready. It immediately removes 8 points from every infected node,
    /// and from the next step on it stops route spread and cleans infected nodes. The permanent
    /// SignatureLibrary count lowers spread in all later incidents by 3 percent per entry, up to 30
    /// percent.
    /// </summary>
    public bool DeploySignature()
    {
        if (!SignatureReady || Incident is null) return false;
        Incident.AnalysisProgress = 100f;
        Incident.SignatureDeployed = true;
        SignatureLibrary++;
        foreach (var node in Nodes.Values)
        {
            // Nodes below the threshold are left untouched.
            if (node.Compromise < InfectionThreshold) continue;
            node.Compromise = Math.Max(0f, node.Compromise - 8f);
        }
        EventRaised?.Invoke("Контрсигнатура для " + Incident.Codename + " развёрнута", "Новые передачи червя остановлены. Узлы в песочнице очищаются ускоренно, а образец навсегда добавлен в библиотеку центра.", "good");
        Revision++;
        return true;
    }

    /// <summary>
    /// Requires infection and replaces any sandbox. Isolated nodes neither spread over routes nor
    /// grow locally.
    /// </summary>
    public bool IsolateNode(int settlementIndex)
    {
        var node = Nodes.GetValueOrDefault(settlementIndex);
        if (node is null || node.Isolated || node.Compromise < InfectionThreshold) return false;
        node.Sandboxed = false;
        node.Isolated = true;
        Revision++;
        return true;
    }

    /// <summary>
    /// Recovery lasts 3 hours plus one hour per 18 points of compromise, halved if this incident's
    /// signature is deployed. A node at 54 percent gets 3 + 3 = 6 hours, or 3 with the signature.
    /// </summary>
    public bool BeginRecovery(int settlementIndex)
    {
        var node = Nodes.GetValueOrDefault(settlementIndex);
        if (node is null || !node.Isolated || node.IsRecovering || node.Compromise < InfectionThreshold) return false;
        float recoveryMultiplier = Incident?.SignatureDeployed == true ? 0.5f : 1f;
        node.RecoveryHours = (3f + node.Compromise / 18f) * recoveryMultiplier;
        Revision++;
        return true;
    }

    /// <summary>
    /// Rejoins only a clean, isolated node that is not recovering. Resetting its alert stage lets
    /// later infection alerts fire again.
    /// </summary>
    public bool ReturnNodeToService(int settlementIndex)
    {
        var node = Nodes.GetValueOrDefault(settlementIndex);
        if (node is null || !node.Isolated || node.IsRecovering || node.Compromise >= InfectionThreshold) return false;
        node.Isolated = false;
        node.Sandboxed = false;
        node.AlertStage = 0;
        Revision++;
        return true;
    }

    /// <summary>
    /// Writes settlement ids rather than indices; an incident whose origin index is negative is
    /// written with origin id 0.
    /// </summary>
    public DefenseSaveData ExportSave(GeoDatabase database)
    {
        return new DefenseSaveData
        {
            Nodes = Nodes.Values.Select(value => new DefenseNodeSave
            {
                SettlementId = database.Settlements[value.SettlementIndex].Id,
                Protected = value.Protected,
                Sandboxed = value.Sandboxed,
                Isolated = value.Isolated,
                Compromise = value.Compromise,
                RecoveryHours = value.RecoveryHours,
                AlertStage = value.AlertStage
            }).ToList(),
            Incident = Incident is null ? null : new DefenseIncidentSave
            {
                Id = Incident.Id,
                Codename = Incident.Codename,
                Phase = Incident.Phase,
                OriginSettlementId = Incident.OriginIndex >= 0 ? database.Settlements[Incident.OriginIndex].Id : 0,
                Severity = Incident.Severity,
                AgeHours = Incident.AgeHours,
                BaselinePacketRate = Incident.BaselinePacketRate,
                LastPacketRate = Incident.LastPacketRate,
                Training = Incident.Training,
                AnalysisProgress = Incident.AnalysisProgress,
                SignatureDeployed = Incident.SignatureDeployed,
                RetainedFlowPercentHours = Incident.RetainedFlowPercentHours,
                MeasuredHours = Incident.MeasuredHours,
                PeakCompromisedCount = Incident.PeakCompromisedCount,
                FinalReward = Incident.FinalReward
            },
            NextIncidentHours = NextIncidentHours,
            ContainedIncidents = ContainedIncidents,
            SignatureLibrary = SignatureLibrary,
            IncidentSequence = _incidentSequence,
            WasUnlocked = _wasUnlocked
        };
    }

    /// <summary>
    /// Resets first, then gives every installed node a default state. Even a rejected save, null or
    /// with a version outside 1..2, therefore leaves a consistent empty state, and the method
    /// returns false.
    /// </summary>
    public bool ImportSave(DefenseSaveData data, GeoDatabase database, IReadOnlyCollection<int> installedNodeIndices)
    {
        StartNew();
        SyncNodes(installedNodeIndices);
        if (data is null || data.Version is < 1 or > 2) return false;

        var installed = installedNodeIndices.ToHashSet();
        // Saved nodes whose settlement is unknown or no longer installed are dropped, and the
        // remaining values are clamped to their ranges. Sandboxing is read only from version 2
        // saves and never restored together with isolation.
        foreach (var saved in data.Nodes ?? [])
        {
            if (saved is null) continue;
            int index = database.IndexFromId(saved.SettlementId);
            if (index < 0 || !installed.Contains(index)) continue;
            Nodes[index] = new DefenseNodeState
            {
                SettlementIndex = index,
                Protected = saved.Protected,
                Sandboxed = data.Version >= 2 && saved.Sandboxed && !saved.Isolated,
                Isolated = saved.Isolated,
                Compromise = Godot.Mathf.Clamp(saved.Compromise, 0f, 100f),
                RecoveryHours = Godot.Mathf.Clamp(saved.RecoveryHours, 0f, 72f),
                AlertStage = Math.Clamp(saved.AlertStage, 0, 2)
            };
        }

        // The property pattern both checks that a saved incident exists and captures its phase. A
        // phase that is not a defined enum value discards the incident.
        if (data.Incident is { Phase: var phase } && Enum.IsDefined(phase))
        {
            int origin = database.IndexFromId(data.Incident.OriginSettlementId);
            // Version-2 fields (analysis, signature, flow tracking, peak and reward) come back as
            // zero or false from version 1 saves. Codenames are cut to 32 characters, blank ones
            // are replaced, and an origin outside the installed set becomes -1.
            Incident = new DefenseIncident
            {
                Id = Math.Max(1, data.Incident.Id),
                Codename = string.IsNullOrWhiteSpace(data.Incident.Codename) ? "МЕТЕЛЬ" : data.Incident.Codename[..Math.Min(32, data.Incident.Codename.Length)],
                Phase = data.Incident.Phase,
                OriginIndex = installed.Contains(origin) ? origin : -1,
                Severity = Godot.Mathf.Clamp(data.Incident.Severity, 0.5f, 3f),
                AgeHours = Math.Clamp(data.Incident.AgeHours, 0, 100000),
                BaselinePacketRate = Math.Max(0f, data.Incident.BaselinePacketRate),
                LastPacketRate = Math.Max(0f, data.Incident.LastPacketRate),
                Training = data.Incident.Training,
                AnalysisProgress = data.Version >= 2 ? Godot.Mathf.Clamp(data.Incident.AnalysisProgress, 0f, 100f) : 0f,
                SignatureDeployed = data.Version >= 2 && data.Incident.SignatureDeployed,
                RetainedFlowPercentHours = data.Version >= 2 ? Math.Max(0, data.Incident.RetainedFlowPercentHours) : 0,
                MeasuredHours = data.Version >= 2 ? Math.Max(0, data.Incident.MeasuredHours) : 0,
                PeakCompromisedCount = data.Version >= 2 ? Math.Max(0, data.Incident.PeakCompromisedCount) : 0,
                FinalReward = data.Version >= 2 ? Math.Max(0, data.Incident.FinalReward) : 0
            };
        }

        NextIncidentHours = Math.Clamp(data.NextIncidentHours, 0, 240);
        ContainedIncidents = Math.Max(0, data.ContainedIncidents);
        SignatureLibrary = data.Version >= 2 ? Math.Clamp(data.SignatureLibrary, 0, 10000) : 0;
        // Never below the restored incident's id, so the next incident cannot reuse it.
        _incidentSequence = Math.Max(Math.Max(0, data.IncidentSequence), Incident?.Id ?? 0);
        _wasUnlocked = data.WasUnlocked;
        Revision++;
        return true;
    }

    /// <summary>
    /// Adds default state for newly installed indices, drops state for removed ones, and reports
    /// whether either happened. Duplicate indices collapse in the hash set.
    /// </summary>
    private bool SyncNodes(IEnumerable<int> installedNodeIndices)
    {
        bool changed = false;
        var installed = installedNodeIndices.ToHashSet();
        foreach (int index in installed)
        {
            if (Nodes.ContainsKey(index)) continue;
            Nodes[index] = new DefenseNodeState { SettlementIndex = index };
            changed = true;
        }

        // Keys are copied to an array first because removing from a Dictionary while enumerating
        // it throws.
        foreach (int index in Nodes.Keys.Where(index => !installed.Contains(index)).ToArray())
        {
            Nodes.Remove(index);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Among online, non-isolated nodes, unprotected ones come first (false sorts before true),
    /// then the highest load, then the largest population. With no candidate, no incident starts
    /// and a retry is scheduled four hours later.
    /// </summary>
    private void StartIncident(IReadOnlyDictionary<int, InstalledNode> networkNodes, GeoDatabase database, float currentPacketRate, bool training)
    {
        int origin = networkNodes.Values.Where(value => value.Online && !IsIsolated(value.SettlementIndex))
            .OrderBy(value => Nodes[value.SettlementIndex].Protected)
            .ThenByDescending(value => value.Load)
            .ThenByDescending(value => database.Settlements[value.SettlementIndex].Population)
            .Select(value => value.SettlementIndex)
            .FirstOrDefault(-1);
        if (origin < 0)
        {
            NextIncidentHours = 4;
            return;
        }

        _incidentSequence++;
        // Regular severity starts at 0.95 and grows by 0.11 per contained incident, capped at
        // 2.25. After 3 contained incidents it is 1.28, and it reaches the cap from the 12th.
        float severity = training ? 0.82f : Math.Min(2.25f, 0.95f + ContainedIncidents * 0.11f);
        // Non-training codenames append the sequence as two digits, so 3 becomes 03. The peak
        // starts at 1 to count the origin, and the baseline is at least 1.
        Incident = new DefenseIncident
        {
            Id = _incidentSequence,
            Codename = training ? "МЕТЕЛЬ-У" : $"МЕТЕЛЬ-{_incidentSequence:00}",
            Phase = DefenseIncidentPhase.Active,
            OriginIndex = origin,
            Severity = severity,
            BaselinePacketRate = Math.Max(1f, currentPacketRate),
            LastPacketRate = Math.Max(0f, currentPacketRate),
            Training = training,
            PeakCompromisedCount = 1
        };

        var startNode = Nodes[origin];
        // Starting compromise is 34 for training, otherwise 38 plus 3 per contained incident,
        // capped at 62 (reached after 8).
        startNode.Compromise = training ? 34f : Math.Min(62f, 38f + ContainedIncidents * 3f);
        startNode.AlertStage = 1;
        var settlement = database.Settlements[origin];
        EventRaised?.Invoke(training ? "Учебный червь обнаружен" : "Сетевой червь в контуре", $"{Incident.Codename}: первичный очаг — {settlement.Name}. Песочница сохранит часть потока и соберёт анализ сигнатуры; полная изоляция безопаснее, но не даст данных.", "bad");
    }

    /// <summary>
    /// Runs one fixed step: it records flow, updates each node, spreads over routes, applies
    /// growth, and then checks milestones and containment.
    /// </summary>
    private void AdvanceIncidentStep(float hours, IReadOnlyDictionary<int, InstalledNode> networkNodes, IReadOnlyList<NetworkRoute> routes, GeoDatabase database, int monitoringLevel, float currentPacketRate)
    {
        if (Incident is null) return;
        Incident.AgeHours += hours;
        Incident.LastPacketRate = currentPacketRate;
        float retainedFlow = GetRetainedFlowPercent(currentPacketRate);
        Incident.RetainedFlowPercentHours += retainedFlow * hours;
        Incident.MeasuredHours += hours;
        // Kept so the 50 and 100 percent analysis milestones crossed in this step can be
        // announced.
        float previousAnalysisProgress = Incident.AnalysisProgress;

        // All spreading reads this start-of-step snapshot and writes into additions, which are
        // applied only at the end, so results do not depend on node or route order.
        var currentCompromise = Nodes.ToDictionary(pair => pair.Key, pair => pair.Value.Compromise);
        var additions = Nodes.Keys.ToDictionary(index => index, _ => 0f);
        // Each monitoring level removes 5.5 percent of spread, up to 48 percent, and each library
        // signature removes 3 percent, up to 30 percent, with a floor of 0.2. Level 4 with 5
        // signatures gives 1 - 0.22 - 0.15 = 0.63.
        float monitoringFactor = 1f - Math.Min(0.48f, Math.Max(0, monitoringLevel) * 0.055f)
            - Math.Min(0.3f, SignatureLibrary * 0.03f);
        monitoringFactor = Godot.Mathf.Clamp(monitoringFactor, 0.2f, 1f);

        foreach (var state in Nodes.Values)
        {
            if (state.IsRecovering)
            {
                float previousRecovery = state.RecoveryHours;
                state.RecoveryHours = Math.Max(0, state.RecoveryHours - hours);
                float estimatedHours = 3f + Math.Max(0f, currentCompromise[state.SettlementIndex]) / 18f;
                // The rate spreads the snapshot compromise over the remaining recovery time, at
                // least 8 per hour, scaled by 8 over the estimated duration. For example, 54
                // percent with 6 hours left removes 9 * 0.25 * 8 / 6 = 3 points per step.
                float cleaningRate = Math.Max(8f, currentCompromise[state.SettlementIndex] / Math.Max(hours, previousRecovery));
                state.Compromise = Math.Max(0f, state.Compromise - cleaningRate * hours * (8f / Math.Max(3f, estimatedHours)));
                // Whatever remains when recovery ends is zeroed, but the node stays isolated.
                if (!state.IsRecovering)
                {
                    state.Compromise = 0f;
                    state.AlertStage = 0;
                    EventRaised?.Invoke("Узел очищен: " + database.Settlements[state.SettlementIndex].Name, "Чистый образ восстановлен. Узел остаётся изолированным до ручного возврата в контур.", "good");
                }
                continue;
            }

            // With the signature deployed, infected nodes clean at 18 per hour in a sandbox, 5
            // when isolated and 8 otherwise, and they skip growth and analysis this step. A node
            // that drops below the threshold is zeroed and leaves its sandbox.
            if (state.Compromise >= InfectionThreshold && Incident.SignatureDeployed)
            {
                float cleaningRate = state.Sandboxed ? 18f : state.Isolated ? 5f : 8f;
                state.Compromise = Math.Max(0f, state.Compromise - cleaningRate * hours);
                if (state.Compromise < InfectionThreshold)
                {
                    state.Compromise = 0f;
                    state.AlertStage = 0;
                    state.Sandboxed = false;
                    EventRaised?.Invoke("Сигнатура очистила узел: " + database.Settlements[state.SettlementIndex].Name, state.Isolated ? "Узел чист, но остаётся вне маршрутов до подтверждения возврата." : "Изолированный процесс завершён, полезный поток узла восстановлен.", "good");
                }
                continue;
            }

            // Isolated and clean nodes neither grow nor feed analysis.
            if (state.Isolated || state.Compromise < InfectionThreshold) continue;
            if (state.Sandboxed)
            {
                // Analysis scales with compromise and monitoring. A node at 50 percent with level
                // 2 gives 0.5 * 26.4 = 13.2 per hour, or 3.3 per step, so reaching 100 takes about
                // 31 steps.
                float analysisRate = state.Compromise / 100f * (22f + Math.Max(0, monitoringLevel) * 2.2f) * (state.Protected ? 1.25f : 1f);
                Incident.AnalysisProgress = Godot.Mathf.Clamp(Incident.AnalysisProgress + analysisRate * hours, 0f, 100f);
            }

            float protectionFactor = state.Protected ? 0.58f : 1f;
            float sandboxFactor = state.Sandboxed ? 0.34f : 1f;
            // Local growth is a base of 0.16 plus 0.0045 per compromise point per hour, scaled by
            // severity, protection, sandbox and monitoring. A node at 40 percent with severity 1
            // and no modifiers gains 0.34 per hour, or 0.085 per step.
            additions[state.SettlementIndex] += (0.16f + state.Compromise * 0.0045f) * Incident.Severity * protectionFactor * sandboxFactor * monitoringFactor * hours;
        }

        foreach (var route in routes)
        {
            // Only online, intact routes whose endpoints are both installed, online and not
            // isolated carry the worm.
            if (!route.Online || route.Condition <= 0) continue;
            if (!networkNodes.TryGetValue(route.FromIndex, out var source) || !networkNodes.TryGetValue(route.ToIndex, out var target)) continue;
            if (!source.Online || !target.Online || IsIsolated(route.FromIndex) || IsIsolated(route.ToIndex)) continue;

            float sourceCompromise = currentCompromise.GetValueOrDefault(route.FromIndex);
            float targetCompromise = currentCompromise.GetValueOrDefault(route.ToIndex);
            // Activity ranges from 0.34 to 1.73. Utilization up to 1.5 adds up to 0.87, and the
            // natural log of flow adds up to 0.52.
            float routeActivity = 0.34f + Godot.Mathf.Clamp(route.Utilization, 0f, 1.5f) * 0.58f +
                Godot.Mathf.Clamp(Godot.Mathf.Log(1f + Math.Max(0, route.FlowRate)) / 10f, 0f, 0.52f);
            // Damaged routes carry less, but never less than 10 percent.
            float condition = Godot.Mathf.Clamp(route.Condition / 100f, 0.1f, 1f);

            // Exposure is applied in both directions, each from its own endpoint's snapshot.
            ApplyExposure(route.FromIndex, route.ToIndex, sourceCompromise, routeActivity, condition);
            ApplyExposure(route.ToIndex, route.FromIndex, targetCompromise, routeActivity, condition);
        }

        foreach (var (index, addition) in additions)
        {
            var state = Nodes[index];
            // Recovering nodes ignore any accumulated addition.
            if (state.IsRecovering) continue;
            state.Compromise = Godot.Mathf.Clamp(state.Compromise + addition, 0f, 100f);
            // Stages only rise here, and each rise raises one event. A node therefore announces at
            // most one new-infection alert and one critical alert until cleaning or a return to
            // service resets its stage.
            int newStage = state.Compromise >= 65f ? 2 : state.Compromise >= 5f ? 1 : 0;
            if (newStage <= state.AlertStage) continue;
            state.AlertStage = newStage;
            var settlement = database.Settlements[index];
            EventRaised?.Invoke(
                state.AlertStage >= 2 ? "Критическое заражение: " + settlement.Name : "Новый очаг: " + settlement.Name,
                state.AlertStage >= 2
                    ? $"Компрометация {state.Compromise:0}%. Узел создаёт паразитный трафик и теряет вычислительную ёмкость."
                    : $"Сигнатура {Incident.Codename} подтверждена. Изоляция остановит дальнейшую передачу по линиям.",
                state.AlertStage >= 2 ? "bad" : "neutral");
        }

        Incident.PeakCompromisedCount = Math.Max(Incident.PeakCompromisedCount, CompromisedCount);

        if (previousAnalysisProgress < 50f && Incident.AnalysisProgress >= 50f)
            EventRaised?.Invoke("Анализ " + Incident.Codename + ": 50%", "Поведение червя восстановлено наполовину. Удерживайте заражённый узел в песочнице, чтобы собрать контрсигнатуру.", "neutral");
        if (previousAnalysisProgress < 100f && Incident.AnalysisProgress >= 100f)
            EventRaised?.Invoke("Контрсигнатура " + Incident.Codename + " готова", "Анализ завершён. Разверните сигнатуру в центре обороны, чтобы остановить новые передачи и начать автоматическую очистку.", "good");

        // The incident stays active while any node is infected or still recovering; nodes that are
        // isolated but clean do not hold it open.
        if (Nodes.Values.Any(value => value.Compromise >= InfectionThreshold || value.IsRecovering)) return;

        // Writes into the same additions map as the loops above. It skips clean sources and
        // targets that are isolated, recovering or without state.
        void ApplyExposure(int sourceIndex, int targetIndex, float sourceCompromise, float routeActivity, float routeCondition)
        {
            if (sourceCompromise < InfectionThreshold || !Nodes.TryGetValue(targetIndex, out var target) || target.Isolated || target.IsRecovering) return;
            float targetProtection = target.Protected ? 0.24f : 1f;
            float sourceSandbox = Nodes.GetValueOrDefault(sourceIndex)?.Sandboxed == true ? 0.25f : 1f;
            // A deployed signature stops route spread entirely.
            float signatureContainment = Incident.SignatureDeployed ? 0f : 1f;
            additions[targetIndex] += sourceCompromise / 100f * Incident.Severity * routeActivity * routeCondition
                * monitoringFactor * targetProtection * sourceSandbox * signatureContainment * 3.2f * hours;
        }

        // Marked contained before the reward is computed, so GetProjectedReward does not count
        // this incident twice.
        Incident.Phase = DefenseIncidentPhase.Contained;
        ContainedIncidents++;
        // The quiet time starts at 34 hours and shrinks by 1.5 hours per contained incident, never
        // below 18. After 4 incidents it is 28 hours, and from 11 on it is 18.
        NextIncidentHours = Math.Max(18, 34 - ContainedIncidents * 1.5);
        long reward = GetProjectedReward(currentPacketRate);
        Incident.FinalReward = reward;
        int peakCompromised = Incident.PeakCompromisedCount;
        EventRaised?.Invoke("Инцидент " + Incident.Codename + " локализован", $"Средний сохранённый поток {AverageRetainedFlow:0}%, пик — {peakCompromised} узл. Премия рассчитана по скорости, потоку и собранной сигнатуре.", "good");
        RewardGranted?.Invoke(reward, reward > 0 ? $"Премия смене: +{NetworkSimulation.FormatNumber(reward)} ₽ · средний поток {AverageRetainedFlow:0}%" : $"Учения завершены без денежной премии · средний поток {AverageRetainedFlow:0}%");
    }
}
