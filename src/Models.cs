namespace AnonymousNet;

/// <summary>
/// Describes how noticeable the in-world consequence is when traffic is acted
/// upon. Lower profiles use tighter rules and spend more operations per signal;
/// higher profiles tolerate broader patterns but affect more collateral traffic.
/// </summary>
public enum PolicyProfile
{
    /// <summary>
    /// Precise is 0, so it is the default value. Members run from the tightest profile to the
    /// broadest, as the summary describes.
    /// </summary>
    Precise,
    Balanced,
    Responsive
}

/// <summary>Determines how a node chooses among packets that arrived together.</summary>
public enum QueueDiscipline
{
    /// <summary>
    /// Fair is 0 and is the value of an unset discipline.
    /// </summary>
    Fair,
    Priority,
    Batch
}

/// <summary>Three deliberately coarse regional postures reviewed at each hourly tick.</summary>
public enum DefenseIncidentPhase : byte
{
    /// <summary>No threat detection is running.</summary>
    Standby,

    /// <summary>Diagnostics, enforcement network enrollment, and the adaptive loop are online.</summary>
    Active,

    /// <summary>The region is isolated at its borders for three simulated days.</summary>
    Contained
}

/// <summary>Distinguishes basic infrastructure from specialized defensive upgrades.</summary>
public enum NetworkUpgrade
{
    /// <summary>Immediately increases link and control-node throughput.</summary>
    Backbone,

    /// <summary>Adds a redundant routing clearance for batch traffic.</summary>
    Routing,

    /// <summary>Enables deterministic diagnostics for defense and resilience heuristics.</summary>
    Monitoring,

    /// <summary>Adds regulated operator hosting and emergency-relay capacity.</summary>
    EdgeCompute,

    /// <summary>Extends the isolation envelope during the third incident phase.</summary>
    EmergencyReserve
}

/// <summary>
/// Selects the transport layer emphasized by a generated administrative region.
/// The values intentionally describe the practical data paths rather than brand
/// names or protocols of any real service.
/// </summary>
public enum TransportProfile
{
    /// <summary>
    /// HttpDominant is 0, so an unset profile reads as HttpDominant.
    /// </summary>
    HttpDominant,
    TlsDominant,
    QuicDominant,
    Mixed,
    SearchIndex
}

/// <summary>
/// Classifies how a geographic settlement participates in the logistics model.
/// Larger classifications have more road and relay capacity; every settlement
/// has at least one local road so village traffic is not represented as an
/// ocean crossing.
/// </summary>
public enum SettlementKind : byte
{
    /// <summary>Small endpoint settlement. Every settlement has at least one steep local road.</summary>
    Village,
    /// <summary>Minor junction with moderate local and regional road capacity.</summary>
    Town,
    /// <summary>Regional service center with dense road and fibre connections.</summary>
    City,
    /// <summary>Major regional centre serving several smaller settlements.</summary>
    AdministrativeCenter,
    /// <summary>The best-connected settlement in its generated archipelago.</summary>
    Capital
}

/// <summary>
/// The three independently provisioned transport paths manufactured for each
/// administrative region: a mainline fibre corridor, a regional relay path, and
/// a deliberately expensive degradation reserve.
/// </summary>
public enum RouteKind
{
    /// <summary>High-capacity fibre-style trunk and the only route that unlocks deep research.</summary>
    FiberMainline,

    /// <summary>Mid-cost relay path between local and mainline traffic.</summary>
    RegionalRelay,

    /// <summary>Expensive high-latency fallback for saturated or failed paths.</summary>
    SatelliteReserve
}

/// <summary>
/// A single blind measure whose workflow is chosen independently of its legal
/// basis. Registry effects are simulation-only and contain no browser control.
/// </summary>
public enum RestrictionMeasure
{
    /// <summary>
    /// None is 0, so a default or uninitialized measure means no measure is chosen.
    /// </summary>
    None,

