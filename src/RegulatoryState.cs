/*
 * Holds the in-memory state of a simulated regulatory case workflow, the save-file shapes that
 * mirror it, and a helper that turns its enums into Russian display labels. RegulatoryCase and
 * SyntheticOperator carry live values. RegulatoryCaseSave and OperatorSave repeat them property
 * for property, and RegulatorySaveData bundles them with the clock, random-number state and
 * capacity counts. RegulatoryDisplay reads a case's enums and technical figures to build the text
 * shown to the user. None of these types check ranges or consistency, so each value is only as
 * valid as whatever assigns it.
 */
using System.Collections.Generic;

namespace AnonymousNet;

/// <summary>
/// Mutable record of one case as it moves through RegulatoryCaseStage values. It holds the legal
/// inputs (basis, confidences), the network profile of the resource (shares, DNS, routing),
/// progress counters for the chosen measure, and measured access results. Stage, StageStartedAt and
/// UpdatedAt are separate properties, so code that changes Stage must also update the timestamps
/// itself.
/// </summary>
public sealed class RegulatoryCase
{
    public string Id { get; set; } = "";
    public string FictionalResource { get; set; } = "";
    public string Initiator { get; set; } = "";
    public LegalBasis Basis { get; set; }
    public CasePriority Priority { get; set; }
    public RegulatoryCaseStage Stage { get; set; }
    public TransportProfile Transport { get; set; }
    public double EvidenceQuality { get; set; }
    public double LegalConfidence { get; set; }
    public double TechnicalConfidence { get; set; }
    public bool RestrictionRecommended { get; set; }
    public bool ClosedWithoutRestriction { get; set; }
    public int SharedHosts { get; set; }
    public int DnsDependencyCount { get; set; }
    public int DnsTtlSeconds { get; set; }
    public double EncryptedShare { get; set; }
    public double QuicShare { get; set; }
    public double EchShare { get; set; }
    public bool Anycast { get; set; }
    public int PrefixLength { get; set; }
    /// <summary>
    /// Reachability is the only double here with a non-zero default, so a newly constructed case
    /// counts as fully reachable, while EncryptedShare, QuicShare and the rest start at 0.
    /// </summary>
    public double Reachability { get; set; } = 1.0;
    public double RouteVisibility { get; set; }
    public int PathDiversity { get; set; }
    public double ConvergenceHours { get; set; }
    public double TrafficShare { get; set; }
    public double DeadlineHours { get; set; }
    public double DeadlineAt { get; set; }
    public double Progress { get; set; }
    public RestrictionMeasure SelectedMeasure { get; set; }
    public double DeploymentProgress { get; set; }
    public double MonitoringProgress { get; set; }
    public double ExpectedCollateral { get; set; }
    public double MeasuredCollateral { get; set; }
    public double ResidualCollateral { get; set; }
    /// <summary>
    /// OriginalMeasure sits apart from SelectedMeasure, so a case can keep the first measure even
    /// after SelectedMeasure is changed later.
    /// </summary>
    public RestrictionMeasure OriginalMeasure { get; set; }
    public double DnsSuccess { get; set; }
    public double TlsSuccess { get; set; }
    public double HttpSuccess { get; set; }
    public double MedianRttMs { get; set; }
    public double JitterMs { get; set; }
    public double ObservedPacketLoss { get; set; }
    public bool ClarificationRequested { get; set; }
    public bool ClarificationCompleted { get; set; }
    public bool Expedited { get; set; }
    public bool AppealFiled { get; set; }
    public bool RemediationRequired { get; set; }
    public bool AccessResumed { get; set; }
    public bool VerificationCompleted { get; set; }
    public string DecisionReason { get; set; } = "";
    public double CreatedAt { get; set; }
    public double UpdatedAt { get; set; }
    public double StageStartedAt { get; set; }
    /// <summary>
    /// ClosedAt is nullable and starts as null, which keeps an open case distinct from one closed
    /// at time 0. Other timestamps are plain doubles and cannot express "not yet".
    /// </summary>
    public double? ClosedAt { get; set; }
}

/// <summary>
/// Live settings of one simulated operator. All fields are unconstrained doubles, so shares or
/// rates outside 0–1 are not rejected here.
/// </summary>
public sealed class SyntheticOperator
{
    public string FictionalName { get; set; } = "";
    public double TrafficShare { get; set; }
    public double Automation { get; set; }
    public double Telemetry { get; set; }
    public double Queue { get; set; }
    public double Compliance { get; set; }
    public double LatencyHours { get; set; }
}

