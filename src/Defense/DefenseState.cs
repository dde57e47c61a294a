/*
 * Holds the defense system's state as plain properties, with no logic beyond two derived flags.
 * DefenseNodeState and DefenseIncident carry live values per settlement and per incident.
 * DefenseSaveData, with DefenseNodeSave and DefenseIncidentSave, carries the same values for
 * saving. The save classes repeat the live fields one for one, except that they name settlements
 * by SettlementId and OriginSettlementId where the live classes keep SettlementIndex and
 * OriginIndex. DefenseSaveData also adds fields that belong to no single node or incident, such as
 * NextIncidentHours and the counters.
 */
using System.Collections.Generic;

namespace AnonymousNet;

public sealed class DefenseNodeState
{
    public int SettlementIndex { get; set; }
    public bool Protected { get; set; }
    public bool Sandboxed { get; set; }
    public bool Isolated { get; set; }
    public float Compromise { get; set; }
    public float RecoveryHours { get; set; }
    public int AlertStage { get; set; }
    /// <summary>
    /// True for any RecoveryHours above zero, so a value of 0 or any negative one counts as not
    /// recovering.
    /// </summary>
    public bool IsRecovering => RecoveryHours > 0f;
    /// <summary>
    /// The threshold is inclusive: a Compromise of 0.5 counts as compromised, while 0.49 does not.
    /// </summary>
    public bool IsCompromised => Compromise >= 0.5f;
}

public sealed class DefenseIncident
{
    public long Id { get; set; }
    public string Codename { get; set; } = "";
    public DefenseIncidentPhase Phase { get; set; }
    public int OriginIndex { get; set; }
    public float Severity { get; set; }
    public double AgeHours { get; set; }
    public float BaselinePacketRate { get; set; }
    public float LastPacketRate { get; set; }
    public bool Training { get; set; }
    public float AnalysisProgress { get; set; }
    public bool SignatureDeployed { get; set; }
    public double RetainedFlowPercentHours { get; set; }
    public double MeasuredHours { get; set; }
    public int PeakCompromisedCount { get; set; }
    public long FinalReward { get; set; }
}

public sealed class DefenseSaveData
{
    public int Version { get; set; } = 2;
    public List<DefenseNodeSave> Nodes { get; set; } = new();
    /// <summary>
    /// Unlike Nodes, which starts as an empty list, Incident starts null and may stay null.
    /// </summary>
    public DefenseIncidentSave? Incident { get; set; }
    public double NextIncidentHours { get; set; }
    public int ContainedIncidents { get; set; }
    public int SignatureLibrary { get; set; }
    public long IncidentSequence { get; set; }
    public bool WasUnlocked { get; set; }
}

public sealed class DefenseNodeSave
{
    public int SettlementId { get; set; }
    public bool Protected { get; set; }
    public bool Sandboxed { get; set; }
    public bool Isolated { get; set; }
    public float Compromise { get; set; }
    public float RecoveryHours { get; set; }
    public int AlertStage { get; set; }
}

public sealed class DefenseIncidentSave
{
    public long Id { get; set; }
    public string Codename { get; set; } = "";
    public DefenseIncidentPhase Phase { get; set; }
    public int OriginSettlementId { get; set; }
    public float Severity { get; set; }
    public double AgeHours { get; set; }
    public float BaselinePacketRate { get; set; }
    public float LastPacketRate { get; set; }
    public bool Training { get; set; }
    public float AnalysisProgress { get; set; }
    public bool SignatureDeployed { get; set; }
    public double RetainedFlowPercentHours { get; set; }
    public double MeasuredHours { get; set; }
    public int PeakCompromisedCount { get; set; }
    public long FinalReward { get; set; }
}