    /// <summary>Normalized DNS name portion; effective ambiguity depends on recognition.</summary>
    DnsName,

    /// <summary>URL path or query that cannot be reliably isolated by the simulated classifier alone.</summary>
    HttpUrl,

    /// <summary>TLS SNI/HTTPS-style hostname entry, commonly overlapping with DNS data.</summary>
    TlsHostname,

    /// <summary>Numeric base address and prefix; hosting overlap amplifies collateral weighting.</summary>
    IpPrefix,

    /// <summary>Search-result visibility action.</summary>
    SearchDelisting
}

/// <summary>
/// Formal stage of the simulated legal case. The regulator may advance it only
/// after the matching corporate workflow milestone is complete.
/// </summary>
public enum RegulatoryCaseStage
{
    /// <summary>
    /// Intake is 0, so a case created without a stage starts here.
    /// </summary>
    Intake,
    Clarification,
    LegalReview,
    TechnicalAnalysis,
    DecisionReady,
    Deployment,
    Verification,
    Remediation,
    Closed
}

/// <summary>
/// Department allowed to perform the next workflow action. Players who lack
/// staff or capital for a capacity must use public clarification procedures.
/// </summary>
public enum RegulatoryCapacity
{
    Legal,
    Technical,
    OperatorIntegration,
    Monitoring,
    Appeals
}

/// <summary>Simulation-only, publicly visible basis category used by the compact case model.</summary>
public enum LegalBasis
{
    /// <summary>
    /// CourtDecision is 0 and therefore the default basis. An unset field cannot be told apart from
    /// a real court decision.
    /// </summary>
    CourtDecision,
    StatutoryNotice,
    ProsecutorRequest,
    RegulatorOrder,
    EmergencyProvision,
    IncompleteReferral
}

/// <summary>
/// Severity and completion-deadline labels.
/// The numeric order is stable for simulation settings and persisted campaign data.
/// </summary>
public enum CasePriority
{
    /// <summary>
    /// Members are numbered implicitly from 0. Because the summary declares the order stable, new
    /// members belong at the end and existing ones must not be reordered.
    /// </summary>
    Routine,
    Elevated,
    Urgent,
    Critical
}

/// <summary>Verifiable detection challenge functions used by the enforcement model.</summary>
public enum PipelineIncidentType
{
    /// <summary>
    /// SignalBurst is 0 and therefore the default incident type.
    /// </summary>
    SignalBurst,
    AmbiguousBasis,
    CollateralAnomaly,
    OperatorMismatch,
    RegionalFailure
}

/// <summary>Enumerates the mutually exclusive objectives used across formal campaign missions.</summary>
public enum NetworkObjectiveKind
{
    /// <summary>
    /// UpgradeRoute is 0, so an unset objective reads as UpgradeRoute.
    /// </summary>
    UpgradeRoute,
    CloseRing,
    StableExpress,
    ExpandNetwork,
    VerifiedFlow,
    DeliverPackets,
    Bootstrap,
    SupportedNodes,
    PhysicalHop,
    BuildActiveNode,
    BuildBackupServer
}

/// <summary>Formal administrative lifecycle of an incoming simulated case.</summary>
public enum PipelineStageKind
{
    /// <summary>
    /// Intake is 0 and is the default pipeline stage.
    /// </summary>
    Intake,
    LegalReview,
    TechnicalAnalysis,
    MeasurePlanning,
    OperatorDispatch,
    Verification,
    Remediation
}

/// <summary>Every unlock represented in the research graph.</summary>
public enum ResearchTech
{
    /// <summary>
    /// ElectronicRegistry is 0, so an unset tech value reads as ElectronicRegistry.
    /// </summary>
    ElectronicRegistry,
    LegalTemplates,
    TransportClassifier,
    OperatorGateway,
    DistributedVerification,
    ClosedLoopRemediation,
    RegionalAutodeploy,
    PredictiveLoad,
    FederalOrchestrator
}