/// <summary>
/// MeasureAssessment is a readonly record struct, so two assessments compare equal only when all
/// five members match, including the Note text.
/// </summary>
public readonly record struct MeasureAssessment(double Precision, double Coverage, double Collateral, double PropagationHours, string Note);

/// <summary>
/// Root object for a saved simulation. Its defaults describe a fresh game: format version 1, day 1,
/// hour 8.0, case numbering starting at 1.
/// </summary>
public sealed class RegulatorySaveData
{
    public int Version { get; set; } = 1;
    public double SimulationTime { get; set; }
    public int CurrentDay { get; set; } = 1;
    public double CurrentHour { get; set; } = 8.0;
    public double NextCaseAt { get; set; }
    public int NextCaseNumber { get; set; } = 1;
    /// <summary>
    /// RandomSeed and RandomPosition are stored as a pair, because the seed alone does not record
    /// how far a random sequence has already advanced.
    /// </summary>
    public int RandomSeed { get; set; }
    public long RandomPosition { get; set; }
    /// <summary>
    /// SelectedCaseId defaults to an empty string rather than null, so readers can compare it
    /// without a null check.
    /// </summary>
    public string SelectedCaseId { get; set; } = "";
    public List<RegulatoryCaseSave> Cases { get; set; } = new();
    public List<OperatorSave> Operators { get; set; } = new();
    /// <summary>
    /// Capacities starts empty. A capacity with no entry is simply absent from the dictionary
    /// rather than stored as zero.
    /// </summary>
    public Dictionary<RegulatoryCapacity, int> Capacities { get; set; } = new();
}

/// <summary>
/// Field-for-field copy of RegulatoryCase, including the 1.0 default on Reachability. A property
/// added to one class and not the other would silently drop out of saves or loads.
/// </summary>
public sealed class RegulatoryCaseSave
{
    public string Id { get; set; } = "";
    public string FictionalResource { get; set; } = "";
    public string Initiator { get; set; } = "";
    public LegalBasis Basis { get; set; }
    public CasePriority Priority { get; set; }
    public RegulatoryCaseStage Stage { get; set; }
    public TransportProfile Transport { get; set; }
    public double EvidenceQuality { get; set; }
    public double LegalConfidence { get; set; }
    public double TechnicalConfidence { get; set; }
    public bool RestrictionRecommended { get; set; }
    public bool ClosedWithoutRestriction { get; set; }
    public int SharedHosts { get; set; }
    public int DnsDependencyCount { get; set; }
    public int DnsTtlSeconds { get; set; }
    public double EncryptedShare { get; set; }
    public double QuicShare { get; set; }
    public double EchShare { get; set; }
    public bool Anycast { get; set; }
    public int PrefixLength { get; set; }
    public double Reachability { get; set; } = 1.0;
    public double RouteVisibility { get; set; }
    public int PathDiversity { get; set; }
    public double ConvergenceHours { get; set; }
    public double TrafficShare { get; set; }
    public double DeadlineHours { get; set; }
    public double DeadlineAt { get; set; }
    public double Progress { get; set; }
    public RestrictionMeasure SelectedMeasure { get; set; }
    public double DeploymentProgress { get; set; }
    public double MonitoringProgress { get; set; }
    public double ExpectedCollateral { get; set; }
    public double MeasuredCollateral { get; set; }
    public double ResidualCollateral { get; set; }
    public RestrictionMeasure OriginalMeasure { get; set; }
    public double DnsSuccess { get; set; }
    public double TlsSuccess { get; set; }
    public double HttpSuccess { get; set; }
    public double MedianRttMs { get; set; }
    public double JitterMs { get; set; }
    public double ObservedPacketLoss { get; set; }
    public bool ClarificationRequested { get; set; }
    public bool ClarificationCompleted { get; set; }
    public bool Expedited { get; set; }
    public bool AppealFiled { get; set; }
    public bool RemediationRequired { get; set; }
    public bool AccessResumed { get; set; }
    public bool VerificationCompleted { get; set; }
    public string DecisionReason { get; set; } = "";
    public double CreatedAt { get; set; }
    public double UpdatedAt { get; set; }
    public double StageStartedAt { get; set; }
    public double? ClosedAt { get; set; }
}

/// <summary>
/// Field-for-field copy of SyntheticOperator for saving. The two must change together.
/// </summary>
public sealed class OperatorSave
{
    public string FictionalName { get; set; } = "";
    public double TrafficShare { get; set; }
    public double Automation { get; set; }
    public double Telemetry { get; set; }
    public double Queue { get; set; }
    public double Compliance { get; set; }
    public double LatencyHours { get; set; }
}

/// <summary>
/// Converts each enum to a fixed Russian label. Every switch ends with a discard arm, so a numeric
/// value cast into an enum that has no named member yields a fallback label instead of throwing.
/// </summary>
public static class RegulatoryDisplay
{
    public static string GetBasisName(LegalBasis value) => value switch
    {
        LegalBasis.CourtDecision => "Судебное решение",
        LegalBasis.StatutoryNotice => "Уведомление по закону",
        LegalBasis.ProsecutorRequest => "Требование прокурора",
        LegalBasis.RegulatorOrder => "Решение регулятора",
        LegalBasis.EmergencyProvision => "Неотложное основание",
        LegalBasis.IncompleteReferral => "Неполное обращение",
        _ => "Неизвестное основание"
    };

    public static string GetPriorityName(CasePriority value) => value switch
    {
        CasePriority.Routine => "Обычный",
        CasePriority.Elevated => "Повышенный",
        CasePriority.Urgent => "Срочный",
        CasePriority.Critical => "Критический",
        _ => "Без приоритета"
    };

    public static string GetStageName(RegulatoryCaseStage value) => value switch
    {
        RegulatoryCaseStage.Intake => "Приём",
        RegulatoryCaseStage.Clarification => "Уточнение",
        RegulatoryCaseStage.LegalReview => "Правовая проверка",
        RegulatoryCaseStage.TechnicalAnalysis => "Технический анализ",
        RegulatoryCaseStage.DecisionReady => "Готово к решению",
        RegulatoryCaseStage.Deployment => "Исполнение",
        RegulatoryCaseStage.Verification => "Контроль результата",
        RegulatoryCaseStage.Remediation => "Устранение последствий",
        RegulatoryCaseStage.Closed => "Закрыто",
        _ => "Неизвестный этап"
    };

    public static string GetMeasureName(RestrictionMeasure value) => value switch
    {
        RestrictionMeasure.None => "Мера не выбрана",
        RestrictionMeasure.DnsName => "Имя DNS",
        RestrictionMeasure.HttpUrl => "HTTP-адрес",
        RestrictionMeasure.TlsHostname => "Имя TLS",
        RestrictionMeasure.IpPrefix => "Документационный IP-префикс",
        RestrictionMeasure.SearchDelisting => "Исключение из поиска",
        _ => "Неизвестная мера"
    };

    public static string GetTransportName(TransportProfile value) => value switch
    {
        TransportProfile.HttpDominant => "Преимущественно HTTP",
        TransportProfile.TlsDominant => "Преимущественно TLS",
        TransportProfile.QuicDominant => "Преимущественно QUIC",
        TransportProfile.Mixed => "Смешанный транспорт",
        TransportProfile.SearchIndex => "Поисковый индекс",
        _ => "Неизвестный профиль"
    };

    public static string GetCapacityName(RegulatoryCapacity value) => value switch
    {
        RegulatoryCapacity.Legal => "Правовая экспертиза",
        RegulatoryCapacity.Technical => "Технический анализ",
        RegulatoryCapacity.OperatorIntegration => "Интеграция операторов",
        RegulatoryCapacity.Monitoring => "Мониторинг",
        RegulatoryCapacity.Appeals => "Работа с обжалованиями",
        _ => "Неизвестная компетенция"
    };

    /// <summary>
    /// Builds a one-line summary from a case's network figures. P0 prints a fraction as a whole
    /// percent, so an EncryptedShare of 0.42 appears as 42 %, with the exact spacing set by the
    /// current culture. The TTL uses integer division, so 90 seconds shows as "1 мин." and 59
    /// seconds as "0 мин.". The anycast fragment appears only when Anycast is true.
    /// ConvergenceHours uses "0.#", so 1.5 prints as "1.5" and 3.0 as "3".
    /// </summary>
    public static string GetTechnicalSummary(RegulatoryCase value) =>
        $"{GetTransportName(value.Transport)}; {value.EncryptedShare:P0} шифрования; " +
        $"{value.QuicShare:P0} QUIC; {value.EchShare:P0} ECH; {value.SharedHosts} общих узлов; " +
        $"{(value.Anycast ? "anycast; " : "")}TTL {value.DnsTtlSeconds / 60} мин.; " +
        $"видимость маршрута {value.RouteVisibility:P0}, {value.PathDiversity} пут., " +
        $"сходимость {value.ConvergenceHours:0.#} ч.";
}
