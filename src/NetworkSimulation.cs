/*
 * Runs the network game: it keeps installed nodes and routes over the settlements of a
 * GeoDatabase, plus the clock, budget, objectives and an event log. It owns a regulatory, a
 * pipeline and a defense simulation and folds their events into that log. Advance is the per-frame
 * driver: it moves the clock, advances defense and pipeline, refreshes reputation and funding,
 * credits money, runs daily wear and automation, and autosaves. Player commands pay through Spend,
 * change nodes or routes, then call RebuildLinks and RecalculateRates, log an event, Save and
 * raise Updated. Flow, loss, utilization and loop counts are stale until RecalculateRates runs
 * after a topology change. Save and Load store everything as JSON keyed by settlement id, with a
 * backup file and migration of older versions.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;

namespace AnonymousNet;

/// <summary>
/// Holds all mutable game state. Callers read the public properties and listen to Updated; every
/// mutation goes through a method here so the derived figures stay consistent.
/// </summary>
public sealed class NetworkSimulation
{
    /// <summary>
    /// Starting cash set by StartNew. RoundMoney floors every price at 100, so this amount cannot
    /// buy anything; early money comes from the commissioning payout and the onboarding rewards.
    /// </summary>
    public const long InitialBudget = 67L;
    public const double MandateStabilityTargetHours = 0.0;
    /// <summary>
    /// Cash paid as each onboarding step completes, indexed by step. The array length is the number
    /// of steps: OnboardingComplete tests the step counter against it, and BuildOnboardingObjective
    /// shows the reward of the current step.
    /// </summary>
    private static readonly long[] OnboardingRewards = { 12000L, 20000L, 25000L, 30000L, 45000L };

    /// <summary>
    /// Raised after almost every state change, including every Advance tick, so handlers should be
    /// cheap.
    /// </summary>
    public event Action? Updated;
    /// <summary>
    /// Short pop-up messages as (title, body).
    /// </summary>
    public event Action<string, string>? NoticeRaised;
    /// <summary>
    /// One-off story lines as three strings; CheckStoryMilestone passes the speaker, the line and a
    /// caption.
    /// </summary>
    public event Action<string, string, string>? StoryDialogueRaised;
    /// <summary>
    /// Seeded once in the constructor. Drives daily node wear and the choice and outcome of
    /// TriggerEvent.
    /// </summary>
    private readonly RandomNumberGenerator _rng = new();
    private readonly JsonSerializerOptions _jsonOptions = new();
    private const string SavePath = "user://anonymous_net_v1_save.json";
    private const string BackupSavePath = "user://anonymous_net_v1_save.json.bak";
    /// <summary>
    /// Resolved paths used by Save and Load; the backup is always the save path with ".bak"
    /// appended.
    /// </summary>
    private readonly string _savePath;
    private readonly string _backupSavePath;
    /// <summary>
    /// Day for which ProcessDay last ran. Advance calls ProcessDay once whenever Day differs from
    /// it. Load and ApplyOfflineProgress set it to the current Day, so days skipped while offline
    /// get no wear or automation.
    /// </summary>
    private int _lastProcessedDay = 1;
    /// <summary>
    /// Real seconds since the last autosave, fed from the clamped frame delta, so autosave timing
    /// does not depend on game speed.
    /// </summary>
    private double _saveAccumulator;
    /// <summary>
    /// Set around StartNew and Load, where Regulation is reset or imported. OnRegulatoryEvent drops
    /// events while it is true so those calls add nothing to the log.
    /// </summary>
    private bool _suppressRegulatoryEvents;
    /// <summary>
    /// Recurring objective number. Index modulo RecurringObjectiveCount picks the kind and index
    /// divided by it gives the cycle, which scales targets. Index, baseline, target and stable
    /// hours are all saved.
    /// </summary>
    private int _objectiveIndex;
    private double _objectiveBaseline;
    private double _objectiveTarget;
    private double _objectiveStableHours;
    private double _mandateStableHours;
    /// <summary>
    /// Number of objective kinds that BeginObjective rotates through. For example, index 7 gives
    /// kind 1 (CloseRing) in cycle 1.
    /// </summary>
    private const int RecurringObjectiveCount = 6;
    /// <summary>
    /// Autosave period in real seconds, checked in Advance.
    /// </summary>
    private const double AutosaveIntervalSeconds = 30.0;
    /// <summary>
    /// Real seconds since the last state-signature check. StartNew sets it to 1.0, above both scan
    /// intervals, so the first Advance checks at once.
    /// </summary>
    private double _networkStateScanElapsed;
    /// <summary>
    /// Hash stored by the last RecalculateRates. Advance compares a fresh hash against it to catch
    /// changes made without a recalculation, such as daily wear, node upgrades or defense
    /// revisions.
    /// </summary>
    private int _networkStateSignature = int.MinValue;
    /// <summary>
    /// Bumped by every RecalculateRates and exposed as FlowRevision, so readers can tell when flow
    /// figures have been recomputed.
    /// </summary>
    private int _flowRevision;
    /// <summary>
    /// Commissioning progress 0..3. Step 3 means commissioned, which unlocks funding, the expansion
    /// frontier and speed 3.
    /// </summary>
    private int _commissioningStep;
    /// <summary>
    /// Onboarding progress 0..OnboardingRewards.Length. Step 4 or more unlocks manual route
    /// planning; the full length unlocks speed 8 and the federal objective.
    /// </summary>
    private int _onboardingStep;
    /// <summary>
    /// Simulated hours gathered toward the next automatic growth wave. It is reset or trimmed when
    /// a wave fires, the level rises or a rush is bought.
    /// </summary>
    private double _autoDeploymentElapsedHours;
    /// <summary>
    /// Next route id. Ids only grow within a session; Load restores it to one past the largest kept
    /// saved id.
    /// </summary>
    private long _nextRouteId = 1;
    /// <summary>
    /// First endpoint of a route being planned, or -1 when no planning is in progress.
    /// SelectSettlement leaves it set so the next map click picks the second endpoint.
    /// </summary>
    private int _routeAnchorIndex = -1;
    /// <summary>
    /// Independent loop count from CalculateRedundancyCount, cached by RecalculateRates.
    /// </summary>
    private int _redundancyCount;
    private bool _victoryAchieved;
    private bool _moscowStoryShown;
    /// <summary>
    /// Sorted frontier from BuildExpansionFrontier. It is reused while the node count equals
    /// _expansionFrontierNodeCount; -1 forces a rebuild, and RecalculateRates and growth waves set
    /// it.
    /// </summary>
    private List<ExpansionFrontierLink> _expansionFrontierCache = new();
    private int _expansionFrontierNodeCount = -1;

    public GeoDatabase Database { get; }
    public RegulatorySimulation Regulation { get; }
    public IncrementalSimulation Pipeline { get; }
    public DefenseSimulation Defense { get; }
    /// <summary>
    /// Installed nodes keyed by settlement index into Database.Settlements. Route endpoints are
    /// always keys here; Load and node removal keep that true.
    /// </summary>
    public Dictionary<int, InstalledNode> Nodes { get; private set; } = new();
    /// <summary>
    /// Settlement indices counted as connected. Coverage, victory and funding use it. New nodes are
    /// added to it, and after Load it is made equal to the node keys.
    /// </summary>
    public HashSet<int> ConnectedSettlements { get; private set; } = new();
    public List<NetworkRoute> Routes { get; private set; } = new();
    /// <summary>
    /// Render-ready copy of operational routes ordered by id. Both RebuildLinks and
    /// RecalculateRates rebuild it.
    /// </summary>
    public List<NetworkLink> ActiveLinks { get; private set; } = new();
    /// <summary>
    /// Log shown to the player. AddEvent keeps only the newest 40 entries.
    /// </summary>
    public List<NetworkEvent> Events { get; private set; } = new();
    public List<NetworkUpgradeState> Upgrades { get; private set; } = new();
    public int Day { get; private set; } = 1;
    /// <summary>
    /// Time of day in [0, 24). Advance carries overflow into Day.
    /// </summary>
    public float Hour { get; private set; } = 8f;
    public long Budget { get; private set; } = InitialBudget;
    public double DataUnits { get; private set; }
    public long DeliveredPackets { get; private set; }
    public long DroppedPackets { get; private set; }
    public float Reputation { get; private set; } = 52f;
    /// <summary>
    /// One of 0 (paused), 1, 3 or 8, never above MaximumSpeed.
    /// </summary>
    public int Speed { get; private set; } = 1;
    public int SelectedIndex { get; private set; } = -1;
    public long SelectedRouteId { get; private set; }
    /// <summary>
    /// Delivered flow per game hour, from RecalculateRates. It is never above DemandRate.
    /// </summary>
    public float PacketRate { get; private set; }
    public float DemandRate { get; private set; }
    /// <summary>
    /// Share of demand not delivered, 0..100. It is zero when total demand is at most 1.
    /// </summary>
    public float DropPercent { get; private set; }
    /// <summary>
    /// Percentage of Database settlements in ConnectedSettlements.
    /// </summary>
    public float Coverage { get; private set; }
    public int FlowRevision => _flowRevision;
    public float Uptime { get; private set; } = 99.2f;
    /// <summary>
    /// Fraction of a ruble carried between ticks by ApplyContinuousFunding, so small hourly incomes
    /// still add up. It stays strictly between -1 and 1.
    /// </summary>
    public double FractionalBudget { get; private set; }
    /// <summary>
    /// Funding breakdown per game hour, filled by RecalculateFunding. All of it is zero before
    /// commissioning.
    /// </summary>
    public double ServiceFundingPerHour { get; private set; }
    public double NetworkScaleFundingPerHour { get; private set; }
    public double PilotSubsidyPerHour { get; private set; }
    public double GrossFundingPerHour { get; private set; }
    public double OperatingCostPerHour { get; private set; }
    public double NetFundingPerHour => GrossFundingPerHour - OperatingCostPerHour;
    /// <summary>
    /// Funding bonus from audience: 1 + min(0.35, log10(1 + audience) / 20). An audience of 1 gives
    /// about 1.015; the 0.35 cap is reached at ten million.
    /// </summary>
    public double RatingFundingMultiplier => 1.0 + Math.Min(0.35, Math.Log10(1.0 + Math.Max(0L, BroadcastAudience)) / 20.0);
    public bool DefenseEnabled { get; set; }
    public bool AutoExpansionEnabled { get; private set; }
    /// <summary>
    /// When false, Save returns without writing. Load still reads.
    /// </summary>
    public bool PersistenceEnabled { get; set; } = true;
    public bool AutoDeploymentUnlocked => Pipeline.HasResearch(ResearchTech.RegionalAutodeploy);
    public int AutoDeploymentLevel { get; private set; }
    /// <summary>
    /// Game hours between automatic growth waves. Level 0 and unknown levels use 72, level 5 and
    /// above use 12.
    /// </summary>
    public double AutoDeploymentIntervalHours => AutoDeploymentLevel switch
    {
        1 => 72.0,
        2 => 48.0,
        3 => 32.0,
        4 => 20.0,
        >= 5 => 12.0,
        _ => 72.0
    };
    /// <summary>
    /// Hours until the next wave. While the research is missing it reports the full interval.
    /// </summary>
    public double AutoDeploymentRemainingHours => AutoDeploymentUnlocked
        ? Math.Max(0.0, AutoDeploymentIntervalHours - _autoDeploymentElapsedHours)
        : AutoDeploymentIntervalHours;
    public double AutoDeploymentProgress => AutoDeploymentUnlocked
        ? Math.Clamp(_autoDeploymentElapsedHours / AutoDeploymentIntervalHours, 0.0, 1.0)
        : 0.0;
    /// <summary>
    /// Size of the next growth wave: 6 + ceil(1.05 × nodes), clamped to 8..2000, and never more
    /// than the settlements still without a node. One node gives 8, ten nodes give 17, and 1900
    /// nodes hit the 2000 cap.
    /// </summary>
    public int NextAutoDeploymentWaveSize => Math.Min(
        Math.Max(0, Database.Count - Nodes.Count),
        Math.Clamp(6 + Mathf.CeilToInt(Nodes.Count * 1.05f), 8, 2000));
    public int RouteAnchorIndex => _routeAnchorIndex;
    public const int MaximumAutoDeploymentLevel = 5;
    public int CompletedObjectives { get; private set; }
    public long BroadcastAudience { get; private set; }
    public int CommissioningStep => _commissioningStep;
    public int OnboardingStep => _onboardingStep;
    public bool IsCommissioned => _commissioningStep >= 3;
    public bool OnboardingComplete => _onboardingStep >= OnboardingRewards.Length;
    public bool HasWon => _victoryAchieved;
    public int VictoryDay { get; private set; }
    /// <summary>
    /// Speed cap: 1 until commissioned, 3 until onboarding is complete, 8 after that.
    /// </summary>
    public int MaximumSpeed => !IsCommissioned ? 1 : !OnboardingComplete ? 3 : 8;
    public double MandateStableHours => _mandateStableHours;
    /// <summary>
    /// The pipeline's own readiness plus the network conditions in HasMandateNetworkReadiness.
    /// </summary>
    public bool CanAdvanceMandate => Pipeline.CanAdvanceMandate && HasMandateNetworkReadiness();
    /// <summary>
    /// Status line with a tick or circle for each network condition of the next mandate. The node
    /// counts match HasMandateNetworkReadiness: 3 at level 0, 8 at level 1, then 8 + 6 × level up
    /// to 80, so level 3 needs 26.
    /// </summary>
    public string NextMandateNetworkRequirement
    {
        get
        {
            int requiredNodes = Pipeline.MandateLevel == 0
                ? 3
                : Pipeline.MandateLevel == 1
                    ? 8
                    : Math.Min(80, 8 + Pipeline.MandateLevel * 6);
            float requiredLoss = Pipeline.MandateLevel == 0 ? 8f : 8f;
            // Level 0 has no uptime requirement, and the uptime part of the text is then left out.
            float requiredUptime = Pipeline.MandateLevel == 0 ? 0f : 95f;
            string nodesMark = OnlineNodeCount >= requiredNodes ? "✓" : "○";
            string lossMark = DropPercent <= requiredLoss ? "✓" : "○";
            string uptimeMark = requiredUptime <= 0f || Uptime >= requiredUptime ? "✓" : "○";
            string uptimeText = requiredUptime <= 0f
                ? string.Empty
                : $" · {uptimeMark} работоспособность {Uptime:0.0}/{requiredUptime:0}%";
            return $"{nodesMark} узлы {OnlineNodeCount}/{requiredNodes} · " +
                   $"{lossMark} потери {DropPercent:0.0}/{requiredLoss:0}%{uptimeText}";
        }
    }
    /// <summary>
    /// Lists every unmet mandate condition. The small tolerances count a value as met when it is
    /// within 0.5 verifications or 0.05 quality points of the requirement.
    /// </summary>
    public string MandateAdvanceBlockReason
    {
        get
        {
            List<string> missing = new();
            if (Pipeline.RevisionVerified + 0.5 < Pipeline.NextMandateRequirement)
                missing.Add($"проверки {FormatNumber((long)Math.Round(Pipeline.RevisionVerified))}/{FormatNumber((long)Math.Round(Pipeline.NextMandateRequirement))}");
            if (Pipeline.AverageQuality + 0.05 < Pipeline.NextMandateQuality)
                missing.Add($"качество {Pipeline.AverageQuality:0.0}/{Pipeline.NextMandateQuality:0}%");
            if (!HasMandateNetworkReadiness())
                missing.Add("состояние сети");
            return missing.Count == 0 ? "Все условия выполнены" : $"Нужно: {string.Join(" · ", missing)}";
        }
    }

    /// <summary>
    /// Steps 1 and 2 wait until the pipeline has verified 2 and 6 signals in total. Step 3 and
    /// above cannot run.
    /// </summary>
    public bool CanRunCommissioningStep => _commissioningStep switch
    {
        0 => true,
        1 => Pipeline.LifetimeVerified >= 2.0,
        2 => Pipeline.LifetimeVerified >= 6.0,
        _ => false
    };
    /// <summary>
    /// Title, description and progress text for the current commissioning step, for the
    /// commissioning button.
    /// </summary>
    public string CommissioningActionTitle => _commissioningStep switch
    {
        0 => "КАЛИБРОВАТЬ ПРИЁМНИК",
        1 => "ПРОВЕРИТЬ ТЕСТОВЫЙ МАРШРУТ",
        2 => "ПЕРЕДАТЬ РАСПИСАНИЕ АВТОМАТИКЕ",
        _ => "ПИЛОТ ВВЕДЁН В СТРОЙ"
    };
    public string CommissioningActionDescription => _commissioningStep switch
    {
        0 => "Подайте первый локальный тестовый пакет. Денег он не создаёт — только оживляет пустой конвейер.",
        1 => "Дождитесь прохождения первой выборки через семь стадий и отправьте расширенный тест.",
        2 => "После контрольной выборки включите постоянный приём. Ручная пусконаладка исчезнет навсегда.",
        _ => "Сигналы принимаются автоматически."
    };
    public string CommissioningProgressText => _commissioningStep switch
    {
        0 => "готово к первому импульсу",
        1 => $"{Math.Min(2.0, Pipeline.LifetimeVerified):0.0}/2 проверено",
        2 => $"{Math.Min(6.0, Pipeline.LifetimeVerified):0.0}/6 проверено",
        _ => "автоматический приём активен"
    };
    /// <summary>
    /// Highest utilization among operational routes, 0 when there are none.
    /// </summary>
    public float MaximumRouteUtilization => Routes
        .Where(IsRouteOperational)
        .Select(route => route.Utilization)
        .DefaultIfEmpty(0f)
        .Max();

    public int RedundancyCount => _redundancyCount;
    /// <summary>
    /// Checks only the default paths, so it ignores a save path override.
    /// </summary>
    public static bool HasSave => Godot.FileAccess.FileExists(SavePath) || Godot.FileAccess.FileExists(BackupSavePath);

    /// <summary>
    /// Returns a default settlement when nothing valid is selected.
    /// </summary>
    public GeoSettlement SelectedSettlement => SelectedIndex >= 0 && SelectedIndex < Database.Count
        ? Database.Settlements[SelectedIndex]
        : default;
    /// <summary>
    /// GetValueOrDefault with the -1 "no selection" index gives null, since no node has that key.
    /// </summary>
    public InstalledNode? SelectedNode => Nodes.GetValueOrDefault(SelectedIndex);
    /// <summary>
    /// Linear search by id; 0 means no route is selected.
    /// </summary>
    public NetworkRoute? SelectedRoute => SelectedRouteId > 0
        ? Routes.FirstOrDefault(route => route.Id == SelectedRouteId)
        : null;
    public int OnlineNodeCount => Nodes.Values.Count(node => IsNodeOperational(node.SettlementIndex));
    public int ConnectedSettlementCount => ConnectedSettlements.Count;
    /// <summary>
    /// Before onboarding ends this shows the commissioning or onboarding step; afterwards it shows
    /// the single federal goal.
    /// </summary>
    public NetworkObjectiveSnapshot CurrentObjective => OnboardingComplete
        ? BuildFederalObjective()
        : BuildObjectiveSnapshot();

    /// <summary>
    /// A blank override falls back to the default path. Handlers are attached before StartNew so
    /// the child resets it triggers already reach the log.
    /// </summary>
    public NetworkSimulation(GeoDatabase database, string? savePathOverride = null)
    {
        _savePath = string.IsNullOrWhiteSpace(savePathOverride) ? SavePath : savePathOverride;
        _backupSavePath = _savePath + ".bak";
        Database = database;
        Regulation = new RegulatorySimulation();
        Pipeline = new IncrementalSimulation();
        Defense = new DefenseSimulation();
        Regulation.EventRaised += OnRegulatoryEvent;
        Pipeline.EventRaised += OnPipelineEvent;
        Defense.EventRaised += OnDefenseEvent;
        Defense.RewardGranted += OnDefenseReward;
        // Seeds the generator unpredictably, so daily wear and events differ between runs.
        _rng.Randomize();
        // Leaves the instance in a fresh playable state. Calling Load afterwards replaces it with
        // saved progress.
        StartNew();
    }

    /// <summary>
    /// Resets every piece of game state to a new game with a single pilot node. Objective fields
    /// are reset through BeginObjective(0) at the end, not assigned here.
    /// </summary>
    public void StartNew()
    {
        // Drops custom settlement names from an earlier game.
        Database.ResetCustomNames();
        Day = 1;
        Hour = 8f;
        _lastProcessedDay = 1;
        _saveAccumulator = 0.0;
        _networkStateScanElapsed = 1.0;
        Budget = InitialBudget;
        FractionalBudget = 0.0;
        DataUnits = 0.0;
        DeliveredPackets = 0L;
        DroppedPackets = 0L;
        Reputation = 52f;
        Speed = 1;
        AutoExpansionEnabled = false;
        AutoDeploymentLevel = 0;
        _autoDeploymentElapsedHours = 0.0;
        // May be empty if the database is empty; SelectedIndex then falls back to -1.
        Nodes = CreatePilotNode();
        ConnectedSettlements = Nodes.Keys.ToHashSet();
        Routes = new List<NetworkRoute>();
        _nextRouteId = 1;
        SelectedRouteId = 0;
        _routeAnchorIndex = -1;
        ActiveLinks = new List<NetworkLink>();
        Events = new List<NetworkEvent>();
        CompletedObjectives = 0;
        // Starts at 1; Load raises older saves to at least 24.
        BroadcastAudience = 1L;
        _commissioningStep = 0;
        _onboardingStep = 0;
        _mandateStableHours = 0.0;
        _victoryAchieved = false;
        _moscowStoryShown = false;
        VictoryDay = 0;
        // One upgrade state per NetworkUpgrade value, all at level 0.
        Upgrades = Enum.GetValues<NetworkUpgrade>()
            .Select(kind => new NetworkUpgradeState { Kind = kind })
            .ToList();
        SelectedIndex = Nodes.Keys.FirstOrDefault(-1);
        // Regulatory reset events are kept out of the log. The finally block clears the flag even
        // if a reset throws.
        _suppressRegulatoryEvents = true;
        try
        {
            Regulation.StartNew(Day, Hour);
            Pipeline.StartNew();
            Defense.StartNew();
            // Defense must know the node set after its own reset, or it would not track the pilot
            // node.
            Defense.SynchronizeNodes(Nodes.Keys);
        }
        finally
        {
            _suppressRegulatoryEvents = false;
        }
        AddEvent(
            "Нулевой тред",
            "Анон получил один маломощный приёмник в Мухосранске — 2 222 жителя, одна точка и ни одного готового маршрута.",
            "neutral");
        AddEvent(
            $"{FormatNumber(Database.Count)} пунктов от 1 000 жителей",
            "Карта уже открыта. Задача смены — вырастить из одной точки живой федеральный контур. Стройте цепочку через ближайшие янтарные точки; через страну перепрыгнуть нельзя.",
            "neutral");
        // Capacities first, then flow, which also recomputes funding, then the first objective.
        RebuildLinks();
        RecalculateRates();
        BeginObjective(0);
        Updated?.Invoke();
    }

    /// <summary>
    /// Any value other than 0, 1, 3 or 8 becomes 1. Non-zero values are capped by MaximumSpeed, so
    /// asking for 8 before commissioning gives 1.
    /// </summary>
    public void SetSpeed(int speed)
    {
        int requested = speed is 0 or 1 or 3 or 8 ? speed : 1;
        Speed = requested == 0 ? 0 : Math.Min(requested, MaximumSpeed);
        Updated?.Invoke();
    }

    /// <summary>
    /// Moves commissioning one step: it feeds 3, 6 or 12 synthetic signals into the pipeline for
    /// steps 0, 1 and 2. Finishing step 2 pays 10,000 and unlocks funding.
    /// </summary>
    public bool RunCommissioningStep()
    {
        if (IsCommissioned) return false;
        if (!CanRunCommissioningStep)
        {
            NoticeRaised?.Invoke("Тест ещё в пути", "Дайте контрольной выборке пройти все семь стадий. Конвейер движется автоматически.");
            return false;
        }
        int step = _commissioningStep;
        double syntheticSignals = step switch { 0 => 3.0, 1 => 6.0, _ => 12.0 };
        // The synthetic signals only start the pipeline; the code credits no money for them.
        Pipeline.InjectSyntheticSignals(syntheticSignals);
        _commissioningStep++;
        if (IsCommissioned)
        {
            Budget = SaturatingAdd(Budget, 10000);
            AddEvent("Пилотный участок введён в строй", "Постоянный приём включён; выделено 10 000 ₽ на устранение первого узкого места. Скорость ×3 открыта.", "good");
            NoticeRaised?.Invoke("Пуск завершён", "+10 000 ₽ · автоматический поток · скорость ×3");
        }
        else
        {
            AddEvent(step == 0 ? "Приёмник откалиброван" : "Тестовый маршрут запущен", $"В локальный контур передано {syntheticSignals:0} синтетических сигналов. Следующий шаг откроется после независимой проверки.", "neutral");
        }
        // Funding is zero until commissioned, so it must be recomputed once the step count reaches
        // 3.
        RecalculateRates();
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Per-frame driver; delta is real seconds. Game time is min(delta × Speed, 1.5) hours scaled
    /// by 0.25. One real second at speed 1 is 0.25 game hours, and a single call never advances
    /// more than 0.375 hours.
    /// </summary>
    public void Advance(double delta)
    {
        if (Speed == 0) return;
        double simulatedHours = Math.Min(delta * Speed, 1.5);
        double stepHours = simulatedHours * 0.25;
        Hour += (float)stepHours;
        // At most 0.375 hours are added, so this usually runs once; the loop still keeps Hour in
        // [0, 24).
        while (Hour >= 24f)
        {
            Hour -= 24f;
            Day++;
        }
        // The check interval counts real time: every 0.12 s, or every 0.75 s from 512 nodes, the
        // state hash is compared and flow recalculated only if it changed. Node upgrades and daily
        // wear that skip RecalculateRates are caught here.
        _networkStateScanElapsed += Math.Clamp(delta, 0.0, 1.0);
        double stateScanInterval = Nodes.Count >= 512 ? 0.75 : 0.12;
        if (_networkStateScanElapsed >= stateScanInterval)
        {
            _networkStateScanElapsed = 0.0;
            if (_networkStateSignature != GetNetworkStateSignature()) RecalculateRates();
        }
        // Defense runs only when enabled; a true result means the network changed, so flow is
        // recomputed.
        if (DefenseEnabled && Defense.Advance(
            stepHours,
            OnboardingComplete,
            Nodes,
            Routes,
            Database,
            GetUpgradeLevel(NetworkUpgrade.Monitoring),
            PacketRate))
        {
            RecalculateRates();
        }
        // The pipeline reads the current network figures first; reputation and funding then react,
        // and money is credited last using the updated net rate.
        Pipeline.Advance(stepHours, GetPipelineContext());
        UpdateQualityAndFunding(stepHours);
        UpdateMandateReadiness(stepHours);
        UpdateObjective(stepHours);
        ApplyContinuousFunding(stepHours);

        // Packet counters grow by whole packets per tick, so a fraction below one is lost each
        // tick. For example, 3 packets/h over 0.004 h adds 0. DataUnits keeps the fraction, in
        // millions of packets.
        double incomingPackets = PacketRate * stepHours;
        double lostPackets = Math.Max(0.0, DemandRate - PacketRate) * stepHours;
        DeliveredPackets += (long)incomingPackets;
        DroppedPackets += (long)lostPackets;
        DataUnits += incomingPackets / 1000000.0;

        // Grows the network on its own timer; it does nothing unless auto expansion and the
        // research are both on.
        AdvanceAutomaticDeployment(stepHours);

        // At most one ProcessDay per call, which is enough because one call never spans a whole
        // day.
        if (Day != _lastProcessedDay)
        {
            ProcessDay();
            _lastProcessedDay = Day;
        }

        // Paused games return at the top, so autosave never fires while paused.
        _saveAccumulator += Math.Clamp(delta, 0.0, 1.0);
        if (_saveAccumulator >= AutosaveIntervalSeconds)
        {
            _saveAccumulator = 0.0;
            Save();
        }
        Updated?.Invoke();
    }

    /// <summary>
    /// Clears any route selection but keeps a planning anchor, so during route planning this call
    /// chooses the second endpoint.
    /// </summary>
    public void SelectSettlement(int index)
    {
        if (index < 0 || index >= Database.Count) return;
        SelectedIndex = index;
        SelectedRouteId = 0;
        Updated?.Invoke();
    }

    /// <summary>
    /// Collapses runs of whitespace into single spaces, then enforces 40 characters and rejects
    /// control characters. The notice title compares the stored name with the original to tell a
    /// rename from a revert to the original name.
    /// </summary>
    public bool RenameSettlement(int settlementIndex, string requestedName)
    {
        if (settlementIndex < 0 || settlementIndex >= Database.Count) return false;
        string normalized = string.Join(' ', (requestedName ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length > 40)
        {
            NoticeRaised?.Invoke("Название слишком длинное", "Используйте не больше 40 символов.");
            return false;
        }
        if (normalized.Any(char.IsControl)) return false;
        string original = Database.GetOriginalName(settlementIndex);
        Database.SetCustomName(settlementIndex, normalized);
        string current = Database.Settlements[settlementIndex].Name;
        NoticeRaised?.Invoke(
            current.Equals(original, StringComparison.Ordinal) ? "Возвращено исходное название" : "Город переименован",
            current);
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Selecting a route also selects its ToIndex settlement and cancels any route planning.
    /// </summary>
    public void SelectRoute(long routeId)
    {
        var route = Routes.FirstOrDefault(value => value.Id == routeId);
        if (route == null) return;
        SelectedRouteId = route.Id;
        SelectedIndex = route.ToIndex;
        _routeAnchorIndex = -1;
        Updated?.Invoke();
    }

    public InstalledNode? GetNode(int settlementIndex) => Nodes.GetValueOrDefault(settlementIndex);
    /// <summary>
    /// True when a node is installed there; coverage without a node is checked by
    /// IsSettlementCovered.
    /// </summary>
    public bool IsConnected(int settlementIndex) => Nodes.ContainsKey(settlementIndex);
    public bool IsSettlementCovered(int settlementIndex) => ConnectedSettlements.Contains(settlementIndex);
    /// <summary>
    /// A node carries traffic only if it exists, is online and is not isolated by the defense
    /// simulation.
    /// </summary>
    public bool IsNodeOperational(int settlementIndex) => Nodes.TryGetValue(settlementIndex, out var node) &&
                                                         node.Online && !Defense.IsIsolated(settlementIndex);
    /// <summary>
    /// A route works only when it is online, has condition above zero and both ends are operational
    /// nodes.
    /// </summary>
    public bool IsRouteOperational(NetworkRoute route) => route.Online &&
                                                          route.Condition > 0f &&
                                                          IsNodeOperational(route.FromIndex) &&
                                                          IsNodeOperational(route.ToIndex);

    /// <summary>
    /// Nearest unconnected settlements the network can grow into, in frontier order. Empty before
    /// commissioning or for a non-positive count.
    /// </summary>
    public IReadOnlyList<int> GetSuggestedExpansionIndices(int count = int.MaxValue)
    {
        if (!IsCommissioned || count <= 0) return Array.Empty<int>();
        return BuildExpansionFrontier()
            .Take(Math.Clamp(count, 1, Math.Max(1, Database.Count)))
            .Select(link => link.SettlementIndex)
            .ToArray();
    }

    public bool IsOnExpansionFrontier(int settlementIndex) => GetExpansionParentIndex(settlementIndex) >= 0;

    /// <summary>
    /// Returns the node a settlement would connect through, or -1 when it already has a node, is
    /// out of range, is off the frontier or the network is not commissioned. This is a linear scan
    /// of the cached frontier.
    /// </summary>
    public int GetExpansionParentIndex(int settlementIndex)
    {
        if (!IsCommissioned ||
            settlementIndex < 0 ||
            settlementIndex >= Database.Count ||
            Nodes.ContainsKey(settlementIndex)) return -1;
        foreach (var link in BuildExpansionFrontier())
            if (link.SettlementIndex == settlementIndex) return link.ParentIndex;
        return -1;
    }

    /// <summary>
    /// Starts two-click route planning from the selected node. It needs onboarding step 4 or more
    /// and an installed node at the selection.
    /// </summary>
    public void BeginRoutePlanning()
    {
        if (_onboardingStep < 4)
        {
            NoticeRaised?.Invoke("Проектирование ещё закрыто", "Сначала создайте три узла и расширьте первую сетевую линию. Затем карта откроет ручное замыкание петель.");
            return;
        }
        if (SelectedNode == null)
        {
            NoticeRaised?.Invoke("Нужен узел", "Сначала подключите выбранный населённый пункт к сети.");
            return;
        }
        _routeAnchorIndex = SelectedIndex;
        SelectedRouteId = 0;
        NoticeRaised?.Invoke("Проектирование линии", $"Отправление: {SelectedSettlement.Name}. Выберите второй узел на карте.");
        Updated?.Invoke();
    }

    public void CancelRoutePlanning()
    {
        _routeAnchorIndex = -1;
        Updated?.Invoke();
    }

    /// <summary>
    /// Both ends must be distinct installed nodes. Whether they are operational is not checked
    /// here.
    /// </summary>
    public bool CanBuildPlannedRoute =>
        _routeAnchorIndex >= 0 &&
        SelectedIndex >= 0 &&
        _routeAnchorIndex != SelectedIndex &&
        Nodes.ContainsKey(_routeAnchorIndex) &&
        Nodes.ContainsKey(SelectedIndex);

    /// <summary>
    /// Endpoint order does not matter in either check.
    /// </summary>
    public bool HasRouteKind(int fromIndex, int toIndex, RouteKind kind) =>
        Routes.Any(route => SameEndpoints(route, fromIndex, toIndex) && route.Kind == kind);

    public bool HasRouteBetween(int fromIndex, int toIndex) =>
        Routes.Any(route => SameEndpoints(route, fromIndex, toIndex));

    /// <summary>
    /// Builds a route between the planning anchor and the selection. At most one route is allowed
    /// per unordered pair, and every route is built as a FiberMainline. Flow, loss, peak and loop
    /// figures are captured before the change so the event can report before→after values.
    /// </summary>
    public bool BuildPlannedRoute(RouteKind kind)
    {
        kind = RouteKind.FiberMainline;
        if (_onboardingStep < 4)
        {
            NoticeRaised?.Invoke("Проектирование ещё закрыто", "Инструмент откроется на этапе первого резервного контура.");
            return false;
        }
        if (!CanBuildPlannedRoute)
        {
            NoticeRaised?.Invoke("Маршрут не готов", "Выберите два разных подключённых узла.");
            return false;
        }
        if (HasRouteBetween(_routeAnchorIndex, SelectedIndex))
        {
            NoticeRaised?.Invoke("Ветка уже существует", "Между этими узлами уже растёт линия. Улучшите её или выберите другую пару.");
            return false;
        }
        long cost = GetRouteBuildCost(_routeAnchorIndex, SelectedIndex, kind);
        float beforeFlow = PacketRate;
        float beforeDrop = DropPercent;
        float beforePeak = MaximumRouteUtilization;
        int beforeRedundancy = RedundancyCount;
        int beforeOnboarding = _onboardingStep;
        int beforeObjectives = CompletedObjectives;
        // Spend raises its own shortage notice when it fails.
        if (!Spend(cost)) return false;
        var route = CreateRoute(_routeAnchorIndex, SelectedIndex, kind);
        Routes.Add(route);
        SelectedRouteId = route.Id;
        _routeAnchorIndex = -1;
        RebuildLinks();
        // The route's flow and the loop count are valid only after this recalculation.
        RecalculateRates();
        // Redundant means other routes already joined the two ends, so the new line closed a loop.
        string redundancyText = IsRouteRedundant(route)
            ? "Новая ветвь замкнула петлю и автоматически стала обходным путём."
            : $"Линия приняла {FormatFlow(route.FlowRate, "/ч")}.";
        string measurement = $"Поток {FormatFlow(beforeFlow, "")}→{FormatFlow(PacketRate, "")}/ч · " +
                             $"потери {beforeDrop:0.0}→{DropPercent:0.0}% · " +
                             $"пик {beforePeak * 100f:0}→{MaximumRouteUtilization * 100f:0}% · " +
                             $"кольца {beforeRedundancy}→{RedundancyCount}.";
        AddEvent($"Выросла новая ветвь: {GetRouteName(route)}", $"{GetRouteName(route)} · {FormatNumber(cost)} ₽. {redundancyText} {measurement}", "good");
        // With a zero time step this can only complete onboarding steps or victory; finishedGoal
        // detects a completed step by comparing the counters captured above.
        UpdateObjective(0.0);
        bool finishedGoal = beforeOnboarding < _onboardingStep || beforeObjectives < CompletedObjectives;
        NoticeRaised?.Invoke(
            finishedGoal ? "Маршрут готов · цель выполнена" :
            RedundancyCount > beforeRedundancy ? "Кольцо замкнуто" : "Новый маршрут",
            $"{redundancyText} Потери {beforeDrop:0.0}→{DropPercent:0.0}%");
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Upgrade price is 0.55 × build cost × 1.66^(level − 1). A route costing 50,000 to build pays
    /// 27,500 at level 1 and 45,700 at level 2. Each upgrade also restores 12 condition, capped at
    /// 100.
    /// </summary>
    public bool UpgradeSelectedRoute()
    {
        var route = SelectedRoute;
        if (route == null) return false;
        long cost = GetRouteUpgradeCost(route);
        if (!Spend(cost)) return false;
        route.Level++;
        route.Condition = Math.Min(100f, route.Condition + 12f);
        RebuildLinks();
        RecalculateRates();
        AddEvent($"Расширен ход: {GetRouteName(route)}", $"{RouteKindName(route.Kind)} достигла уровня {route.Level}; пропускная способность выросла.", "good");
        NoticeRaised?.Invoke("Ход расширен", $"{GetRouteName(route)} · уровень {route.Level}");
        UpdateObjective(0.0);
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// A full repair sets condition to 100. If the budget falls short, a free emergency reopen at
    /// 25% is allowed for a route whose loss leaves its ends with no other working path. Routes
    /// already online at 99% or more are left alone.
    /// </summary>
    public bool RepairSelectedRoute()
    {
        var route = SelectedRoute;
        if (route == null || (route.Online && route.Condition >= 99f)) return false;
        long cost = GetRouteRepairCost(route);
        bool emergencyRestore = false;
        if (!Spend(cost))
        {
            if (!CanEmergencyRestoreSelectedRoute) return false;
            emergencyRestore = true;
        }
        route.Online = true;
        // An emergency reopen leaves the route at 25% and still in need of a proper repair.
        route.Condition = emergencyRestore ? 25f : 100f;
        RebuildLinks();
        RecalculateRates();
        AddEvent(
            emergencyRestore ? $"Аварийно открыт ход: {GetRouteName(route)}" : $"Линия восстановлена: {GetRouteName(route)}",
            emergencyRestore
                ? "Изолированный участок снова связан с сетью. Временный запуск бесплатен, но состояние линии только 25% — нужен полноценный ремонт."
                : RedundancyCount > 0
                    ? "Основной ход вернулся в расписание; резервный обход остаётся доступен."
                    : "Пакеты снова идут по единственному доступному маршруту.",
            emergencyRestore ? "warning" : "good");
        NoticeRaised?.Invoke(
            emergencyRestore ? "Временный ход открыт" : "Маршрут восстановлен",
            emergencyRestore ? "25% состояния · накопите бюджет на ремонт" : GetRouteName(route));
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// True only for a selected offline route the budget cannot pay to repair, whose two end nodes
    /// exist and are online, and whose ends have no other operational path. In other words, the
    /// route is a bridge whose loss split the network.
    /// </summary>
    public bool CanEmergencyRestoreSelectedRoute
    {
        get
        {
            var route = SelectedRoute;
            if (route is not { Online: false } ||
                Budget >= GetRouteRepairCost(route) ||
                Nodes.GetValueOrDefault(route.FromIndex)?.Online != true ||
                Nodes.GetValueOrDefault(route.ToIndex)?.Online != true)
            {
                return false;
            }
            return !AreConnectedByOperationalRoutes(route.FromIndex, route.ToIndex, route.Id);
        }
    }

    /// <summary>
    /// Connects the selected settlement only if it is on the expansion frontier; otherwise it shows
    /// up to three settlements that are.
    /// </summary>
    public bool ConnectSelected()
    {
        if (SelectedIndex < 0) return false;
        if (Nodes.ContainsKey(SelectedIndex))
        {
            NoticeRaised?.Invoke("Узел уже подключён", "Можно увеличить его ёмкость или установить дополнительное оборудование.");
            return false;
        }
        int parentIndex = GetExpansionParentIndex(SelectedIndex);
        if (parentIndex < 0)
        {
            var suggestions = GetSuggestedExpansionIndices(3);
            string hint = suggestions.Count == 0
                ? "Сначала завершите пусконаладку."
                : $"Сейчас доступны: {string.Join(", ", suggestions.Select(index => Database.Settlements[index].Name))}.";
            NoticeRaised?.Invoke("Слишком далеко от фронта", $"До {SelectedSettlement.Name} ещё нет соседней связи. Прорастите цепочку ближайших узлов. {hint}");
            return false;
        }
        return ConnectSettlement(SelectedIndex, false, parentIndex);
    }

    /// <summary>
    /// Price is 10,000 × 1.72^(level − 1) × (1 + 0.08 × tier); a tier 2 node at level 1 pays
    /// 11,600. Flow is not recalculated here; Advance's state-hash scan picks up the new level.
    /// </summary>
    public bool UpgradeSelectedNode()
    {
        var node = SelectedNode;
        if (node == null) return false;
        long cost = GetNodeUpgradeCost(node);
        if (!Spend(cost)) return false;
        node.Level++;
        node.Condition = Math.Min(100f, node.Condition + 8f);
        AddEvent($"Ёмкость увеличена: {SelectedSettlement.Name}", $"Узел достиг уровня {node.Level}; очереди пакетов разгружаются.", "good");
        Save();
        NoticeRaised?.Invoke("Канал расширен", $"{SelectedSettlement.Name} · уровень {node.Level}");
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Relay raises the node's demand by 52%. As with other node purchases, flow updates at the
    /// next state scan.
    /// </summary>
    public bool InstallRelay()
    {
        var node = SelectedNode;
        if (node == null || node.Relay) return false;
        long cost = GetRelayCost(SelectedIndex);
        if (!Spend(cost)) return false;
        node.Relay = true;
        AddEvent($"Региональный коллектор: {SelectedSettlement.Name}", "Узел агрегирует больше измерений из малых населённых пунктов вокруг.", "good");
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Edge cache adds 24% capacity and cuts demand to 82%.
    /// </summary>
    public bool InstallEdgeCache()
    {
        var node = SelectedNode;
        if (node == null || node.EdgeCache) return false;
        long cost = GetCacheCost(SelectedIndex);
        if (!Spend(cost)) return false;
        node.EdgeCache = true;
        AddEvent($"Кэш измерений: {SelectedSettlement.Name}", "Часть телеметрии обрабатывается локально; нагрузка на магистральную сеть снизилась.", "good");
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Restores a node fully at a price of 8,000 + 320 per missing condition point + 2,000 per
    /// level.
    /// </summary>
    public bool RepairSelected()
    {
        var node = SelectedNode;
        if (node == null || (node.Online && node.Condition >= 99f)) return false;
        long cost = GetRepairCost(node);
        if (!Spend(cost)) return false;
        node.Online = true;
        node.Condition = 100f;
        AddEvent($"Узел восстановлен: {SelectedSettlement.Name}", "Пакеты снова проходят по маршруту, аварийный обход снят.", "good");
        RebuildLinks();
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Sums node and route repair costs in double and caps the total at a quarter of long.MaxValue
    /// before rounding. With nothing to repair the sum is 0, which RoundMoney lifts to 100;
    /// RepairAllInfrastructure checks the count first.
    /// </summary>
    public long GetRepairAllCost() =>
        RoundMoney(Math.Min(Nodes.Values.Where(node => !node.Online || node.Condition < 99f).Sum(node => (double)GetRepairCost(node)) +
                            Routes.Where(route => !route.Online || route.Condition < 99f).Sum(route => (double)GetRouteRepairCost(route)),
                            long.MaxValue / 4));

    public int RepairableInfrastructureCount =>
        Nodes.Values.Count(node => !node.Online || node.Condition < 99f) +
        Routes.Count(route => !route.Online || route.Condition < 99f);

    /// <summary>
    /// Repairs every damaged node and route at once for the combined price. Nothing is restored
    /// unless the whole sum can be paid.
    /// </summary>
    public bool RepairAllInfrastructure()
    {
        if (RepairableInfrastructureCount == 0)
        {
            NoticeRaised?.Invoke("Ремонт не требуется", "Все узлы и линии исправны.");
            return false;
        }
        long cost = GetRepairAllCost();
        if (!Spend(cost)) return false;
        int restoredNodes = 0;
        int restoredRoutes = 0;
        foreach (var node in Nodes.Values)
            if (!node.Online || node.Condition < 99f)
            {
                node.Online = true;
                node.Condition = 100f;
                restoredNodes++;
            }
        foreach (var route in Routes)
            if (!route.Online || route.Condition < 99f)
            {
                route.Online = true;
                route.Condition = 100f;
                restoredRoutes++;
            }
        RebuildLinks();
        RecalculateRates();
        AddEvent("Пакетный ремонт завершён", $"Восстановлено узлов: {restoredNodes}; линий: {restoredRoutes}. Списано {FormatNumber(cost)} ₽.", "good");
        NoticeRaised?.Invoke("Вся инфраструктура исправна", $"{restoredNodes} узл. · {restoredRoutes} лин. · {FormatNumber(cost)} ₽");
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Uses the 82% threshold shared with the automatic upgrades.
    /// </summary>
    public bool HasNetworkOverload =>
        Nodes.Values.Any(node => IsNodeOperational(node.SettlementIndex) && node.Load >= 0.82f) ||
        Routes.Any(route => IsRouteOperational(route) && route.Utilization >= 0.82f);

    /// <summary>
    /// Greedily upgrades overloaded nodes and routes, up to 64 upgrades, while keeping a cash
    /// floor. Each pass picks the busiest affordable route and the busiest affordable node and
    /// upgrades whichever is more loaded, with routes winning ties. Flow is recomputed after each
    /// upgrade so the next pass sees the lower load.
    /// </summary>
    public bool OptimizeNetworkOverloads()
    {
        if (!HasNetworkOverload)
        {
            NoticeRaised?.Invoke(
                "Запас мощности достаточен",
                "Ни один рабочий узел или маршрут не загружен выше 82%.");
            return false;
        }

        long spent = 0;
        int upgradedNodes = 0;
        int upgradedRoutes = 0;
        // The floor is the larger of 10,000 and twelve hours of operating cost. RecalculateFunding
        // sets that cost to zero, so the floor is 10,000.
        long reserveFloor = Math.Max(
            10000L,
            RoundMoney(Math.Max(0.0, OperatingCostPerHour) * 12.0));

        for (int step = 0; step < 64; step++)
        {
            long available = Math.Max(0L, Budget - reserveFloor);
            NetworkRoute? route = Routes
                .Where(value => IsRouteOperational(value) &&
                                value.Utilization >= 0.82f &&
                                GetRouteUpgradeCost(value) <= available)
                .OrderByDescending(value => value.Utilization)
                .ThenBy(GetRouteUpgradeCost)
                .FirstOrDefault();
            InstalledNode? node = Nodes.Values
                .Where(value => IsNodeOperational(value.SettlementIndex) &&
                                value.Load >= 0.82f &&
                                GetNodeUpgradeCost(value) <= available)
                .OrderByDescending(value => value.Load)
                .ThenBy(GetNodeUpgradeCost)
                .FirstOrDefault();
            if (route == null && node == null) break;

            if (route != null &&
                (node == null || route.Utilization >= node.Load))
            {
                long cost = GetRouteUpgradeCost(route);
                // The cost already fits within the available amount, so Budget is reduced directly
                // without Spend's notice.
                Budget -= cost;
                spent = SaturatingAdd(spent, cost);
                route.Level++;
                route.Condition = Math.Min(100f, route.Condition + 10f);
                upgradedRoutes++;
            }
            else
            {
                long cost = GetNodeUpgradeCost(node!);
                Budget -= cost;
                spent = SaturatingAdd(spent, cost);
                node!.Level++;
                node.Condition = Math.Min(100f, node.Condition + 8f);
                upgradedNodes++;
            }

            RebuildLinks();
            RecalculateRates();
        }

        if (upgradedNodes + upgradedRoutes == 0)
        {
            NoticeRaised?.Invoke(
                "Резерв защищён",
                $"Для следующего расширения недостаточно свободных средств сверх резерва {FormatNumber(reserveFloor)} ₽.");
            return false;
        }

        AddEvent(
            "Авторасширение перегрузок",
            $"Улучшено узлов: {upgradedNodes}; линий: {upgradedRoutes}. " +
            $"Вложено {FormatNumber(spent)} ₽, пик нагрузки теперь {MaximumRouteUtilization * 100f:0}%.",
            MaximumRouteUtilization >= 1f ? "neutral" : "good");
        NoticeRaised?.Invoke(
            "Перегрузки обработаны",
            $"{upgradedNodes} узл. · {upgradedRoutes} лин. · {FormatNumber(spent)} ₽");
        UpdateObjective(0.0);
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Refund for dismantling a node. It is 30% of the node's estimated investment: base connection
    /// value without distance, past level upgrades, relay and cache. Added to that is 12% of the
    /// build cost of each attached route. A tier 0 node with 10,000 residents, level 1 and nothing
    /// else gives 5,400 × 0.3 = 1,620, rounded to 1,600. The last node refunds 0.
    /// </summary>
    public long GetNodeRemovalRefund(int settlementIndex)
    {
        if (!Nodes.TryGetValue(settlementIndex, out var node) || Nodes.Count <= 1) return 0L;
        GeoSettlement settlement = Database.Settlements[settlementIndex];
        double infrastructure = 5000 +
                                Math.Sqrt(Math.Max(100, settlement.Population)) * 4.0 +
                                settlement.Tier * 2000.0;
        for (int level = 1; level < node.Level; level++)
        {
            infrastructure += 10000.0 * Math.Pow(1.72, level - 1) *
                              (1.0 + settlement.Tier * 0.08);
        }
        if (node.Relay) infrastructure += GetRelayCost(settlementIndex);
        if (node.EdgeCache) infrastructure += GetCacheCost(settlementIndex);
        double routeConstruction = Routes
            .Where(route => route.FromIndex == settlementIndex || route.ToIndex == settlementIndex)
            .Sum(route => GetRouteBuildCost(route.FromIndex, route.ToIndex, route.Kind) * 0.12);
        return RoundMoney(infrastructure * 0.30 + routeConstruction);
    }

    /// <summary>
    /// Removes the selected node and every route touching it, refunds it, and moves the selection
    /// to the nearest remaining node. The last node cannot be removed.
    /// </summary>
    public bool RemoveSelectedNode()
    {
        var node = SelectedNode;
        if (node == null) return false;
        if (Nodes.Count <= 1)
        {
            NoticeRaised?.Invoke("Последний узел нельзя снять", "Контур должен сохранить хотя бы одну опорную точку.");
            return false;
        }
        int removedIndex = node.SettlementIndex;
        var settlement = Database.Settlements[removedIndex];
        long refund = GetNodeRemovalRefund(removedIndex);
        int removedRoutes = Routes.RemoveAll(route => route.FromIndex == removedIndex ||
                                                      route.ToIndex == removedIndex);
        Nodes.Remove(removedIndex);
        ConnectedSettlements.Remove(removedIndex);
        Budget = SaturatingAdd(Budget, refund);
        SelectedRouteId = 0;
        _routeAnchorIndex = -1;
        // At least one node remains, so First cannot fail.
        SelectedIndex = Nodes.Keys
            .OrderBy(index => Database.Settlements[index].Position
                .DistanceSquaredTo(settlement.Position))
            .First();
        // With defense off, its state is rebuilt from scratch for the reduced node set.
        if (!DefenseEnabled)
        {
            Defense.StartNew();
            Defense.SynchronizeNodes(Nodes.Keys);
        }
        RebuildLinks();
        RecalculateRates();
        UpdateObjective(0.0);
        AddEvent(
            $"Узел снят: {settlement.Name}",
            $"Демонтировано {removedRoutes} лин.; возвращено {FormatNumber(refund)} ₽ ликвидационной стоимости. " +
            $"Покрытие теперь {Coverage:0.0}%, поток {FormatFlow(PacketRate, "/ч")}.",
            Coverage < 70f ? "bad" : "neutral");
        NoticeRaised?.Invoke(
            "Узел демонтирован",
            $"{settlement.Name} · +{FormatNumber(refund)} ₽ · снято линий: {removedRoutes}");
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Price is 7,500 + 16 × √population + 2,200 × level. Settlements without a node get
    /// long.MaxValue, so Spend always refuses.
    /// </summary>
    public long GetDefenseProtectionCost(int settlementIndex)
    {
        if (!Nodes.TryGetValue(settlementIndex, out var node)) return long.MaxValue;
        var settlement = Database.Settlements[settlementIndex];
        return RoundMoney(7500.0 +
                          Math.Sqrt(Math.Max(1, settlement.Population)) * 16.0 +
                          node.Level * 2200.0);
    }

    /// <summary>
    /// Price is 2,500 + 95 per compromise point + 4 × √population. A deployed signature halves it.
    /// It is long.MaxValue without a node or defense state.
    /// </summary>
    public long GetDefenseRecoveryCost(int settlementIndex)
    {
        if (!Nodes.TryGetValue(settlementIndex, out _) ||
            Defense.GetNodeState(settlementIndex) is not { } state) return long.MaxValue;
        var settlement = Database.Settlements[settlementIndex];
        long cost = RoundMoney(2500.0 + state.Compromise * 95.0 +
                               Math.Sqrt(Math.Max(1, settlement.Population)) * 4.0);
        if (Defense.Incident?.SignatureDeployed == true) cost = RoundMoney(cost * 0.5);
        return cost;
    }

    /// <summary>
    /// Exercises are possible only after onboarding, when at least one loop exists for traffic to
    /// reroute through.
    /// </summary>
    public bool StartDefenseExercise()
    {
        if (!OnboardingComplete)
        {
            NoticeRaised?.Invoke("Оборонный контур ещё не готов", "Сначала замкните первое резервное кольцо. Учения должны проверять настоящий обходной маршрут.");
            return false;
        }
        if (!Defense.StartExercise(Nodes, Database, PacketRate))
        {
            NoticeRaised?.Invoke("Учения недоступны", Defense.HasActiveIncident
                ? "В контуре уже идёт активный инцидент."
                : "Сначала верните чистые узлы и завершите текущую локализацию.");
            return false;
        }
        RecalculateRates();
        Save();
        Updated?.Invoke();
        return true;
    }

    public bool ProtectSelectedNode()
    {
        if (SelectedNode == null || Defense.GetNodeState(SelectedIndex)?.Protected == true) return false;
        long cost = GetDefenseProtectionCost(SelectedIndex);
        if (!Spend(cost) || !Defense.ProtectNode(SelectedIndex)) return false;
        AddEvent($"Защитный контур: {SelectedSettlement.Name}", $"Установлены фильтр сегмента и доверенная загрузка за {FormatNumber(cost)} ₽. Входящее заражение снижено примерно на 75%.", "good");
        Save();
        NoticeRaised?.Invoke("Узел защищён", $"{SelectedSettlement.Name} · входящее заражение ×0,25");
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Retained flow is reported as a percentage of the flow before isolation. When the previous
    /// flow was at most 1 it shows 100 to avoid dividing by almost nothing.
    /// </summary>
    public bool IsolateSelectedNode()
    {
        if (SelectedNode == null || !Defense.IsolateNode(SelectedIndex)) return false;
        float before = PacketRate;
        RecalculateRates();
        float retained = before <= 1f ? 100f : PacketRate / before * 100f;
        AddEvent($"Изолирован узел: {SelectedSettlement.Name}", $"Передача заражения остановлена. После разрыва сохранилось {retained:0}% потока; рабочие кольца приняли доступный трафик.", retained >= 80f ? "neutral" : "bad");
        Save();
        NoticeRaised?.Invoke(retained >= 80f ? "Поток ушёл в обход" : "Изоляция нарушила поток", $"{SelectedSettlement.Name} · сохранено {retained:0}%");
        Updated?.Invoke();
        return true;
    }

    public bool SandboxSelectedNode()
    {
        if (SelectedNode == null || !Defense.SandboxNode(SelectedIndex)) return false;
        float before = PacketRate;
        RecalculateRates();
        float retained = before <= 1f ? 100f : PacketRate / before * 100f;
        AddEvent($"Песочница: {SelectedSettlement.Name}", $"Подозрительный процесс ограничен, узел сохранил часть ёмкости. Исходящее заражение снижено на 75%, начат сбор анализа сигнатуры; текущий поток {retained:0}%.", "neutral");
        Save();
        NoticeRaised?.Invoke("Узел работает в песочнице", $"{SelectedSettlement.Name} · поток {retained:0}% · анализ запущен");
        Updated?.Invoke();
        return true;
    }

    public bool DeployDefenseSignature()
    {
        if (!Defense.DeploySignature()) return false;
        RecalculateRates();
        Save();
        NoticeRaised?.Invoke("Контрсигнатура развёрнута", $"Библиотека центра: {Defense.SignatureLibrary} · новые передачи остановлены");
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Payment happens before Defense.BeginRecovery; if that call refuses, the money is not
    /// returned here.
    /// </summary>
    public bool BeginSelectedRecovery()
    {
        var node = SelectedNode;
        if (node == null || Defense.GetNodeState(SelectedIndex) is not { } state) return false;
        long cost = GetDefenseRecoveryCost(SelectedIndex);
        if (!Spend(cost) || !Defense.BeginRecovery(SelectedIndex)) return false;
        AddEvent($"Очистка начата: {SelectedSettlement.Name}", $"Развёрнут чистый образ за {FormatNumber(cost)} ₽. Восстановление займёт {state.RecoveryHours:0.0} игровых часов; изоляция сохранится.", "neutral");
        Save();
        NoticeRaised?.Invoke("Восстановление запущено", $"{SelectedSettlement.Name} · {state.RecoveryHours:0.0} ч");
        Updated?.Invoke();
        return true;
    }

    public bool ReturnSelectedNodeToService()
    {
        if (SelectedNode == null || !Defense.ReturnNodeToService(SelectedIndex)) return false;
        RecalculateRates();
        AddEvent($"Узел возвращён: {SelectedSettlement.Name}", "Чистая конфигурация подтверждена, маршруты снова могут использовать узел для транзита.", "good");
        Save();
        NoticeRaised?.Invoke("Узел снова в сети", SelectedSettlement.Name);
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Price is the base cost × 1.78^level: Backbone costs 150,000 at level 0 and 267,000 at level
    /// 1. Like node upgrades, its effect on flow appears at the next state scan.
    /// </summary>
    public bool BuyUpgrade(NetworkUpgrade kind)
    {
        long cost = GetUpgradeCost(kind);
        if (!Spend(cost)) return false;
        var upgrade = Upgrades.First(value => value.Kind == kind);
        upgrade.Level++;
        AddEvent($"Развитие: {GetUpgradeName(kind)}", GetUpgradeDescription(kind), "good");
        Save();
        NoticeRaised?.Invoke("Система улучшена", $"{GetUpgradeName(kind)} · уровень {upgrade.Level}");
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Regulatory capacities stop at level 10. If the simulation rejects the increase after
    /// payment, the cost is credited back and its error message shown.
    /// </summary>
    public bool BuyRegulatoryCapacity(RegulatoryCapacity capacity)
    {
        if (Regulation.GetCapacityLevel(capacity) >= 10)
        {
            NoticeRaised?.Invoke(
                "Предельный уровень",
                RegulatoryDisplay.GetCapacityName(capacity) + " уже развита до максимума.");
            return false;
        }

        long cost = Regulation.GetCapacityUpgradeCost(capacity);
        if (!Spend(cost)) return false;
        if (!Regulation.IncreaseCapacity(capacity))
        {
            Budget += cost;
            NoticeRaised?.Invoke("Действие отклонено", Regulation.LastActionError);
            return false;
        }
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Runs a caller-supplied action on the regulation model and saves on success. On failure it
    /// shows the model's last error, or a generic hint when the error is blank.
    /// </summary>
    public bool RunRegulatoryAction(Func<RegulatorySimulation, bool> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (!action(Regulation))
        {
            NoticeRaised?.Invoke(
                "Действие недоступно",
                string.IsNullOrWhiteSpace(Regulation.LastActionError)
                    ? "Проверьте этап дела и доступные данные."
                    : Regulation.LastActionError);
            Updated?.Invoke();
            return false;
        }
        Save();
        Updated?.Invoke();
        return true;
    }

    public bool BuyPipelineStage(PipelineStageKind kind)
    {
        long cost = Pipeline.GetStageUpgradeCost(kind);
        if (!Spend(cost)) return false;
        Pipeline.IncreaseStageLevel(kind);
        var state = Pipeline.GetStage(kind);
        AddEvent($"Мощность: {IncrementalSimulation.GetStageName(kind)}", $"Уровень {state.Level}; базовая производительность стадии выросла на 55%.", "good");
        NoticeRaised?.Invoke("Узкое место расширено", $"{IncrementalSimulation.GetStageName(kind)} · уровень {state.Level}");
        UpdateObjective(0.0);
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Pipeline automation needs both money and validated data. A non-positive money cost means
    /// there is no further level. The money is paid first and credited back if the pipeline
    /// refuses.
    /// </summary>
    public bool BuyPipelineAutomation(PipelineStageKind kind)
    {
        long moneyCost = Pipeline.GetAutomationMoneyCost(kind);
        double dataCost = Pipeline.GetAutomationDataCost(kind);
        if (moneyCost <= 0L) return false;
        if (Pipeline.ValidatedData + 0.0001 < dataCost)
        {
            NoticeRaised?.Invoke(
                "Недостаточно проверенных данных",
                $"Нужно {FormatFlow(dataCost, "")} данных; конвейер создаёт их на последней стадии.");
            return false;
        }
        if (!Spend(moneyCost)) return false;
        if (!Pipeline.IncreaseAutomation(kind))
        {
            Budget += moneyCost;
            return false;
        }
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Buying the auto-deploy research also starts automatic growth at level 1 with an empty timer.
    /// </summary>
    public bool BuyResearch(ResearchTech tech)
    {
        if (!Pipeline.BuyResearch(tech))
        {
            NoticeRaised?.Invoke("Исследование недоступно", "Нужны проверенные данные и предыдущая технология в цепочке.");
            return false;
        }
        if (tech == ResearchTech.RegionalAutodeploy && AutoDeploymentLevel <= 0)
        {
            AutoDeploymentLevel = 1;
            _autoDeploymentElapsedHours = 0.0;
        }
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Next auto-deploy level price in validated data (paid through SpendValidatedData), not
    /// rubles. Level 0 costs the research price, and level 5 and above cost nothing because no
    /// further level exists.
    /// </summary>
    public double GetAutoDeploymentUpgradeCost() => AutoDeploymentLevel switch
    {
        <= 0 => Pipeline.GetResearchCost(ResearchTech.RegionalAutodeploy),
        1 => 2500.0,
        2 => 7000.0,
        3 => 18000.0,
        4 => 45000.0,
        _ => 0.0
    };

    /// <summary>
    /// Raises the growth level and shortens the interval. Elapsed time is trimmed to the new
    /// interval: 60 hours at level 1 (72 h) become 48 at level 2, so a wave fires on the next tick.
    /// </summary>
    public bool UpgradeAutoDeployment()
    {
        if (!AutoDeploymentUnlocked)
        {
            NoticeRaised?.Invoke("Авторост ещё закрыт", "Сначала исследуйте «Авторазвёртывание узлов».");
            return false;
        }
        if (AutoDeploymentLevel >= MaximumAutoDeploymentLevel) return false;
        double cost = GetAutoDeploymentUpgradeCost();
        if (!Pipeline.SpendValidatedData(cost))
        {
            NoticeRaised?.Invoke("Недостаточно проверенных данных", $"Для следующего уровня автороста нужно {FormatFlow(cost, "")}.");
            return false;
        }
        AutoDeploymentLevel++;
        _autoDeploymentElapsedHours = Math.Min(
            _autoDeploymentElapsedHours,
            AutoDeploymentIntervalHours);
        AddEvent($"Авторост: уровень {AutoDeploymentLevel}",
            $"Живая сеть выпускает новый отросток каждые {AutoDeploymentIntervalHours:0} игровых часов.", "good");
        NoticeRaised?.Invoke("Авторост ускорен", $"Уровень {AutoDeploymentLevel}/{MaximumAutoDeploymentLevel} · цикл {AutoDeploymentIntervalHours:0} ч");
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Rush price is 20,000 + 1,250 per node in the next wave; a wave of 17 costs 41,250, rounded
    /// to 41,200.
    /// </summary>
    public long GetAutoDeploymentRushCost()
    {
        int wave = Math.Max(1, NextAutoDeploymentWaveSize);
        return RoundMoney(20000.0 + wave * 1250.0);
    }

    /// <summary>
    /// Fires a growth wave immediately for money and restarts the timer. Unlike the timed waves, it
    /// does not require auto expansion to be enabled. The money is taken first and returned in full
    /// if no node was added.
    /// </summary>
    public bool RushAutoDeployment()
    {
        if (!AutoDeploymentUnlocked || Nodes.Count >= Database.Count) return false;
        long cost = GetAutoDeploymentRushCost();
        if (Budget < cost)
        {
            NoticeRaised?.Invoke("Недостаточно денег", $"Для внеочередного импульса нужно {FormatNumber(cost)} ₽.");
            return false;
        }
        int beforeNodes = Nodes.Count;
        Budget -= cost;
        TryAutomaticGrowthWave();
        if (Nodes.Count == beforeNodes)
        {
            Budget = SaturatingAdd(Budget, cost);
            NoticeRaised?.Invoke("Импульс не запущен", "На доступном фронте пока нет рабочего пути.");
            return false;
        }
        _autoDeploymentElapsedHours = 0.0;
        AddEvent(
            "Внеочередной импульс",
            $"За {FormatNumber(cost)} ₽ сеть сразу вырастила {FormatNumber(Nodes.Count - beforeNodes)} узл. и линий.",
            "good");
        Save();
        Updated?.Invoke();
        return true;
    }

    public void SetPipelinePolicy(PolicyProfile policy)
    {
        Pipeline.SetPolicy(policy);
        Save();
        Updated?.Invoke();
    }

    public void SetQueueDiscipline(QueueDiscipline discipline)
    {
        Pipeline.SetDiscipline(discipline);
        Save();
        Updated?.Invoke();
    }

    /// <summary>
    /// A non-positive reward from the pipeline means the advance did not happen.
    /// </summary>
    public bool AdvanceMandate()
    {
        if (!CanAdvanceMandate)
        {
            NoticeRaised?.Invoke("Масштаб пока закрыт", $"{MandateAdvanceBlockReason}\n{NextMandateNetworkRequirement}");
            return false;
        }
        long reward = Pipeline.AdvanceMandate();
        if (reward <= 0L)
        {
            NoticeRaised?.Invoke("Переход не выполнен", "Условия изменились во время подтверждения. Система продолжит наблюдение.");
            return false;
        }
        Budget = SaturatingAdd(Budget, reward);
        _mandateStableHours = 0.0;
        NoticeRaised?.Invoke("Новый масштаб", $"{Pipeline.MandateName} · +{FormatNumber(reward)} ₽");
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Network conditions for the next mandate: online node count, loss of at most 8%, and from
    /// level 1 uptime of at least 95%. These match NextMandateNetworkRequirement.
    /// </summary>
    private bool HasMandateNetworkReadiness()
    {
        return Pipeline.MandateLevel switch
        {
            0 => OnlineNodeCount >= 3 && DropPercent <= 8f,
            1 => OnlineNodeCount >= 8 && DropPercent <= 8f && Uptime >= 95f,
            _ => OnlineNodeCount >= Math.Min(80, 8 + Pipeline.MandateLevel * 6) && DropPercent <= 8f && Uptime >= 95f
        };
    }

    /// <summary>
    /// Counts independent loops among operational nodes as edges − vertices + components over
    /// distinct unordered operational links. A triangle gives 3 − 3 + 1 = 1; a four-node chain
    /// gives 3 − 4 + 1 = 0; two parallel routes between the same pair count as one edge.
    /// </summary>
    private int CalculateRedundancyCount()
    {
        int[] onlineIndices = Nodes.Values
            .Where(node => IsNodeOperational(node.SettlementIndex))
            .Select(node => node.SettlementIndex)
            .ToArray();
        if (onlineIndices.Length < 2) return 0;
        HashSet<int> onlineSet = onlineIndices.ToHashSet();
        (int from, int to)[] distinctLinks = Routes
            .Where(IsRouteOperational)
            .Where(route => onlineSet.Contains(route.FromIndex) && onlineSet.Contains(route.ToIndex))
            .Select(route => route.FromIndex < route.ToIndex
                ? (route.FromIndex, route.ToIndex)
                : (route.ToIndex, route.FromIndex))
            .Distinct()
            .ToArray();
        var adjacency = onlineIndices.ToDictionary(index => index, _ => new List<int>());
        foreach (var link in distinctLinks)
        {
            adjacency[link.from].Add(link.to);
            adjacency[link.to].Add(link.from);
        }
        // Breadth-first search counts the connected components, isolated nodes included.
        int components = 0;
        var visited = new HashSet<int>();
        var pending = new Queue<int>();
        foreach (int start in onlineIndices)
        {
            if (!visited.Add(start)) continue;
            components++;
            pending.Enqueue(start);
            while (pending.Count > 0)
            {
                int current = pending.Dequeue();
                foreach (int neighbor in adjacency[current])
                    if (visited.Add(neighbor)) pending.Enqueue(neighbor);
            }
        }
        return Math.Max(0, distinctLinks.Length - onlineIndices.Length + components);
    }

    /// <summary>
    /// Keeps the stable-hours counter at zero on every tick.
    /// </summary>
    private void UpdateMandateReadiness(double simulatedHours)
    {
        _mandateStableHours = 0.0;
    }

    /// <summary>
    /// A successful audit replaces the budget with 340,000 + 55,000 per standard rather than adding
    /// to it. It also clears the fractional carry and turns auto expansion off; nodes and routes
    /// stay.
    /// </summary>
    public bool PerformStandardsAudit()
    {
        int gained = Pipeline.PerformAudit();
        if (gained <= 0)
        {
            NoticeRaised?.Invoke("Аудит пока недоступен", "Нужен распределённый масштаб, 500 тыс. проверок редакции, качество 82% и очередь не более 12 ч.");
            return false;
        }
        Budget = SaturatingAdd(340000L, Pipeline.Standards * 55000L);
        FractionalBudget = 0.0;
        AutoExpansionEnabled = false;
        NoticeRaised?.Invoke("Редакция стандарта принята", $"+{gained} постоянных стандартов · физическая сеть сохранена.");
        Save();
        Updated?.Invoke();
        return true;
    }

    public bool ResolvePipelineIncident(int choiceIndex)
    {
        if (!Pipeline.ResolveIncident(choiceIndex)) return false;
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Auto expansion can be turned on only after onboarding; turning it off is always allowed.
    /// </summary>
    public void SetAutoExpansion(bool enabled)
    {
        if (enabled && !OnboardingComplete)
        {
            NoticeRaised?.Invoke("Автодиспетчер ещё закрыт", "Сначала замкните первый резервный контур.");
            return;
        }
        AutoExpansionEnabled = enabled;
        AddEvent(
            enabled ? "Автодиспетчер включён" : "Автодиспетчер остановлен",
            enabled
                ? "Раз в сутки система сохраняет денежный резерв и сама устраняет явное узкое место. Исследования расширяют её полномочия."
                : "Автоматические капитальные вложения остановлены; поток и финансирование продолжают работать.",
            "neutral");
        Save();
        Updated?.Invoke();
    }

    public int GetUpgradeLevel(NetworkUpgrade kind) => Upgrades.FirstOrDefault(value => value.Kind == kind)?.Level ?? 0;
    /// <summary>
    /// Public estimate using the distance to the nearest node, capped at 0.25 map units even with
    /// no nodes.
    /// </summary>
    public long GetConnectionCost(int settlementIndex)
    {
        var settlement = Database.Settlements[settlementIndex];
        float distance = DistanceToNearestConnected(settlement.Position);
        return CalculateConnectionCost(settlementIndex, distance);
    }

    /// <summary>
    /// Priced by the distance to the given parent when it is valid; otherwise by the distance to
    /// the nearest node.
    /// </summary>
    private long GetConnectionCost(int settlementIndex, int parentIndex)
    {
        float distance = parentIndex >= 0 && parentIndex < Database.Count
            ? Database.Settlements[settlementIndex].Position
                .DistanceTo(Database.Settlements[parentIndex].Position)
            : DistanceToNearestConnected(Database.Settlements[settlementIndex].Position);
        return CalculateConnectionCost(settlementIndex, distance);
    }

    /// <summary>
    /// Price is 5,000 + 160,000 × distance + 4 × √max(100, population) + 2,000 × tier. Distance
    /// 0.05, 10,000 residents and tier 1 give 5,000 + 8,000 + 400 + 2,000 = 15,400.
    /// </summary>
    private long CalculateConnectionCost(int settlementIndex, float distance)
    {
        var settlement = Database.Settlements[settlementIndex];
        double population = Math.Sqrt(Math.Max(100, settlement.Population)) * 4.0;
        return RoundMoney(5000.0 + distance * 160000.0 + population + settlement.Tier * 2000.0);
    }

    /// <summary>
    /// Price is (18,000 + 310,000 × distance) × (1 + 0.025 × (tier of both ends)). Distance 0.1
    /// with tiers 1 and 2 gives 49,000 × 1.075 = 52,675, rounded to 52,700. Invalid or equal
    /// endpoints give long.MaxValue.
    /// </summary>
    public long GetRouteBuildCost(int fromIndex, int toIndex, RouteKind kind)
    {
        if (fromIndex < 0 || fromIndex >= Database.Count ||
            toIndex < 0 || toIndex >= Database.Count || fromIndex == toIndex) return long.MaxValue;
        float distance = Database.Settlements[fromIndex].Position
            .DistanceTo(Database.Settlements[toIndex].Position);
        double terrain = 1.0 + (Database.Settlements[fromIndex].Tier +
                                   Database.Settlements[toIndex].Tier) * 0.025;
        return RoundMoney((18000.0 + distance * 310000.0) * terrain);
    }

    public long GetRouteUpgradeCost(NetworkRoute route) =>
        RoundMoney(GetRouteBuildCost(route.FromIndex, route.ToIndex, route.Kind) * 0.55 *
                   Math.Pow(1.66, route.Level - 1));

    public long GetRouteDailyOperatingCost(NetworkRoute route) => 0L;

    /// <summary>
    /// Invalid endpoints give long.MaxValue; valid ones cost nothing.
    /// </summary>
    public long GetRouteDailyOperatingCost(int fromIndex, int toIndex, RouteKind kind, int level = 1)
    {
        if (fromIndex < 0 || fromIndex >= Database.Count ||
            toIndex < 0 || toIndex >= Database.Count || fromIndex == toIndex) return long.MaxValue;
        return 0L;
    }

    /// <summary>
    /// Price is 5,000 + 210 per missing condition point + 1,550 per level; condition 40 at level 2
    /// costs 20,700.
    /// </summary>
    public long GetRouteRepairCost(NetworkRoute route) =>
        RoundMoney(5000.0 + (100f - route.Condition) * 210.0 + route.Level * 1550.0);

    /// <summary>
    /// Capacity is 2,400 × 1.75^(level − 1) × backbone bonus × network scale × condition factor. An
    /// offline route has factor 0. Before commissioning the scale is 1. After commissioning it
    /// rises from 0.55 toward 1 + 1.2 × settlements^0.55 as the node share grows; 10,000
    /// settlements give a top scale of about 191. A fresh level 1 route before commissioning
    /// carries about 2,402.
    /// </summary>
    public float GetRouteCapacity(NetworkRoute route)
    {
        float backbone = 1f + GetUpgradeLevel(NetworkUpgrade.Backbone) * 0.18f;
        float connectionTarget = 1f + Mathf.Pow(Math.Max(1, Database.Count), 0.55f) * 1.2f;
        float coverageProgress = (float)Nodes.Count / Math.Max(1, Database.Count);
        float connectionScale = IsCommissioned
            ? 0.55f + (connectionTarget - 0.55f) * Mathf.Pow(coverageProgress, 0.9f)
            : 1f;
        float state = route.Online ? 0.48f + route.Condition / 192f : 0f;
        return 2400f * Mathf.Pow(1.75f, route.Level - 1) * backbone * connectionScale * state;
    }

    public float GetRouteLatency(NetworkRoute route) => GetRouteLatency(route.FromIndex, route.ToIndex, route.Kind);

    /// <summary>
    /// Latency is (5 + 55 × distance) divided by 1 + 0.08 per routing upgrade level. Invalid
    /// endpoints give infinity.
    /// </summary>
    public float GetRouteLatency(int fromIndex, int toIndex, RouteKind kind)
    {
        if (fromIndex < 0 || fromIndex >= Database.Count ||
            toIndex < 0 || toIndex >= Database.Count || fromIndex == toIndex)
            return float.PositiveInfinity;
        float distance = Database.Settlements[fromIndex].Position
            .DistanceTo(Database.Settlements[toIndex].Position);
        float latency = 5f + distance * 55f;
        float routingFactor = 1f + GetUpgradeLevel(NetworkUpgrade.Routing) * 0.08f;
        return latency / routingFactor;
    }

    public RouteKind GetRecommendedRouteKind(int fromIndex, int toIndex) => RouteKind.FiberMainline;

    public string GetRouteName(NetworkRoute route) =>
        $"{Database.Settlements[route.FromIndex].Name} — {Database.Settlements[route.ToIndex].Name}";

    /// <summary>
    /// True when the route's ends are linked by other routes, whether or not those routes are
    /// online. Breadth-first search runs over every route except this one.
    /// </summary>
    public bool IsRouteRedundant(NetworkRoute route)
    {
        var graph = new Dictionary<int, List<int>>();
        foreach (var candidate in Routes)
        {
            if (candidate.Id == route.Id) continue;
            if (!graph.TryGetValue(candidate.FromIndex, out var fromNeighbors))
            {
                fromNeighbors = new List<int>();
                graph[candidate.FromIndex] = fromNeighbors;
            }
            if (!graph.TryGetValue(candidate.ToIndex, out var toNeighbors))
            {
                toNeighbors = new List<int>();
                graph[candidate.ToIndex] = toNeighbors;
            }
            fromNeighbors.Add(candidate.ToIndex);
            toNeighbors.Add(candidate.FromIndex);
        }
        var visited = new HashSet<int> { route.FromIndex };
        var pending = new Queue<int>();
        pending.Enqueue(route.FromIndex);
        while (pending.Count > 0)
        {
            int current = pending.Dequeue();
            if (!graph.TryGetValue(current, out var neighbors)) continue;
            foreach (int neighbor in neighbors)
            {
                if (!visited.Add(neighbor)) continue;
                if (neighbor == route.ToIndex) return true;
                pending.Enqueue(neighbor);
            }
        }
        return false;
    }

    /// <summary>
    /// Loop members are bypasses; other routes are plain lines below level 4 and backbone from
    /// level 4.
    /// </summary>
    public string GetRouteRoleName(NetworkRoute route)
    {
        if (IsRouteRedundant(route)) return "ОБХОДНАЯ ВЕТВЬ";
        return route.Level < 4 ? "СЕТЕВАЯ ЛИНИЯ" : "МАГИСТРАЛЬНАЯ СЕТЬ";
    }

    public string GetRouteRoleDescription(NetworkRoute route)
    {
        if (IsRouteRedundant(route))
            return "Сеть сама определила эту ветвь как часть петли: она принимает поток при перегрузке или разрыве соседнего пути.";
        return "Основное сетевое подключение. Улучшения повышают его пропускную способность и постепенно превращают в магистраль.";
    }

    public static string RouteKindName(RouteKind kind) => "Сетевая линия";

    public static float RouteKindBaseCapacity(RouteKind kind) => 2400f;

    public static float RouteKindBaseWear(RouteKind kind) => 0.09f;

    public static string RouteKindShortName(RouteKind kind) => "СЕТЬ";
    public static string RouteKindDescription(RouteKind kind) =>
        "Один универсальный тип линии. Она утолщается с уровнем, а роль основного ствола или обходной ветви сеть определяет по топологии.";

    public long GetNodeUpgradeCost(InstalledNode node)
    {
        var settlement = Database.Settlements[node.SettlementIndex];
        return RoundMoney(10000.0 * Math.Pow(1.72, node.Level - 1) * (1.0 + settlement.Tier * 0.08));
    }

    public long GetRelayCost(int settlementIndex) => RoundMoney(18000.0 + Database.Settlements[settlementIndex].Tier * 4000.0);
    public long GetCacheCost(int settlementIndex) => RoundMoney(28000.0 + Database.Settlements[settlementIndex].Tier * 6000.0);
    public long GetRepairCost(InstalledNode node) => RoundMoney(8000.0 + (100f - node.Condition) * 320.0 + node.Level * 2000.0);
    public long GetUpgradeCost(NetworkUpgrade kind)
    {
        int level = GetUpgradeLevel(kind);
        int baseCost = kind switch
        {
            NetworkUpgrade.Backbone => 150000,
            NetworkUpgrade.Routing => 110000,
            NetworkUpgrade.Monitoring => 95000,
            NetworkUpgrade.EdgeCompute => 130000,
            NetworkUpgrade.EmergencyReserve => 120000,
            _ => 100000
        };
        return RoundMoney(baseCost * Math.Pow(1.78, level));
    }

    /// <summary>
    /// Zero when the node is not operational. Otherwise 7,000 × 1.82^(level − 1) × bonuses × (0.55
    /// + condition / 220). A new level 1 node at full condition with no upgrades handles about
    /// 7,032.
    /// </summary>
    public float GetNodeCapacity(InstalledNode node)
    {
        if (!IsNodeOperational(node.SettlementIndex)) return 0f;
        float backbone = 1f + GetUpgradeLevel(NetworkUpgrade.Backbone) * 0.22f;
        if (node.EdgeCache) backbone *= 1.24f;
        backbone *= Defense.GetCapacityMultiplier(node.SettlementIndex);
        return 7000f * Mathf.Pow(1.82f, node.Level - 1) * backbone * (0.55f + node.Condition / 220f);
    }

    /// <summary>
    /// Demand is 260 + 3.4 × √population, with population raised to at least 300. Relays multiply
    /// it by 1.52 and caches by 0.82, then the defense multiplier applies. For example, 10,000
    /// residents give 600.
    /// </summary>
    public float GetNodeDemand(InstalledNode node)
    {
        var settlement = Database.Settlements[node.SettlementIndex];
        float population = Math.Max(300, settlement.Population);
        float demand = 260f + Mathf.Sqrt(population) * 3.4f;
        if (node.Relay) demand *= 1.52f;
        if (node.EdgeCache) demand *= 0.82f;
        return demand * Defense.GetDemandMultiplier(node.SettlementIndex);
    }

    public static string GetUpgradeName(NetworkUpgrade kind) => kind switch
    {
        NetworkUpgrade.Backbone => "Магистраль телеметрии",
        NetworkUpgrade.Routing => "Аналитика маршрутов",
        NetworkUpgrade.Monitoring => "Качество наблюдений",
        NetworkUpgrade.EdgeCompute => "Локальная обработка",
        NetworkUpgrade.EmergencyReserve => "Резерв каналов",
        _ => "Системное развитие"
    };

    public static string GetUpgradeDescription(NetworkUpgrade kind) => kind switch
    {
        NetworkUpgrade.Backbone => "Повышает пропускную способность измерительного контура на 22% за уровень.",
        NetworkUpgrade.Routing => "Снижает потери на маршруте и повышает точность распределения телеметрии.",
        NetworkUpgrade.Monitoring => "Уменьшает износ, расширяет наблюдаемость и раньше обнаруживает перегрузку.",
        NetworkUpgrade.EdgeCompute => "Снижает дальний трафик и усиливает локальные кэши измерений.",
        NetworkUpgrade.EmergencyReserve => "Снижает шанс потери данных и ускоряет восстановление.",
        _ => ""
    };

    /// <summary>
    /// Abbreviates large values: 12,345 becomes "12.3 тыс.", 2,500,000 becomes "2.5 млн". Below
    /// 10,000 the group separator becomes a space where the current culture groups with commas, so
    /// 2,222 shows as "2 222".
    /// </summary>
    public static string FormatNumber(long value)
    {
        if (value >= 1_000_000_000L) return $"{value / 1_000_000_000.0:0.0} млрд";
        if (value >= 1_000_000L) return $"{value / 1_000_000.0:0.0} млн";
        if (value >= 10_000L) return $"{value / 1000.0:0.#} тыс.";
        return $"{value:N0}".Replace(",", " ");
    }

    public static string FormatRate(float value)
    {
        if (value >= 1_000_000f) return $"{value / 1_000_000f:0.00} млн/с";
        if (value >= 1000f) return $"{value / 1000f:0.0} тыс/с";
        return $"{value:0}/с";
    }

    /// <summary>
    /// Infinite or NaN values show as ∞. Below 100 one decimal is kept, from 10,000 values are
    /// abbreviated; 15,000 becomes "15 тыс.".
    /// </summary>
    public static string FormatFlow(double value, string suffix = "")
    {
        if (!double.IsFinite(value)) return $"∞{suffix}";
        if (value >= 1e12) return $"{value / 1e12:0.##} трлн{suffix}";
        if (value >= 1e9) return $"{value / 1e9:0.##} млрд{suffix}";
        if (value >= 1e6) return $"{value / 1e6:0.##} млн{suffix}";
        if (value >= 10_000.0) return $"{value / 1000.0:0.#} тыс.{suffix}";
        if (value >= 100.0) return $"{value:0}{suffix}";
        return $"{value:0.#}{suffix}";
    }

    /// <summary>
    /// Converts packets per hour to a bit rate through fixed factors: 1 packet per hour gives about
    /// 266,667 bit/s, shown as "266.7 Кбит/с".
    /// </summary>
    public static string FormatBitRateFromPacketsPerHour(double packetsPerHour)
    {
        if (!double.IsFinite(packetsPerHour)) return "∞ бит/с";
        double bitsPerSecond = Math.Max(0.0, packetsPerHour) * 100_000.0 *
                               1_200.0 * 8.0 / 3_600.0;
        if (bitsPerSecond >= 1e12) return $"{bitsPerSecond / 1e12:0.##} Тбит/с";
        if (bitsPerSecond >= 1e9) return $"{bitsPerSecond / 1e9:0.##} Гбит/с";
        if (bitsPerSecond >= 1e6) return $"{bitsPerSecond / 1e6:0.##} Мбит/с";
        if (bitsPerSecond >= 1_000.0) return $"{bitsPerSecond / 1000.0:0.#} Кбит/с";
        return $"{bitsPerSecond:0} бит/с";
    }

    /// <summary>
    /// Writes the full state as JSON. Nodes, routes and selection are stored by settlement id
    /// rather than index, so Load can map them onto the database by id. Failures become engine
    /// warnings instead of exceptions.
    /// </summary>
    public void Save()
    {
        if (!PersistenceEnabled) return;
        try
        {
            // Upgrades and Events are passed as the live lists; the serializer writes them as they
            // are at this moment.
            var data = new NetworkSaveData
            {
                Day = Day,
                Hour = Hour,
                Budget = Budget,
                FractionalBudget = FractionalBudget,
                DataUnits = DataUnits,
                DeliveredPackets = DeliveredPackets,
                DroppedPackets = DroppedPackets,
                Reputation = Reputation,
                Speed = Speed,
                SelectedSettlementId = SelectedIndex >= 0 ? Database.Settlements[SelectedIndex].Id : 0,
                SelectedRouteId = SelectedRouteId,
                Nodes = Nodes.Values.Select(node => new InstalledNodeSave
                {
                    SettlementId = Database.Settlements[node.SettlementIndex].Id,
                    Level = node.Level,
                    Relay = node.Relay,
                    EdgeCache = node.EdgeCache,
                    Online = node.Online,
                    Condition = node.Condition
                }).ToList(),
                ConnectedSettlementIds = ConnectedSettlements
                    .Where(index => index >= 0 && index < Database.Count)
                    .Select(index => Database.Settlements[index].Id)
                    .ToList(),
                Routes = Routes.Select(route => new NetworkRouteSave
                {
                    Id = route.Id,
                    FromSettlementId = Database.Settlements[route.FromIndex].Id,
                    ToSettlementId = Database.Settlements[route.ToIndex].Id,
                    Kind = route.Kind,
                    Level = route.Level,
                    Online = route.Online,
                    Condition = route.Condition
                }).ToList(),
                Upgrades = Upgrades,
                Events = Events,
                Regulation = Regulation.ExportSave(),
                Pipeline = Pipeline.ExportSave(),
                Defense = Defense.ExportSave(Database),
                AutoExpansionEnabled = AutoExpansionEnabled,
                AutoDeploymentLevel = AutoDeploymentLevel,
                AutoDeploymentElapsedHours = _autoDeploymentElapsedHours,
                ObjectiveIndex = _objectiveIndex,
                ObjectiveBaseline = _objectiveBaseline,
                ObjectiveTarget = _objectiveTarget,
                ObjectiveStableHours = _objectiveStableHours,
                CompletedObjectives = CompletedObjectives,
                BroadcastAudience = BroadcastAudience,
                CommissioningStep = _commissioningStep,
                OnboardingStep = _onboardingStep,
                MandateStableHours = _mandateStableHours,
                VictoryAchieved = _victoryAchieved,
                VictoryDay = VictoryDay,
                MoscowStoryShown = _moscowStoryShown,
                CustomSettlementNames = Database.CustomNames
                    .ToDictionary(pair => pair.Key, pair => pair.Value),
                LastSavedUtc = DateTimeOffset.UtcNow.ToString("O")
            };
            // The JSON goes to a temporary file first. File.Replace then swaps it in and moves the
            // previous save to the backup, so an interrupted write leaves at least one readable
            // file.
            string path = ProjectSettings.GlobalizePath(_savePath);
            string backup = ProjectSettings.GlobalizePath(_backupSavePath);
            string temp = path + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(data, _jsonOptions));
            if (File.Exists(path))
                File.Replace(temp, path, backup, ignoreMetadataErrors: true);
            else
                File.Move(temp, path);
        }
        catch (Exception exception)
        {
            GD.PushWarning("Не удалось сохранить сетевой прогресс: " + exception.Message);
        }
    }

    /// <summary>
    /// Restores a save, trying the main file and then the backup, and accepting versions 2 to 8.
    /// Data is cleaned and migrated into local collections before any field is assigned, so a
    /// failed parse leaves the current game untouched. Returns false when neither file is usable.
    /// </summary>
    public bool Load()
    {
        if (!Godot.FileAccess.FileExists(_savePath) && !Godot.FileAccess.FileExists(_backupSavePath))
            return false;
        try
        {
            NetworkSaveData? data = null;
            Exception? firstReadError = null;
            foreach (string candidate in new[] { _savePath, _backupSavePath })
            {
                string physicalPath = ProjectSettings.GlobalizePath(candidate);
                if (!File.Exists(physicalPath)) continue;
                try
                {
                    var parsed = JsonSerializer.Deserialize<NetworkSaveData>(File.ReadAllText(physicalPath), _jsonOptions);
                    if (parsed is { Version: >= 2 and <= 8 })
                    {
                        data = parsed;
                        break;
                    }
                }
                catch (Exception exception)
                {
                    // Only the first parse error is kept; it is reported only if no file loads.
                    firstReadError ??= exception;
                }
            }
            if (data == null)
            {
                if (firstReadError != null)
                    GD.PushWarning("Сохранение повреждено: " + firstReadError.Message);
                return false;
            }
            // Null entries are dropped and only the newest 40 events kept, matching AddEvent's
            // cap.
            var events = (data.Events ?? new()).Where(value => value != null).TakeLast(40).ToList();
            var upgrades = Enum.GetValues<NetworkUpgrade>()
                .Select(kind => new NetworkUpgradeState { Kind = kind })
                .ToList();
            // Unknown upgrade kinds are skipped and negative levels become 0; missing kinds stay
            // at 0.
            foreach (var savedUpgrade in data.Upgrades ?? new())
            {
                if (savedUpgrade == null || !Enum.IsDefined(savedUpgrade.Kind)) continue;
                upgrades.First(value => value.Kind == savedUpgrade.Kind).Level =
                    Math.Max(0, savedUpgrade.Level);
            }
            var nodes = new Dictionary<int, InstalledNode>();
            int discarded = 0;
            foreach (var node in data.Nodes ?? new())
            {
                if (node == null) continue;
                // Nodes whose settlement id is no longer in the database are dropped and counted
                // for a notice.
                int index = Database.IndexFromId(node.SettlementId);
                if (index < 0)
                {
                    discarded++;
                    continue;
                }
                nodes[index] = new InstalledNode
                {
                    SettlementIndex = index,
                    Level = Math.Max(1, node.Level),
                    Relay = node.Relay,
                    EdgeCache = node.EdgeCache,
                    Online = node.Online,
                    Condition = Mathf.Clamp(node.Condition, 0f, 100f)
                };
            }
            // A save with no usable nodes restarts from the old fixed city set (version 5 or
            // lower) or from the pilot node.
            if (nodes.Count == 0)
                nodes = data.Version <= 5 ? CreateLegacyNodes() : CreatePilotNode();
            var routes = new List<NetworkRoute>();
            long nextRouteId = 1;
            // Routes exist only from version 5. Routes are dropped when their kind is unknown,
            // their ids unresolved, they loop to themselves, an end has no node, or the unordered
            // pair is already used. Every kept route becomes a FiberMainline with level clamped to
            // 1..50.
            if (data.Version >= 5)
            {
                HashSet<long> usedRouteIds = new();
                HashSet<(int, int)> distinctPairs = new();
                foreach (var route in data.Routes ?? new())
                {
                    if (route == null || !Enum.IsDefined(route.Kind)) continue;
                    int fromIndex = Database.IndexFromId(route.FromSettlementId);
                    int toIndex = Database.IndexFromId(route.ToSettlementId);
                    if (fromIndex < 0 || toIndex < 0 || fromIndex == toIndex ||
                        !nodes.ContainsKey(fromIndex) || !nodes.ContainsKey(toIndex)) continue;
                    var pair = (Math.Min(fromIndex, toIndex), Math.Max(fromIndex, toIndex));
                    if (!distinctPairs.Add(pair)) continue;
                    // A saved id is kept if positive and not taken yet; otherwise the next free
                    // counter value is used. The counter ends one past the largest id.
                    long id = route.Id > 0 && usedRouteIds.Add(route.Id) ? route.Id : nextRouteId++;
                    usedRouteIds.Add(id);
                    nextRouteId = Math.Max(nextRouteId, id + 1);
                    routes.Add(new NetworkRoute
                    {
                        Id = id,
                        FromIndex = fromIndex,
                        ToIndex = toIndex,
                        Kind = RouteKind.FiberMainline,
                        Level = Math.Clamp(route.Level, 1, 50),
                        Online = route.Online,
                        Condition = Mathf.Clamp(route.Condition, 0f, 100f)
                    });
                }
            }
            int savedDay = Math.Max(1, data.Day);
            int savedSelection = Database.IndexFromId(data.SelectedSettlementId);
            // An unknown saved selection falls back to the first node.
            if (savedSelection < 0) savedSelection = nodes.Keys.First();

            Day = savedDay;
            Hour = Mathf.Clamp(data.Hour, 0f, 23.99f);
            _lastProcessedDay = Day;
            _saveAccumulator = 0.0;
            Budget = Math.Max(0L, data.Budget);
            FractionalBudget = Math.Clamp(data.FractionalBudget, -0.999999, 0.999999);
            DataUnits = Math.Max(0.0, data.DataUnits);
            DeliveredPackets = Math.Max(0L, data.DeliveredPackets);
            DroppedPackets = Math.Max(0L, data.DroppedPackets);
            Reputation = Mathf.Clamp(data.Reputation, 0f, 100f);
            // Saves from before version 6 count as fully commissioned and onboarded.
            _commissioningStep = data.Version >= 6 ? Math.Clamp(data.CommissioningStep, 0, 3) : 3;
            _onboardingStep = data.Version >= 6
                ? Math.Clamp(data.OnboardingStep, 0, OnboardingRewards.Length)
                : OnboardingRewards.Length;
            _mandateStableHours = data.Version >= 6
                ? Math.Clamp(data.MandateStableHours, 0.0, 0.0)
                : 0.0;
            // Speed follows SetSpeed's rules, so it is limited by the restored progress.
            int savedSpeed = data.Speed is 0 or 1 or 3 or 8 ? data.Speed : 1;
            Speed = savedSpeed == 0 ? 0 : Math.Min(savedSpeed, MaximumSpeed);
            Events = events;
            Upgrades = upgrades;
            Nodes = nodes;
            // Covered settlements from the save are merged with the nodes. The migration below
            // turns those without a node into real nodes and routes.
            ConnectedSettlements = (data.ConnectedSettlementIds ?? new())
                .Select(Database.IndexFromId)
                .Where(index => index >= 0)
                .ToHashSet();
            ConnectedSettlements.UnionWith(Nodes.Keys);
            Routes = routes;
            _nextRouteId = nextRouteId;
            int migratedCoveredEndpoints = MigrateCoveredSettlementsToVisibleNetwork();
            SelectedIndex = savedSelection;
            SelectedRouteId = data.Version >= 5 && Routes.Any(route => route.Id == data.SelectedRouteId)
                ? data.SelectedRouteId
                : 0L;
            _routeAnchorIndex = -1;
            AutoExpansionEnabled = data.Version >= 4 && data.AutoExpansionEnabled;
            CompletedObjectives = data.Version >= 5 ? Math.Max(0, data.CompletedObjectives) : 0;
            BroadcastAudience = data.Version >= 6
                ? Math.Max(1L, data.BroadcastAudience)
                : data.Version >= 5 ? Math.Max(24L, data.BroadcastAudience) : 24L;
            // Victory is kept only if every settlement is still connected after the cleanup.
            _victoryAchieved = data.VictoryAchieved && ConnectedSettlementCount >= Database.Count;
            VictoryDay = _victoryAchieved ? Math.Max(0, data.VictoryDay) : 0;
            _moscowStoryShown = data.Version >= 8 && data.MoscowStoryShown;
            // Regulatory events from import or reset are kept out of the log; the finally block
            // clears the flag on any exit.
            _suppressRegulatoryEvents = true;
            try
            {
                if (!(data.Version >= 3 && Regulation.ImportSave(data.Regulation, Day, Hour)))
                    Regulation.StartNew(Day, Hour);
                // A missing or rejected pipeline save starts a fresh pipeline and converts old
                // upgrade levels into stage levels.
                if (!(data.Version >= 4 && Pipeline.ImportSave(data.Pipeline)))
                {
                    Pipeline.StartNew();
                    MigrateLegacyProgressToPipeline();
                }
                // With the research owned, a level of 0 or less becomes 1 and the level is clamped
                // to 1..5; without it the level is 0.
                AutoDeploymentLevel = Pipeline.HasResearch(ResearchTech.RegionalAutodeploy)
                    ? Math.Clamp(data.AutoDeploymentLevel <= 0 ? 1 : data.AutoDeploymentLevel, 1, MaximumAutoDeploymentLevel)
                    : 0;
                _autoDeploymentElapsedHours = Math.Clamp(
                    data.AutoDeploymentElapsedHours,
                    0.0,
                    AutoDeploymentIntervalHours);
                // Defense state is imported only when defense is enabled and the save is version 7
                // or later; otherwise it is rebuilt for the current nodes.
                if (!(DefenseEnabled && data.Version >= 7 &&
                      Defense.ImportSave(data.Defense, Database, Nodes.Keys)))
                {
                    Defense.StartNew();
                    Defense.SynchronizeNodes(Nodes.Keys);
                }
                // With defense off, defense-themed log entries are removed by matching
                // IsDefenseEvent's keywords.
                if (!DefenseEnabled)
                    Events = Events.Where(item => !IsDefenseEvent(item)).ToList();
            }
            finally
            {
                _suppressRegulatoryEvents = false;
            }
            if (discarded > 0)
                AddEvent("Геоданные очищены", $"{discarded} узл. из старого сохранения исключено: у соответствующих пунктов нет подтверждённого населения.", "neutral");
            if (migratedCoveredEndpoints > 0)
                AddEvent(
                    "Покрытие стало видимой сетью",
                    $"{FormatNumber(migratedCoveredEndpoints)} пунктов из старого сохранения получили реальные узлы и линии. Абстрактной «последней мили» больше нет.",
                    "good");
            // Older saves without routes get a nearest-neighbour tree so their nodes are linked.
            if (Routes.Count == 0 && data.Version < 6)
            {
                SeedStarterRoutes();
                if (data.Version < 5)
                    AddEvent("Маршруты переведены в диспетчерский режим", "Старое автоматическое дерево сохранено как стартовая сеть. Новые линии, кольца и улучшения теперь принадлежат игроку.", "good");
            }
            if (data.Version <= 5) MigrateLegacyBalance();
            Database.ApplyCustomNames(data.Version >= 8 ? data.CustomSettlementNames : null);
            // Capacities and flow must be current before objectives start and before offline
            // progress reads them.
            RebuildLinks();
            RecalculateRates();
            // Version 5 saves keep their objective index but get a fresh baseline and target;
            // version 6 and later keep all four values; earlier saves restart at objective 0.
            if (data.Version >= 5)
            {
                _objectiveIndex = Math.Max(0, data.ObjectiveIndex);
                _objectiveBaseline = Math.Max(0.0, data.ObjectiveBaseline);
                _objectiveTarget = Math.Max(1.0, data.ObjectiveTarget);
                _objectiveStableHours = Math.Max(0.0, data.ObjectiveStableHours);
                if (data.Version <= 5)
                    BeginObjective(_objectiveIndex);
            }
            else
            {
                BeginObjective(0);
            }
            // Runs last so offline progress uses the restored network figures.
            ApplyOfflineProgress(data.LastSavedUtc);
            Updated?.Invoke();
            return true;
        }
        catch (Exception exception)
        {
            GD.PushWarning("Не удалось загрузить сетевой прогресс: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Recomputes loads, route flows, delivered traffic, loss, coverage, uptime, loop count and
    /// funding from the current nodes and routes. Flow is assigned over several shortest-path trees
    /// from one root node, with congested routes growing costlier on each pass. This is the only
    /// place route flow and utilization are set.
    /// </summary>
    private void RecalculateRates()
    {
        // Any node or route change can change which settlements are reachable, so the frontier
        // cache is dropped.
        _expansionFrontierNodeCount = -1;
        var nodeDemand = new Dictionary<int, float>(Nodes.Count);
        float totalDemand = 0f;
        int problems = 0;
        foreach (var node in Nodes.Values)
        {
            float demand = GetNodeDemand(node);
            float capacity = GetNodeCapacity(node);
            nodeDemand[node.SettlementIndex] = demand;
            // Load is demand over capacity, clamped to 0..2.5. A node with no capacity (offline or
            // isolated) is set to 1.5.
            node.Load = capacity <= 0f ? 1.5f : Mathf.Clamp(demand / capacity, 0f, 2.5f);
            totalDemand += demand;
            if (!IsNodeOperational(node.SettlementIndex)) problems++;
        }
        // Only operational routes with capacity enter the graph.
        var adjacency = new Dictionary<int, List<(int Neighbor, NetworkRoute Route)>>();
        foreach (int nodeIndex in Nodes.Keys)
            adjacency[nodeIndex] = new List<(int, NetworkRoute)>();
        foreach (var route in Routes)
        {
            route.FlowRate = 0f;
            route.Capacity = GetRouteCapacity(route);
            route.Latency = GetRouteLatency(route);
            route.Utilization = 0f;
            if (!IsRouteOperational(route) || route.Capacity <= 0f) continue;
            adjacency[route.FromIndex].Add((route.ToIndex, route));
            adjacency[route.ToIndex].Add((route.FromIndex, route));
        }

        // The root is the operational node with the highest tier, then the largest population.
        // With none, no flow is computed and delivered traffic stays 0.
        int root = Nodes.Values
            .Where(node => IsNodeOperational(node.SettlementIndex))
            .Select(node => node.SettlementIndex)
            .OrderByDescending(index => Database.Settlements[index].Tier)
            .ThenByDescending(index => Database.Settlements[index].Population)
            .FirstOrDefault(-1);
        var distances = new Dictionary<int, float>();
        var parents = new Dictionary<int, int>();
        var parentRoutes = new Dictionary<int, NetworkRoute>();
        var routeFlow = Routes.ToDictionary(route => route.Id, _ => 0f);
        var pathTrees = new List<Dictionary<int, (int Parent, long RouteId)>>();
        if (root >= 0)
        {
            // Fewer passes on larger networks to bound the cost: 7 up to 256 nodes, 5 up to 1024,
            // 4 beyond.
            int alternativePaths = Nodes.Count <= 256 ? 7 : Nodes.Count <= 1024 ? 5 : 4;
            var visitOrder = new List<int>(Nodes.Count);
            // Each pass runs Dijkstra from the root. Edge costs use route.FlowRate averaged from
            // earlier passes, so later trees avoid congested routes and spread demand onto
            // alternatives.
            for (int pathIndex = 0; pathIndex < alternativePaths; pathIndex++)
            {
                distances.Clear();
                parents.Clear();
                parentRoutes.Clear();
                visitOrder.Clear();
                // routeFlow holds only this pass's tree; route.FlowRate carries the running
                // average.
                foreach (var route in Routes) routeFlow[route.Id] = 0f;

                var pending = new PriorityQueue<int, float>();
                distances[root] = 0f;
                pending.Enqueue(root, 0f);
                while (pending.TryDequeue(out int current, out float currentDistance))
                {
                    // Skips queue entries made stale by a shorter distance found later.
                    if (currentDistance > distances.GetValueOrDefault(current, float.PositiveInfinity) + 0.0001f)
                        continue;
                    visitOrder.Add(current);
                    foreach (var (neighbor, route) in adjacency[current])
                    {
                        // Cost multiplier from the flow ratio: 1 + 1.15 × ratio² (ratio capped at
                        // 2.5 here), plus 1.5 × (8 × (ratio − 0.78))² above 0.78. Ratio 0.5 gives
                        // 1.29; ratio 0.9 gives 1.93 + 1.38 = 3.31, so near-full routes quickly
                        // become expensive.
                        float ratio = route.Capacity <= 0f ? 9.99f : Mathf.Clamp(route.FlowRate / route.Capacity, 0f, 9.99f);
                        float hyperbolic = 1.0f + Mathf.Pow(Mathf.Min(ratio, 2.5f), 2f) * 1.15f;
                        float saturation = ratio <= 0.78f ? 0.0f : Mathf.Pow((ratio - 0.78f) * 8f, 2f) * 1.5f;
                        // Worn routes cost more: condition 50 multiplies the cost by 1.45.
                        float degradation = 1f + (100f - route.Condition) / 100f * 0.9f;
                        float kindPenalty = route.Kind switch
                        {
                            RouteKind.FiberMainline => 1.0f,
                            RouteKind.RegionalRelay => 1.06f,
                            RouteKind.SatelliteReserve => 1.9f,
                            _ => 1f
                        };
                        // Edge cost is at least 0.1 so Dijkstra never sees zero or negative
                        // weights.
                        float edgeLatency = Math.Max(0.1f, route.Latency * (hyperbolic + saturation) *
                                                           degradation * kindPenalty);
                        float candidateDistance = currentDistance + edgeLatency;
                        if (candidateDistance + 0.0001f <
                            distances.GetValueOrDefault(neighbor, float.PositiveInfinity))
                        {
                            distances[neighbor] = candidateDistance;
                            parents[neighbor] = current;
                            parentRoutes[neighbor] = route;
                            pending.Enqueue(neighbor, candidateDistance);
                        }
                    }
                }

                // Walks nodes in reverse settle order so each child is handled before its parent.
                // Each node's accumulated demand is added to the route to its parent and to the
                // parent's total, so a route carries the demand of everything below it. For
                // root—A—B with demands 600 and 400, A–B carries 400 and root–A carries 1,000.
                var subtreeWeights = nodeDemand.ToDictionary(pair => pair.Key, pair => pair.Value);
                for (int index = visitOrder.Count - 1; index >= 0; index--)
                {
                    int nodeIndex = visitOrder[index];
                    if (nodeIndex == root || !parents.TryGetValue(nodeIndex, out int parent) ||
                        !parentRoutes.TryGetValue(nodeIndex, out var route)) continue;
                    float demand = subtreeWeights.GetValueOrDefault(nodeIndex);
                    routeFlow[route.Id] += demand;
                    subtreeWeights[parent] = subtreeWeights.GetValueOrDefault(parent) + demand;
                }
                // Keeps this pass's tree for the delivery estimate below.
                var parentSnapshot = new Dictionary<int, (int, long)>(parentRoutes.Count);
                foreach (var (child, route) in parentRoutes)
                    parentSnapshot[child] = (parents[child], route.Id);
                pathTrees.Add(parentSnapshot);
                // Lerp weights 1, 1/2, 1/3… make FlowRate the plain average of all passes' tree
                // flows.
                float weight = pathIndex == 0 ? 1f : 1f / (pathIndex + 1f);
                foreach (var route in Routes)
                    route.FlowRate = Mathf.Lerp(route.FlowRate, routeFlow[route.Id], weight);
            }
        }

        // Estimates delivered traffic by averaging over the saved trees. A node's demand is scaled
        // by its own capacity share, by the weakest capacity/flow ratio on its path from the root,
        // and by 0.995^hops (better with routing upgrades, capped at 0.9995). For example, 600
        // demand behind a hop at 800/1000 and 2 hops yields 600 × 0.8 × 0.990 ≈ 475 per tree.
        float deliveredDemand = 0f;
        if (root >= 0 && pathTrees.Count > 0)
        {
            var routesById = Routes.ToDictionary(route => route.Id);
            float pathWeight = 1f / pathTrees.Count;
            foreach (var tree in pathTrees)
            {
                var children = new Dictionary<int, List<int>>(tree.Count);
                foreach (var (child, parentInfo) in tree)
                {
                    int parent = parentInfo.Parent;
                    if (!children.TryGetValue(parent, out var childList))
                    {
                        childList = new List<int>();
                        children[parent] = childList;
                    }
                    childList.Add(child);
                }

                var supplyFromRoot = new Dictionary<int, float> { [root] = 1f };
                var hopCount = new Dictionary<int, int> { [root] = 0 };
                var pending = new Queue<int>();
                pending.Enqueue(root);
                while (pending.TryDequeue(out int parent))
                {
                    if (!children.TryGetValue(parent, out var childList)) continue;
                    foreach (int child in childList)
                    {
                        long routeId = tree[child].RouteId;
                        float parentSupply = supplyFromRoot[parent];
                        float hopQuality = 0f;
                        if (routesById.TryGetValue(routeId, out var route))
                            hopQuality = route.FlowRate <= 0f
                                ? 1f
                                : Mathf.Clamp(route.Capacity / route.FlowRate, 0f, 1f);
                        // Supply along a path is limited by its most overloaded hop.
                        supplyFromRoot[child] = Math.Min(parentSupply, hopQuality);
                        hopCount[child] = hopCount.GetValueOrDefault(parent) + 1;
                        pending.Enqueue(child);
                    }
                }

                foreach (var pair in Nodes)
                {
                    int index = pair.Key;
                    var installedNode = pair.Value;
                    float demand = nodeDemand.GetValueOrDefault(index);
                    // Nodes the tree does not reach deliver nothing.
                    if (!IsNodeOperational(index) || !supplyFromRoot.TryGetValue(index, out var supply)) continue;
                    float localQuality = demand <= 0f ? 1f : Mathf.Clamp(GetNodeCapacity(installedNode) / demand, 0f, 1f);
                    int hops = hopCount.GetValueOrDefault(index);
                    float routingPrecision = Mathf.Pow(
                        Math.Min(0.9995f, 0.995f + GetUpgradeLevel(NetworkUpgrade.Routing) * 0.0007f),
                        hops);
                    deliveredDemand += demand * pathWeight * localQuality * supply * routingPrecision;
                }
            }
        }

        foreach (var route in Routes)
        {
            // A route with no capacity but some flow is shown at 2.5; otherwise utilization is
            // flow over capacity, up to 9.99.
            route.Utilization = route.Capacity <= 0f
                ? route.FlowRate > 0f ? 2.5f : 0f
                : Mathf.Clamp(route.FlowRate / route.Capacity, 0f, 9.99f);
            if (IsRouteOperational(route) &&
                Nodes.TryGetValue(route.FromIndex, out var fromNode) &&
                Nodes.TryGetValue(route.ToIndex, out var toNode))
            {
                // Transit raises each end node's load to at least 82% of the route's utilization,
                // so busy routes show on their nodes.
                float transitLoad = route.Utilization * 0.82f;
                fromNode.Load = Math.Max(fromNode.Load, transitLoad);
                toNode.Load = Math.Max(toNode.Load, transitLoad);
            }
        }

        float demandMultiplier = 1f + GetUpgradeLevel(NetworkUpgrade.EdgeCompute) * 0.018f;
        DemandRate = totalDemand;
        // Edge-compute upgrades add 1.8% per level to delivered traffic, but delivery never
        // exceeds demand.
        PacketRate = Math.Min(totalDemand, deliveredDemand * demandMultiplier);
        DropPercent = totalDemand <= 1f ? 0f : Mathf.Clamp((totalDemand - PacketRate) / totalDemand * 100f, 0f, 100f);
        ActiveLinks = Routes
            .Where(IsRouteOperational)
            .OrderBy(route => route.Id)
            .Select(route => new NetworkLink(route.FromIndex, route.ToIndex, route.Utilization,
                                             route.Id, route.Kind, route.FlowRate, route.Capacity))
            .ToList();
        Coverage = Database.Count <= 0
            ? 0f
            : Mathf.Clamp(ConnectedSettlementCount / (float)Database.Count * 100f, 0f, 100f);
        // Operational nodes the last Dijkstra pass never reached count as unreachable; every pass
        // has the same graph, so the last one serves.
        int unreachableNodes = Nodes.Values.Count(node =>
            IsNodeOperational(node.SettlementIndex) &&
            !distances.ContainsKey(node.SettlementIndex));
        // Offline or unreachable nodes cost up to 45 uptime points in proportion; one bad node out
        // of ten costs 4.5.
        float fragmentationPenalty = Nodes.Count == 0
            ? 0f
            : (problems + unreachableNodes) / (float)Nodes.Count * 45f;
        // Uptime is 99.75 − 0.19 × loss − fragmentation + 0.08 per reserve level − defense threat,
        // within 0..99.99. With 5% loss and no other penalty it is 98.8.
        Uptime = Mathf.Clamp(99.75f - DropPercent * 0.19f - fragmentationPenalty +
                             GetUpgradeLevel(NetworkUpgrade.EmergencyReserve) * 0.08f -
                             (DefenseEnabled ? Defense.ThreatLevel * 0.08f : 0f), 0f, 99.99f);
        _redundancyCount = CalculateRedundancyCount();
        _networkStateSignature = GetNetworkStateSignature();
        _flowRevision++;
        // A zero time step recomputes funding without moving reputation.
        UpdateQualityAndFunding(0.0);
    }

    /// <summary>
    /// Hash of everything that changes flow: node and route levels, flags and condition to a tenth,
    /// upgrade levels and the defense revision. Advance compares it to decide whether a
    /// recalculation is due. Budget and pipeline state are not included.
    /// </summary>
    private int GetNetworkStateSignature()
    {
        var hash = new HashCode();
        foreach (var (nodeIndex, node) in Nodes)
        {
            hash.Add(nodeIndex);
            hash.Add(node.Level);
            hash.Add(node.Relay);
            hash.Add(node.EdgeCache);
            hash.Add(node.Online);
            hash.Add(Mathf.RoundToInt(node.Condition * 10f));
        }
        foreach (var route in Routes)
        {
            hash.Add(route.Id);
            hash.Add(route.Level);
            hash.Add(route.Kind);
            hash.Add(route.Online);
            hash.Add(Mathf.RoundToInt(route.Condition * 10f));
        }
        foreach (var upgrade in Upgrades)
        {
            hash.Add(upgrade.Kind);
            hash.Add(upgrade.Level);
        }
        hash.Add(Defense.Revision);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Computes a target reputation from network quality (42%) and pipeline quality (58%). Pipeline
    /// latency above 8 hours costs 0.7 points per hour, up to 24, and defense threat is subtracted.
    /// Reputation then moves toward the target.
    /// </summary>
    private void UpdateQualityAndFunding(double simulatedHours)
    {
        float network = Coverage * 0.25f + Uptime * 0.5f + (100f - DropPercent) * 0.25f;
        double pipeline = Pipeline.LegalAccuracy * 0.27 + Pipeline.TechnicalAccuracy * 0.27 +
                          (100.0 - Pipeline.CollateralRate) * 0.20 + Pipeline.SlaCompliance * 0.16 +
                          Pipeline.AverageQuality * 0.10;
        double latencyPenalty = Math.Min(24.0, Math.Max(0.0, Pipeline.TotalLatencyHours - 8.0) * 0.7);
        float target = Mathf.Clamp(network * 0.42f + (float)pipeline * 0.58f - (float)latencyPenalty -
                                     (DefenseEnabled ? Defense.ThreatLevel * 0.18f : 0f), 0f, 100f);
        if (simulatedHours > 0.0)
        {
            // Exponential smoothing with a time constant of 0.84 hours: a 0.25-hour step closes
            // about 26% of the gap.
            float reaction = (float)Math.Clamp(1.0 - Math.Exp(-simulatedHours / 0.84), 0.0, 1.0);
            Reputation = Mathf.Lerp(Reputation, target, reaction);
        }
        RecalculateFunding();
    }

    private PipelineNetworkContext GetPipelineContext() =>
        new(PacketRate, OnlineNodeCount, Coverage, Uptime, DropPercent, Reputation, IsCommissioned, false);

    /// <summary>
    /// Sets hourly funding. All parts are zero before commissioning. A mandate-scaled base amount
    /// is multiplied by a quality score. A network-scale amount comes from operational nodes and
    /// connected settlements. A pilot subsidy applies at mandate 0.
    /// </summary>
    private void RecalculateFunding()
    {
        if (!IsCommissioned)
        {
            ServiceFundingPerHour = 0.0;
            NetworkScaleFundingPerHour = 0.0;
            PilotSubsidyPerHour = 0.0;
            GrossFundingPerHour = 0.0;
            OperatingCostPerHour = 0.0;
            return;
        }
        // Base is 48,000 × 4.5^mandate × (1 + 0.08 × standards) + 7,500 per monitoring level; it
        // becomes an hourly figure after division by 24.
        double baseMonthly = 48000.0 * Math.Pow(4.5, Pipeline.MandateLevel) *
                             (1.0 + Pipeline.Standards * 0.08) +
                             GetUpgradeLevel(NetworkUpgrade.Monitoring) * 7500.0;
        double quality = 0.28 + (Reputation / 100.0) * 0.18 +
                         (Pipeline.LegalAccuracy / 100.0) * 0.14 +
                         (Pipeline.TechnicalAccuracy / 100.0) * 0.14 +
                         (Pipeline.SlaCompliance / 100.0) * 0.14 +
                         (1.0 - Pipeline.CollateralRate / 100.0) * 0.12;
        // Pipeline latency above 18 hours reduces quality by 0.006 per hour, at most 0.42; the
        // result is clamped to 0.20..1.15.
        quality -= Math.Min(0.42, Math.Max(0.0, Pipeline.TotalLatencyHours - 18.0) * 0.006);
        quality = Math.Clamp(quality, 0.20, 1.15);
        // Each operational node adds 1,500 + 10 × √population + 450 × tier; 10,000 residents at
        // tier 1 add 2,950.
        double nodeBase = Nodes.Values
            .Where(node => IsNodeOperational(node.SettlementIndex))
            .Sum(node =>
            {
                var settlement = Database.Settlements[node.SettlementIndex];
                return 1500.0 + Math.Sqrt(Math.Max(1, settlement.Population)) * 10.0 + settlement.Tier * 450.0;
            });
        // Each connected settlement adds 24 + 0.28 × √population, with the second term capped at
        // 320.
        double connectedPopulationBase = ConnectedSettlements.Sum(index =>
        {
            var settlement = Database.Settlements[index];
            return 24.0 + Math.Min(320.0, Math.Sqrt(Math.Max(1, settlement.Population)) * 0.28);
        });
        double scaleMonthly = (nodeBase + connectedPopulationBase) *
                               (1.0 + Pipeline.MandateLevel * 0.35);
        // At mandate 0 with quality 0.8 and a multiplier of 1.015, this part is 48,000 × 0.8 ×
        // 1.015 / 24 ≈ 1,624 per hour.
        double qualityFundingPerHour = Math.Max(
            0.0,
            baseMonthly * quality * RatingFundingMultiplier / 24.0);
        // Scale funding is less sensitive to quality; the 0.65 floor applies whenever quality is
        // below about 0.22.
        double scaleQuality = Math.Clamp(0.55 + quality * 0.45, 0.65, 1.10);
        NetworkScaleFundingPerHour = Math.Max(
            0.0,
            scaleMonthly * scaleQuality * RatingFundingMultiplier / 24.0);
        ServiceFundingPerHour = qualityFundingPerHour + NetworkScaleFundingPerHour;
        // The pilot subsidy falls linearly from 80 per hour at zero coverage to nothing at 20%; 5%
        // coverage gives 60.
        PilotSubsidyPerHour = Pipeline.MandateLevel == 0
            ? 80.0 * Math.Clamp(1.0 - Coverage / 20.0, 0.0, 1.0)
            : 0.0;
        GrossFundingPerHour = ServiceFundingPerHour + PilotSubsidyPerHour;
        OperatingCostPerHour = 0.0;
    }

    /// <summary>
    /// Credits net funding for a time step in whole rubles and carries the remainder. Net 1,624/h
    /// over 0.004 h plus a carried 0.7 gives 7.196: 7 is added and 0.196 carried. Truncation is
    /// toward zero, so small negative sums stay in the carry as a negative fraction.
    /// </summary>
    private void ApplyContinuousFunding(double hours)
    {
        // Clamping to ±1e15 keeps the later conversion to long in range.
        double deltaDouble = Math.Clamp(NetFundingPerHour * hours, -1e15, 1e15) + FractionalBudget;
        long delta = deltaDouble >= long.MaxValue ? long.MaxValue :
                      deltaDouble <= long.MinValue ? long.MinValue :
                      (long)Math.Truncate(deltaDouble);
        if (delta >= 0L)
        {
            Budget = SaturatingAdd(Budget, delta);
            FractionalBudget = deltaDouble - delta;
            return;
        }
        // A loss that would take the budget to zero or below sets it to zero and drops the carry.
        if ((double)Budget + delta <= 0.0)
        {
            Budget = 0L;
            FractionalBudget = 0.0;
            return;
        }
        Budget += delta;
        FractionalBudget = deltaDouble - delta;
    }

    /// <summary>
    /// Simulates the time that passed since the last save, by the real clock, one real hour per
    /// game hour. It is capped at 8 hours, or 24 or 72 with the research. It runs only pipeline,
    /// reputation, funding and objective updates in half-hour chunks. Wear, daily events, defense,
    /// growth and packet counters do not advance. Gaps under 0.03 hours and a clock earlier than
    /// the save are ignored.
    /// </summary>
    private void ApplyOfflineProgress(string lastSavedUtc)
    {
        if (string.IsNullOrWhiteSpace(lastSavedUtc) ||
            !DateTimeOffset.TryParse(lastSavedUtc, out var saved)) return;
        double elapsedHours = (DateTimeOffset.UtcNow - saved).TotalHours;
        double maximumHours = Pipeline.HasResearch(ResearchTech.FederalOrchestrator)
            ? 72.0
            : Pipeline.HasResearch(ResearchTech.PredictiveLoad) ? 24.0 : 8.0;
        double simulated = Math.Clamp(elapsedHours, 0.0, maximumHours);
        if (simulated < 0.03) return;
        double remainingHours = simulated;
        while (remainingHours > 0.0)
        {
            double chunk = Math.Min(0.5, remainingHours);
            Pipeline.Advance(chunk, GetPipelineContext());
            UpdateQualityAndFunding(chunk);
            UpdateMandateReadiness(chunk);
            UpdateObjective(chunk);
            ApplyContinuousFunding(chunk);
            remainingHours -= chunk;
        }

        // The clock moves forward by the simulated span. Setting _lastProcessedDay afterwards
        // stops Advance from running ProcessDay for days that passed offline.
        int daysAdded = (int)Math.Floor((Hour + simulated) / 24.0);
        Hour = (float)((Hour + simulated) % 24.0);
        Day += daysAdded;
        _lastProcessedDay = Day;
        AddEvent(
            $"Автономная работа: {simulated:0.#} ч",
            $"Конвейер продолжал работу: проверено {FormatFlow(Pipeline.CurrentOutputRate * simulated, "")} ед.; " +
            $"лимит автономного расчёта {maximumHours:0} ч.",
            "good");
    }

    /// <summary>
    /// Turns old-style upgrade and regulatory levels into pipeline stage levels, at most 20 per
    /// stage. For example, Backbone 3 with Monitoring 3 gives Intake 3 + 1 = 4 levels.
    /// </summary>
    private void MigrateLegacyProgressToPipeline()
    {
        var levels = new Dictionary<PipelineStageKind, int>
        {
            [PipelineStageKind.Intake] = GetUpgradeLevel(NetworkUpgrade.Backbone) + GetUpgradeLevel(NetworkUpgrade.Monitoring) / 2,
            [PipelineStageKind.LegalReview] = Math.Max(0, Regulation.GetCapacityLevel(RegulatoryCapacity.Legal) - 1),
            [PipelineStageKind.TechnicalAnalysis] = Math.Max(0, Regulation.GetCapacityLevel(RegulatoryCapacity.Technical) - 1) + GetUpgradeLevel(NetworkUpgrade.EdgeCompute) / 2,
            [PipelineStageKind.MeasurePlanning] = Math.Max(0, Regulation.GetCapacityLevel(RegulatoryCapacity.Legal) / 2),
            [PipelineStageKind.OperatorDispatch] = Math.Max(0, Regulation.GetCapacityLevel(RegulatoryCapacity.OperatorIntegration) - 1) + GetUpgradeLevel(NetworkUpgrade.Routing) / 2,
            [PipelineStageKind.Verification] = Math.Max(0, Regulation.GetCapacityLevel(RegulatoryCapacity.Monitoring) - 1),
            [PipelineStageKind.Remediation] = Math.Max(0, Regulation.GetCapacityLevel(RegulatoryCapacity.Appeals) - 1)
        };
        foreach (var (stage, levelsPurchased) in levels)
            for (int i = 0; i < Math.Min(20, levelsPurchased); i++)
                Pipeline.IncreaseStageLevel(stage);
        AddEvent("Сохранение переведено на автоматический конвейер", "Сетевые узлы, бюджет и прежние компетенции сохранены; ручные дела агрегированы в мощности стадий.", "good");
    }

    /// <summary>
    /// Raises the levels of routes and stages from saves of version 5 or lower. Routes gain 5
    /// levels (6 for non-fiber kinds), up to 50; two stage kinds gain 5 and the rest 4, up to 120.
    /// </summary>
    private void MigrateLegacyBalance()
    {
        const int routeLevelBonus = 5;
        const int pipelineLevelBonus = 4;
        const int marshalLevelBonus = 5;
        foreach (var route in Routes)
        {
            int bonus = route.Kind == RouteKind.FiberMainline ? routeLevelBonus : routeLevelBonus + 1;
            route.Level = Math.Min(50, route.Level + bonus);
        }
        foreach (var stage in Pipeline.Stages)
        {
            int bonus = stage.Kind is PipelineStageKind.LegalReview or PipelineStageKind.MeasurePlanning
                ? marshalLevelBonus
                : pipelineLevelBonus;
            stage.Level = Math.Min(120, stage.Level + bonus);
        }
        AddEvent(
            "Старый контур переведён на новую шкалу",
            "Ёмкость существующих линий и стадий пересчитана без потери накопленной производительности; " +
            "холодный старт применяется только к новой игре.",
            "good");
    }

    /// <summary>
    /// Once per game day it wears nodes and routes and may trigger a random event. With auto
    /// expansion on, automatic repairs and upgrades run, then flow is recomputed and a daily
    /// balance entry is logged and saved.
    /// </summary>
    private void ProcessDay()
    {
        float monitoring = GetUpgradeLevel(NetworkUpgrade.Monitoring);
        foreach (var node in Nodes.Values)
        {
            if (!node.Online) continue;
            // Random wear of 0.05–0.25 condition points, reduced by 9% per monitoring level up to
            // 65%. Nodes over full load lose another 0.9 per unit of excess. Nodes reaching zero
            // condition stay online.
            float wear = _rng.RandfRange(0.05f, 0.25f) * (1f - Math.Min(0.65f, monitoring * 0.09f));
            if (node.Load > 1f) wear += (node.Load - 1f) * 0.9f;
            node.Condition = Mathf.Max(0f, node.Condition - wear);
        }
        foreach (var route in Routes)
        {
            if (!route.Online) continue;
            float baseWear = RouteKindBaseWear(route.Kind);
            // Route wear is 0.09 plus 0.72 × (utilization − 0.82)^1.35 above 82%, reduced by 8.5%
            // per monitoring level up to 68%. At 120% utilization with no monitoring that is about
            // 0.285 points per day. A route reaching zero goes offline.
            float overload = route.Utilization <= 0.82f ? 0f : Mathf.Pow(route.Utilization - 0.82f, 1.35f) * 0.72f;
            float maintenance = 1f - Math.Min(0.68f, monitoring * 0.085f);
            route.Condition = Mathf.Max(0f, route.Condition - (baseWear + overload) * maintenance);
            if (route.Condition <= 0f) route.Online = false;
        }
        // Random events fire on every fourth day from day 4, and only once a loop exists to
        // reroute around failures.
        if (Day >= 3 && RedundancyCount > 0 && Day % 4 == 0) TriggerEvent();
        if (AutoExpansionEnabled)
        {
            // Repairs run before upgrades so restored routes are counted when upgrades are chosen.
            TryAutomaticRepairs();
            TryAutomaticNodeUpgrade();
            TryAutomaticRouteUpgrade();
            TryAutomaticPipelineUpgrade();
            if (Pipeline.HasResearch(ResearchTech.FederalOrchestrator)) TryAutomaticReserveBuild();
        }
        // The summary may replace the previous daily summary if that is still the latest log
        // entry.
        RecalculateRates();
        AddEvent(
            "Суточный баланс " + FormatSignedMoney(NetFundingPerHour * 24.0),
            $"Финансирование +{FormatNumber(RoundMoney(GrossFundingPerHour * 24.0))} ₽ · " +
            $"поток {FormatFlow(Pipeline.CurrentOutputRate, "/ч")} · " +
            $"сеть {Routes.Count} линий, петель {RedundancyCount}.", "neutral", suppressDuplicate: true);
        Save();
    }

    /// <summary>
    /// Adds simulated hours to the growth timer and fires up to three waves per call. If a wave
    /// adds nothing, the timer is held at 90% of the interval, so the next try comes after another
    /// tenth of an interval rather than every tick.
    /// </summary>
    private void AdvanceAutomaticDeployment(double simulatedHours)
    {
        if (!AutoExpansionEnabled || !AutoDeploymentUnlocked ||
            ConnectedSettlementCount >= Database.Count) return;
        _autoDeploymentElapsedHours += Math.Max(0.0, simulatedHours);
        int guard = 0;
        while (_autoDeploymentElapsedHours >= AutoDeploymentIntervalHours && guard++ < 3)
        {
            _autoDeploymentElapsedHours -= AutoDeploymentIntervalHours;
            int beforeNodes = Nodes.Count;
            TryAutomaticGrowthWave();
            if (Nodes.Count == beforeNodes)
            {
                _autoDeploymentElapsedHours = Math.Min(
                    _autoDeploymentElapsedHours,
                    AutoDeploymentIntervalHours * 0.9);
                return;
            }
        }
    }

    /// <summary>
    /// Picks one of five daily events at random (RandiRange includes both bounds); outcomes 4 and
    /// above give the same harmless message.
    /// </summary>
    private void TriggerEvent()
    {
        int type = _rng.RandiRange(0, 4);
        switch (type)
        {
            case 0:
                if (Routes.Any(route => route.Online))
                {
                    int reserve = GetUpgradeLevel(NetworkUpgrade.EmergencyReserve);
                    // Each reserve level gives an 11% chance, up to 70%, that the failure is
                    // caught with no damage.
                    if (_rng.Randf() < Math.Min(0.7f, reserve * 0.11f))
                    {
                        AddEvent("Сбой перехвачен до закрытия хода", "Диагностика изолировала дефект, а пакеты продолжили идти по рабочим маршрутам.", "good");
                        break;
                    }
                    // The failed route is drawn at random from the five busiest online routes.
                    var candidates = Routes.Where(route => route.Online).OrderByDescending(route => route.Utilization)
                        .Take(Math.Min(5, Routes.Count)).ToList();
                    var failed = candidates[_rng.RandiRange(0, candidates.Count - 1)];
                    float beforeFlow = PacketRate;
                    failed.Online = false;
                    failed.Condition = _rng.RandfRange(22f, 54f);
                    RebuildLinks();
                    RecalculateRates();
                    float retained = beforeFlow <= 1f ? 100f : PacketRate / beforeFlow * 100f;
                    long ratingDelta;
                    // If rerouting keeps at least 82% of flow, the audience grows by 90 + 35 per
                    // completed objective. Otherwise it shrinks by 8%, but never below 24.
                    if (retained >= 82f)
                    {
                        ratingDelta = 90L + CompletedObjectives * 35L;
                        BroadcastAudience = SaturatingAdd(BroadcastAudience, ratingDelta);
                    }
                    else
                    {
                        long before = BroadcastAudience;
                        BroadcastAudience = Math.Max(24L, (long)Math.Round(BroadcastAudience * 0.92));
                        ratingDelta = BroadcastAudience - before;
                    }
                    AddEvent($"Закрыт ход: {GetRouteName(failed)}", retained >= 82f
                        ? $"Кольцо перенаправило пакеты; сохранено {retained:0}% потока, рейтинг смены +{FormatNumber(ratingDelta)}. Линия ждёт ремонта."
                        : $"Сеть сохранила только {retained:0}% потока, рейтинг смены {FormatSignedNumber(ratingDelta)}. Нужен ремонт или новый обход.",
                        retained >= 82f ? "neutral" : "bad");
                    NoticeRaised?.Invoke(retained >= 82f ? "Пакеты ушли в обход" : "Маршрут разорван",
                        $"{GetRouteName(failed)} · сохранено {retained:0}% потока");
                }
                else
                {
                    AddEvent("Новый поток телеметрии", "Появились дополнительные пакеты из удалённых районов.", "neutral");
                }
                break;
            case 1:
                AddEvent("Сверка квитанций завершена", "Результат подтверждён; ограничивает поток стадия «" + IncrementalSimulation.GetStageShortName(Pipeline.Bottleneck.Kind) + "».", "good");
                break;
            case 2:
                AddEvent("Вечерний пакетный пик", $"Самый загруженный ход достиг {MaximumRouteUtilization * 100f:0}%: красные линии теряют пропускную способность и быстрее изнашиваются.", MaximumRouteUtilization >= 1f ? "bad" : "neutral");
                // An evening peak wears nodes by 0.6 × load and online routes by 0.75 per unit of
                // utilization above 70%.
                foreach (var node in Nodes.Values)
                    node.Condition = Mathf.Max(0f, node.Condition - node.Load * 0.6f);
                foreach (var route in Routes.Where(route => route.Online))
                    route.Condition = Mathf.Max(0f, route.Condition - Math.Max(0f, route.Utilization - 0.7f) * 0.75f);
                break;
            case 3:
                AddEvent("Контрольная выборка маршрутов", $"Проверены синтетические BGP-пути и DNS-кэши; текущая потеря телеметрии {DropPercent:0.0}%.", DropPercent > 8f ? "bad" : "good");
                break;
            default:
                AddEvent("Новый поток телеметрии", "Появились дополнительные пакеты из удалённых районов.", "neutral");
                break;
        }
    }

    /// <summary>
    /// One frontier candidate: an unconnected settlement, the operational node it would attach to,
    /// and their squared distance for sorting.
    /// </summary>
    private readonly record struct ExpansionFrontierLink(int SettlementIndex, int ParentIndex, float DistanceSquared);

    /// <summary>
    /// Lists settlements that can be connected next. A candidate is one side of a database parent
    /// link where the other side is an operational node and this side has no node, keeping the
    /// nearest such parent per candidate. If no link qualifies, it falls back to the single
    /// unconnected settlement nearest to any operational node. The result is sorted by distance,
    /// then larger population, and cached until the node count changes.
    /// </summary>
    private List<ExpansionFrontierLink> BuildExpansionFrontier()
    {
        if (!IsCommissioned || Nodes.Count == 0) return new List<ExpansionFrontierLink>();
        // The cached list is returned itself, not a copy; callers only read it.
        if (_expansionFrontierNodeCount == Nodes.Count) return _expansionFrontierCache;
        var onlineNodes = Nodes.Keys.Where(IsNodeOperational).ToArray();
        if (onlineNodes.Length == 0) return new List<ExpansionFrontierLink>();
        var byChild = new Dictionary<int, ExpansionFrontierLink>();
        var onlineSet = onlineNodes.ToHashSet();
        for (int index = 0; index < Database.Count; index++)
        {
            int parent = Database.GetParentIndex(index);
            if (parent < 0 || parent == index) continue;
            int childCandidate = -1;
            int parentCandidate = -1;
            bool childCanConnect = !Nodes.ContainsKey(index) && onlineSet.Contains(parent);
            bool parentCanConnect = !Nodes.ContainsKey(parent) && onlineSet.Contains(index);
            if (childCanConnect)
            {
                childCandidate = index;
                parentCandidate = parent;
            }
            else if (parentCanConnect)
            {
                childCandidate = parent;
                parentCandidate = index;
            }
            if (childCandidate < 0) continue;
            float distanceSquared = Database.Settlements[childCandidate].Position
                .DistanceSquaredTo(Database.Settlements[parentCandidate].Position);
            if (!byChild.TryGetValue(childCandidate, out var existing) ||
                distanceSquared < existing.DistanceSquared)
                byChild[childCandidate] = new ExpansionFrontierLink(childCandidate, parentCandidate, distanceSquared);
        }
        // The fallback scan checks every unconnected settlement against every operational node,
        // which is slow on large maps but runs only when the link scan finds nothing.
        if (byChild.Count == 0 && Nodes.Count < Database.Count)
        {
            ExpansionFrontierLink? best = null;
            foreach (int candidate in Enumerable.Range(0, Database.Count))
            {
                if (Nodes.ContainsKey(candidate)) continue;
                var candidatePosition = Database.Settlements[candidate].Position;
                foreach (int online in onlineNodes)
                {
                    float distanceSquared = candidatePosition.DistanceSquaredTo(Database.Settlements[online].Position);
                    if (best == null || distanceSquared < best.Value.DistanceSquared)
                        best = new ExpansionFrontierLink(candidate, online, distanceSquared);
                }
            }
            if (best != null) byChild[best.Value.SettlementIndex] = best.Value;
        }
        _expansionFrontierCache = byChild.Values
            .OrderBy(link => link.DistanceSquared)
            .ThenByDescending(link => Database.Settlements[link.SettlementIndex].Population)
            .ToList();
        _expansionFrontierNodeCount = Nodes.Count;
        return _expansionFrontierCache;
    }

    /// <summary>
    /// Connects a frontier settlement through its frontier parent at a distance-based price. It
    /// adds the node, marks it connected, builds the feeding route and updates defense, story, flow
    /// and objectives. The preferred parent is used only when it equals the frontier parent and is
    /// operational.
    /// </summary>
    private bool ConnectSettlement(int settlementIndex, bool automatic, int preferredParentIndex = -1)
    {
        if (settlementIndex < 0 || settlementIndex >= Database.Count || Nodes.ContainsKey(settlementIndex))
            return false;
        int parentIndex = GetExpansionParentIndex(settlementIndex);
        if (parentIndex < 0) return false;
        int supplierIndex = preferredParentIndex == parentIndex && IsNodeOperational(preferredParentIndex)
            ? preferredParentIndex
            : parentIndex;
        long cost = GetConnectionCost(settlementIndex, supplierIndex);
        if (!Spend(cost)) return false;
        Nodes[settlementIndex] = new InstalledNode { SettlementIndex = settlementIndex };
        ConnectedSettlements.Add(settlementIndex);
        Defense.SynchronizeNodes(Nodes.Keys);
        NetworkRoute? route = null;
        if (supplierIndex >= 0 && supplierIndex != settlementIndex)
        {
            route = CreateRoute(supplierIndex, settlementIndex, RouteKind.FiberMainline);
            Routes.Add(route);
        }
        var settlement = Database.Settlements[settlementIndex];
        AddEvent(automatic ? $"Автоматически подключён: {settlement.Name}" : $"Подключён узел: {settlement.Name}",
            route != null
                ? $"{GeoDatabase.KindName(settlement.Kind)} вошёл в сеть через {RouteKindName(route.Kind).ToLowerInvariant()} от узла {Database.Settlements[supplierIndex].Name}; передача пакетов запущена."
                : $"{GeoDatabase.KindName(settlement.Kind)} вошёл в сеть как первый опорный узел.", "good");
        CheckStoryMilestone(settlementIndex);
        RebuildLinks();
        RecalculateRates();
        UpdateObjective(0.0);
        Save();
        Updated?.Invoke();
        return true;
    }

    /// <summary>
    /// Connects up to a full wave of frontier settlements for free, each with a route from its
    /// parent. It works in rounds: after each round the frontier is rebuilt so new nodes can be
    /// parents in the next one. It stops when a round adds nothing.
    /// </summary>
    private void TryAutomaticGrowthWave()
    {
        if (!AutoDeploymentUnlocked) return;
        int missingCount = Database.Count - Nodes.Count;
        if (missingCount <= 0 || Nodes.Count == 0) return;
        var existingSeeds = Nodes.Keys.Where(index => IsNodeOperational(index)).ToArray();
        if (existingSeeds.Length == 0) return;
        int wave = NextAutoDeploymentWaveSize;
        int before = Nodes.Count;
        int remainingToAdd = Math.Min(wave, missingCount);
        while (remainingToAdd > 0)
        {
            var frontier = BuildExpansionFrontier()
                .Take(Math.Min(remainingToAdd, Database.Count - Nodes.Count))
                .ToArray();
            if (frontier.Length == 0) break;
            int addedThisRound = 0;
            foreach (var link in frontier)
            {
                // A parent may have gone out of service or a settlement may already have a node;
                // such entries are skipped.
                if (Nodes.ContainsKey(link.SettlementIndex) ||
                    !IsNodeOperational(link.ParentIndex)) continue;
                Nodes[link.SettlementIndex] = new InstalledNode { SettlementIndex = link.SettlementIndex };
                ConnectedSettlements.Add(link.SettlementIndex);
                Routes.Add(CreateRoute(link.ParentIndex, link.SettlementIndex,
                    RouteKind.FiberMainline));
                CheckStoryMilestone(link.SettlementIndex);
                addedThisRound++;
            }
            remainingToAdd -= addedThisRound;
            _expansionFrontierNodeCount = -1;
            if (addedThisRound == 0) break;
        }
        int addedTotal = Math.Min(wave, missingCount) - remainingToAdd;
        Defense.SynchronizeNodes(Nodes.Keys);
        RebuildLinks();
        RecalculateRates();
        // Progress is measured in quarters of all settlements. For 10,000 settlements, going from
        // 2,400 to 2,600 nodes crosses into quarter 1 and announces 25%; quarters 1 to 3 get the
        // special notice.
        int beforePercent = before * 4 / Math.Max(1, Database.Count);
        int afterPercent = Nodes.Count * 4 / Math.Max(1, Database.Count);
        if (afterPercent > beforePercent && afterPercent is >= 1 and <= 3)
        {
            int percent = afterPercent * 25;
            AddEvent(
                $"Живой контур: {percent}%",
                $"Реальной сетью соединено {FormatNumber(Nodes.Count)} из {FormatNumber(Database.Count)} населённых пунктов. Каждый импульс подключает больше точек.",
                "good");
            NoticeRaised?.Invoke(
                $"Сеть проросла на {percent}%",
                $"+{FormatNumber(Nodes.Count - before)} узл. · {FormatNumber(Nodes.Count)} / {FormatNumber(Database.Count)}");
        }
        else if (addedTotal > 0)
        {
            NoticeRaised?.Invoke(
                "Импульс автороста",
                $"+{FormatNumber(addedTotal)} реальных узл. и линий · следующий импульс через {AutoDeploymentIntervalHours:0} ч");
        }
    }

    /// <summary>
    /// Shows a one-time dialogue when the settlement whose original, not custom, name matches the
    /// check joins the network; the shown flag is saved.
    /// </summary>
    private void CheckStoryMilestone(int settlementIndex)
    {
        if (_moscowStoryShown ||
            settlementIndex < 0 ||
            settlementIndex >= Database.Count ||
            !Database.GetOriginalName(settlementIndex)
                .Equals("Москва", StringComparison.OrdinalIgnoreCase)) return;
        _moscowStoryShown = true;
        StoryDialogueRaised?.Invoke(
            "Аноним",
            "Москва... Третий Рим — мой. Великая столица пала раньше, чем мой запас лапши.",
            "МОСКВА ПОДКЛЮЧЕНА");
    }

    /// <summary>
    /// Daily automatic repair: the worst route is fixed first (offline before online, then busiest,
    /// then lowest condition), then the worst node, at most one of each. Research raises the repair
    /// threshold from 72 to 88 and lowers the cash reserve from 18,000 to 8,000. Nothing is
    /// repaired unless the budget covers the cost plus that reserve.
    /// </summary>
    private void TryAutomaticRepairs()
    {
        bool closedLoop = Pipeline.HasResearch(ResearchTech.ClosedLoopRemediation);
        float repairThreshold = closedLoop ? 88f : 72f;
        float nodeThreshold = closedLoop ? 88f : 72f;
        long reserve = Math.Max(
            closedLoop ? 8000L : 18000L,
            RoundMoney(OperatingCostPerHour * (closedLoop ? 12.0 : 24.0)));
        var route = Routes
            .Where(route => !route.Online || route.Condition < repairThreshold)
            .OrderBy(route => route.Online)
            .ThenByDescending(route => route.Utilization)
            .ThenBy(route => route.Condition).FirstOrDefault();
        if (route != null)
        {
            long cost = GetRouteRepairCost(route);
            if (Budget >= cost + reserve)
            {
                Budget -= cost;
                route.Online = true;
                route.Condition = 100f;
                AddEvent($"Автобригада открыла ход: {GetRouteName(route)}",
                    $"Линия восстановлена за {FormatNumber(cost)} ₽; защищён резерв {FormatNumber(reserve)} ₽.", "good");
                RebuildLinks();
                RecalculateRates();
            }
        }
        var node = Nodes.Values.Where(node => !node.Online || node.Condition < nodeThreshold)
            .OrderBy(node => node.Online)
            .ThenBy(node => node.Condition).FirstOrDefault();
        if (node == null) return;
        long nodeCost = GetRepairCost(node);
        if (Budget < nodeCost + reserve) return;
        Budget -= nodeCost;
        node.Online = true;
        node.Condition = 100f;
        var settlement = Database.Settlements[node.SettlementIndex];
        AddEvent($"Автобригада восстановила узел: {settlement.Name}",
            $"Оборудование восстановлено за {FormatNumber(nodeCost)} ₽; защищён резерв {FormatNumber(reserve)} ₽.", "good");
        RebuildLinks();
        RecalculateRates();
    }

    /// <summary>
    /// Upgrades the single most loaded operational node above 82% load (68% with predictive
    /// research), if the budget covers cost plus a reserve of 18,000 (10,000 with the research).
    /// </summary>
    private void TryAutomaticNodeUpgrade()
    {
        bool predictive = Pipeline.HasResearch(ResearchTech.PredictiveLoad);
        float threshold = predictive ? 0.68f : 0.82f;
        var node = Nodes.Values
            .Where(node => IsNodeOperational(node.SettlementIndex) && node.Load >= threshold)
            .OrderByDescending(node => node.Load)
            .ThenBy(GetNodeUpgradeCost)
            .FirstOrDefault();
        if (node == null) return;
        long cost = GetNodeUpgradeCost(node);
        long reserve = Math.Max(
            predictive ? 10000L : 18000L,
            RoundMoney(OperatingCostPerHour * (predictive ? 12.0 : 24.0)));
        if (Budget < cost + reserve) return;
        float beforeLoad = node.Load;
        Budget -= cost;
        node.Level++;
        node.Condition = Math.Min(100f, node.Condition + 8f);
        RebuildLinks();
        RecalculateRates();
        var settlement = Database.Settlements[node.SettlementIndex];
        AddEvent($"Автодиспетчер усилил узел: {settlement.Name}",
            $"Нагрузка достигла {beforeLoad * 100f:0}%; вложено {FormatNumber(cost)} ₽. Канал теперь уровня {node.Level}.", "good");
        UpdateObjective(0.0);
    }

    /// <summary>
    /// Same rule as the node upgrade, for the most utilized operational route; each upgrade also
    /// restores 10 condition.
    /// </summary>
    private void TryAutomaticRouteUpgrade()
    {
        bool predictive = Pipeline.HasResearch(ResearchTech.PredictiveLoad);
        float threshold = predictive ? 0.68f : 0.82f;
        var route = Routes
            .Where(route => IsRouteOperational(route) && route.Utilization >= threshold)
            .OrderByDescending(route => route.Utilization)
            .ThenBy(route => GetRouteUpgradeCost(route))
            .FirstOrDefault();
        if (route == null) return;
        long cost = GetRouteUpgradeCost(route);
        long reserve = Math.Max(
            predictive ? 10000L : 18000L,
            RoundMoney(OperatingCostPerHour * (predictive ? 12.0 : 24.0)));
        if (Budget < cost + reserve) return;
        float beforeLoad = route.Utilization;
        Budget -= cost;
        route.Level++;
        route.Condition = Math.Min(100f, route.Condition + 10f);
        RebuildLinks();
        RecalculateRates();
        AddEvent($"Автодиспетчер расширил ход: {GetRouteName(route)}",
            $"Загрузка достигла {beforeLoad * 100f:0}%; вложено {FormatNumber(cost)} ₽. Линия теперь уровня {route.Level}.", "good");
        UpdateObjective(0.0);
    }

    /// <summary>
    /// Upgrades the pipeline bottleneck when its pressure reaches 78% (68% with predictive
    /// research), or when its queue is at least max(4, half the smoothed arrival rate). The same
    /// cash reserve rule as the other automatic upgrades applies.
    /// </summary>
    private void TryAutomaticPipelineUpgrade()
    {
        var bottleneck = Pipeline.Bottleneck;
        double pressure = Pipeline.GetPressure(bottleneck);
        double threshold = Pipeline.HasResearch(ResearchTech.PredictiveLoad) ? 0.68 : 0.78;
        if (pressure < threshold && bottleneck.Queue < Math.Max(4.0, bottleneck.ArrivalRateEma * 0.5)) return;
        long cost = Pipeline.GetStageUpgradeCost(bottleneck.Kind);
        long reserve = Math.Max(
            Pipeline.HasResearch(ResearchTech.PredictiveLoad) ? 10000L : 18000L,
            RoundMoney(OperatingCostPerHour * (Pipeline.HasResearch(ResearchTech.PredictiveLoad) ? 12.0 : 24.0)));
        if (Budget < cost + reserve) return;
        Budget -= cost;
        Pipeline.IncreaseStageLevel(bottleneck.Kind);
        AddEvent($"Автодиспетчер расширил: {IncrementalSimulation.GetStageName(bottleneck.Kind)}",
            $"Загрузка достигла {pressure * 100.0:0}%; вложено {FormatNumber(cost)} ₽. Уровень стадии {bottleneck.Level}, резерв сохранён.", "good");
        UpdateObjective(0.0);
    }

    /// <summary>
    /// With the orchestrator research, builds one extra route per day until loops reach one per six
    /// nodes (at least one). It keeps 160,000 in reserve. Only pairs among the 28 busiest
    /// operational nodes are considered, at most 378 pairs.
    /// </summary>
    private void TryAutomaticReserveBuild()
    {
        int targetRedundancy = Math.Max(1, Nodes.Count / 6);
        if (RedundancyCount >= targetRedundancy || Nodes.Count < 3) return;
        long reserve = Math.Max(160000L, RoundMoney(OperatingCostPerHour * 96.0));
        if (Budget <= reserve) return;
        int bestFrom = -1;
        int bestTo = -1;
        long bestCost = 0;
        double bestRank = double.MinValue;
        int[] candidates = Nodes.Values.Where(node => IsNodeOperational(node.SettlementIndex))
            .OrderByDescending(node => node.Load)
            .ThenByDescending(node => Database.Settlements[node.SettlementIndex].Population)
            .Take(Math.Min(28, OnlineNodeCount))
            .Select(node => node.SettlementIndex)
            .ToArray();
        for (int i = 0; i < candidates.Length; i++)
        {
            for (int j = i + 1; j < candidates.Length; j++)
            {
                int from = candidates[i];
                int to = candidates[j];
                if (Routes.Any(route => SameEndpoints(route, from, to))) continue;
                long cost = GetRouteBuildCost(from, to, RouteKind.FiberMainline);
                if (cost > Budget - reserve) continue;
                float distance = Database.Settlements[from].Position.DistanceTo(Database.Settlements[to].Position);
                // Ranking favours loaded, far-apart and cheap pairs: (load sum + 0.4) × (0.65 +
                // distance) / cost.
                double rank = (Nodes[from].Load + Nodes[to].Load + 0.4) * (0.65 + distance) / Math.Max(1, cost);
                if (rank <= bestRank) continue;
                bestRank = rank;
                bestFrom = from;
                bestTo = to;
                bestCost = cost;
            }
        }
        if (bestFrom < 0) return;
        Budget -= bestCost;
        var route = CreateRoute(bestFrom, bestTo, RouteKind.FiberMainline);
        Routes.Add(route);
        RebuildLinks();
        RecalculateRates();
        AddEvent($"Оркестратор замкнул кольцо: {GetRouteName(route)}",
            $"Новая сетевая линия построена за {FormatNumber(bestCost)} ₽ и автоматически стала обходной; теперь сеть содержит {RedundancyCount} петель.", "good");
        NoticeRaised?.Invoke("Новое резервное кольцо", GetRouteName(route));
        UpdateObjective(0.0);
    }

    /// <summary>
    /// The pilot node is the first settlement found by the pilot name. If none matches, it is the
    /// settlement nearest a fixed map point. An empty database gives no nodes.
    /// </summary>
    private Dictionary<int, InstalledNode> CreatePilotNode()
    {
        var pilotIndices = Database.FindByName("Мухосранск", 1);
        int pilotIndex = pilotIndices.FirstOrDefault(-1);
        if (pilotIndex < 0)
            pilotIndex = Enumerable.Range(0, Database.Count).OrderBy(index => Database.Settlements[index].Position
                .DistanceSquaredTo(new Vector2(0.18f, 0.38f))).FirstOrDefault(-1);
        if (pilotIndex < 0) return new Dictionary<int, InstalledNode>();
        return new Dictionary<int, InstalledNode>
        {
            [pilotIndex] = new InstalledNode { SettlementIndex = pilotIndex, Level = 1, Relay = false, EdgeCache = false }
        };
    }

    /// <summary>
    /// Rebuilds an old-style starting network from a fixed list of city names, with two cities at
    /// level 2 and four with relays. If fewer than eight names resolve, the 14 most populous
    /// settlements are added without replacing existing entries.
    /// </summary>
    private Dictionary<int, InstalledNode> CreateLegacyNodes()
    {
        var result = new Dictionary<int, InstalledNode>();
        string[] legacyNames = { "Москва", "Санкт-Петербург", "Казань", "Самара", "Екатеринбург",
                                  "Тюмень", "Омск", "Новосибирск", "Красноярск", "Иркутск",
                                  "Якутск", "Хабаровск", "Владивосток" };
        foreach (string name in legacyNames)
        {
            int settlementIndex = Database.FindByName(name, 1).FirstOrDefault(-1);
            if (settlementIndex < 0 || result.ContainsKey(settlementIndex)) continue;
            result[settlementIndex] = new InstalledNode
            {
                SettlementIndex = settlementIndex,
                Level = name == "Москва" || name == "Новосибирск" ? 2 : 1,
                Relay = name == "Москва" || name == "Екатеринбург" || name == "Новосибирск" || name == "Хабаровск"
            };
        }
        if (result.Count < 8)
        {
            foreach (int index in Enumerable.Range(0, Database.Count)
                         .OrderByDescending(index => Database.Settlements[index].Population).Take(14))
                result.TryAdd(index, new InstalledNode { SettlementIndex = index });
        }
        return result;
    }

    /// <summary>
    /// Turns settlements counted as covered but lacking a node into real nodes, each with a route
    /// from the nearest existing node. They are handled nearest-to-root first, so closer ones can
    /// serve as parents for farther ones. Returns how many were converted; afterwards
    /// ConnectedSettlements equals the node keys.
    /// </summary>
    private int MigrateCoveredSettlementsToVisibleNetwork()
    {
        int[] orphans = ConnectedSettlements
            .Where(index => index >= 0 && index < Database.Count && !Nodes.ContainsKey(index))
            .ToArray();
        if (orphans.Length == 0 || Nodes.Count == 0)
        {
            ConnectedSettlements = Nodes.Keys.ToHashSet();
            return 0;
        }

        int root = Nodes.Keys
            .OrderByDescending(index => Database.Settlements[index].Tier)
            .ThenByDescending(index => Database.Settlements[index].Population)
            .First();
        var rootPosition = Database.Settlements[root].Position;
        foreach (int orphan in orphans.OrderBy(index => Database.Settlements[index].Position.DistanceSquaredTo(rootPosition)))
        {
            int parent = FindNearestNodeIndex(Database.Settlements[orphan].Position, requireOnline: false);
            if (parent < 0) continue;
            Nodes[orphan] = new InstalledNode { SettlementIndex = orphan };
            Routes.Add(CreateRoute(parent, orphan, RouteKind.FiberMainline));
        }
        ConnectedSettlements = Nodes.Keys.ToHashSet();
        return orphans.Length;
    }

    /// <summary>
    /// For a loaded network with no routes, links all nodes with a minimum spanning tree by squared
    /// distance from the root (Prim's method). Links with squared distance above 0.035 start at
    /// level 2.
    /// </summary>
    private void SeedStarterRoutes()
    {
        if (Nodes.Count < 2 || Routes.Count > 0) return;
        var nodes = Nodes.Keys.ToList();
        int root = nodes
            .OrderByDescending(index => Database.Settlements[index].Tier)
            .ThenByDescending(index => Database.Settlements[index].Population)
            .First();
        var connected = new HashSet<int> { root };
        var pending = new HashSet<int>(nodes.Where(index => index != root));
        while (pending.Count > 0)
        {
            int bestFrom = -1;
            int bestTo = -1;
            float bestDistance = float.MaxValue;
            foreach (int candidate in pending)
            {
                var candidatePosition = Database.Settlements[candidate].Position;
                foreach (int target in connected)
                {
                    float distance = candidatePosition.DistanceSquaredTo(Database.Settlements[target].Position);
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    bestFrom = candidate;
                    bestTo = target;
                }
            }
            if (bestFrom < 0) break;
            var route = CreateRoute(bestFrom, bestTo, RouteKind.FiberMainline);
            if (bestDistance > 0.035f) route.Level = 2;
            Routes.Add(route);
            connected.Add(bestFrom);
            pending.Remove(bestFrom);
        }
    }

    /// <summary>
    /// New routes are level 1, online and at full condition, with the next id.
    /// </summary>
    private NetworkRoute CreateRoute(int fromIndex, int toIndex, RouteKind kind) => new NetworkRoute
    {
        Id = _nextRouteId++,
        FromIndex = fromIndex,
        ToIndex = toIndex,
        Kind = kind,
        Level = 1,
        Online = true,
        Condition = 100f
    };

    /// <summary>
    /// Refreshes capacity, latency and the render list without recomputing flow. Utilization and
    /// flow stay at their last RecalculateRates values, so callers that need current flow call
    /// RecalculateRates next.
    /// </summary>
    private void RebuildLinks()
    {
        foreach (var route in Routes)
        {
            route.Capacity = GetRouteCapacity(route);
            route.Latency = GetRouteLatency(route);
        }
        ActiveLinks = Routes.Where(IsRouteOperational)
            .OrderBy(route => route.Id)
            .Select(route => new NetworkLink(route.FromIndex, route.ToIndex, route.Utilization,
                route.Id, route.Kind, route.FlowRate, route.Capacity))
            .ToList();
    }

    /// <summary>
    /// Nearest node by squared distance, optionally skipping non-operational ones; -1 when none
    /// qualify.
    /// </summary>
    private int FindNearestNodeIndex(Vector2 position, bool requireOnline)
    {
        int best = -1;
        float bestDistance = float.MaxValue;
        foreach (var pair in Nodes)
        {
            int index = pair.Key;
            if (requireOnline && !IsNodeOperational(index)) continue;
            float distance = position.DistanceSquaredTo(Database.Settlements[index].Position);
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            best = index;
        }
        return best;
    }

    private static bool SameEndpoints(NetworkRoute route, int fromIndex, int toIndex) =>
        (route.FromIndex == fromIndex && route.ToIndex == toIndex) ||
        (route.FromIndex == toIndex && route.ToIndex == fromIndex);

    /// <summary>
    /// Breadth-first search over operational routes, skipping one route id, to check whether two
    /// nodes are still linked without it. Equal endpoints count as linked.
    /// </summary>
    private bool AreConnectedByOperationalRoutes(int fromIndex, int toIndex, long excludedRouteId)
    {
        if (fromIndex == toIndex) return true;
        var graph = new Dictionary<int, List<int>>();
        foreach (var route in Routes)
        {
            if (route.Id == excludedRouteId || !IsRouteOperational(route)) continue;
            if (!graph.TryGetValue(route.FromIndex, out var fromNeighbors))
            {
                fromNeighbors = new List<int>();
                graph[route.FromIndex] = fromNeighbors;
            }
            if (!graph.TryGetValue(route.ToIndex, out var toNeighbors))
            {
                toNeighbors = new List<int>();
                graph[route.ToIndex] = toNeighbors;
            }
            fromNeighbors.Add(route.ToIndex);
            toNeighbors.Add(route.FromIndex);
        }
        var visited = new HashSet<int> { fromIndex };
        var pending = new Queue<int>();
        pending.Enqueue(fromIndex);
        while (pending.TryDequeue(out int current))
        {
            if (!graph.TryGetValue(current, out var neighbors)) continue;
            foreach (int neighbor in neighbors)
            {
                if (neighbor == toIndex) return true;
                if (visited.Add(neighbor)) pending.Enqueue(neighbor);
            }
        }
        return false;
    }

    /// <summary>
    /// Starts recurring objective number index, storing a progress baseline and a target for its
    /// kind that grows with the cycle. ExpandNetwork in cycle 1 (index 9) needs 3 new nodes.
    /// DeliverPackets needs 18 million, × 2.15 per cycle, so about 83 million in cycle 2.
    /// VerifiedFlow needs at least 120 + 180 per cycle and at least 1.42 × the current output + 35.
    /// </summary>
    private void BeginObjective(int index)
    {
        _objectiveIndex = Math.Max(0, index);
        _objectiveStableHours = 0.0;
        int cycle = _objectiveIndex / RecurringObjectiveCount;
        switch ((NetworkObjectiveKind)(_objectiveIndex % RecurringObjectiveCount))
        {
            case NetworkObjectiveKind.UpgradeRoute:
                _objectiveBaseline = Routes.Sum(route => route.Level) +
                                     Pipeline.Stages.Sum(stage => stage.Level);
                _objectiveTarget = 1.0 + Math.Min(2, cycle / 2);
                break;
            case NetworkObjectiveKind.CloseRing:
                _objectiveBaseline = RedundancyCount;
                _objectiveTarget = 1.0;
                break;
            case NetworkObjectiveKind.StableExpress:
                _objectiveBaseline = 0.0;
                _objectiveTarget = 24.0 + cycle * 12.0;
                break;
            case NetworkObjectiveKind.ExpandNetwork:
                _objectiveBaseline = Nodes.Count;
                _objectiveTarget = 2.0 + Math.Min(5.0, cycle);
                break;
            case NetworkObjectiveKind.VerifiedFlow:
                _objectiveBaseline = Pipeline.CurrentOutputRate;
                _objectiveTarget = Math.Max(120.0 + cycle * 180.0, Pipeline.CurrentOutputRate * 1.42 + 35.0);
                break;
            case NetworkObjectiveKind.DeliverPackets:
                _objectiveBaseline = DeliveredPackets;
                _objectiveTarget = 18_000_000.0 * Math.Pow(2.15, cycle);
                break;
        }
    }

    /// <summary>
    /// Builds the recurring-objective view: progress is measured from the stored baseline and
    /// capped at the target. The reward is 58,000 × 1.62^index, capped far below long.MaxValue:
    /// index 0 pays 58,000 and index 3 about 246,600. Before onboarding ends it returns the
    /// commissioning or onboarding view instead.
    /// </summary>
    private NetworkObjectiveSnapshot BuildObjectiveSnapshot()
    {
        if (!IsCommissioned) return BuildCommissioningObjective();
        if (!OnboardingComplete) return BuildOnboardingObjective();

        var kind = (NetworkObjectiveKind)(_objectiveIndex % RecurringObjectiveCount);
        int cycle = _objectiveIndex / RecurringObjectiveCount;
        long reward = RoundMoney(Math.Min(2_000_000_000_000_000.0,
            58000.0 * Math.Pow(1.62, _objectiveIndex)));
        double progress;
        string title;
        string description;
        string status;
        switch (kind)
        {
            case NetworkObjectiveKind.UpgradeRoute:
                progress = Math.Max(0.0, Routes.Sum(route => route.Level) +
                                          Pipeline.Stages.Sum(stage => stage.Level) - _objectiveBaseline);
                title = cycle == 0 ? "СНЯТЬ УЗКОЕ МЕСТО" : $"УСКОРЕНИЕ / ЦИКЛ {cycle + 1}";
                description = AutoExpansionEnabled
                    ? "Автодиспетчер сам вложит свободный резерв в перегруженную стадию или линию. Можно ускорить цель вручную."
                    : "Расширьте перегруженную стадию или линию.";
                status = $"{progress:0}/{_objectiveTarget:0} ур.";
                break;
            case NetworkObjectiveKind.CloseRing:
                progress = Math.Max(0.0, RedundancyCount - _objectiveBaseline);
                title = "ЗАМКНУТЬ РЕЗЕРВНОЕ КОЛЬЦО";
                description = "Соедините два уже подключённых узла дополнительной линией. Сеть сама распознает петлю и использует её как обход.";
                status = $"{progress:0}/{_objectiveTarget:0} колец";
                break;
            case NetworkObjectiveKind.StableExpress:
                progress = _objectiveStableHours;
                title = "ЗЕЛЁНЫЙ КОРИДОР";
                description = "Удерживайте потери ≤4%, загрузку линий ≤92% и работоспособность сети ≥97%.";
                status = $"{progress:0.0}/{_objectiveTarget:0} ч";
                break;
            case NetworkObjectiveKind.ExpandNetwork:
                progress = Math.Max(0.0, Nodes.Count - _objectiveBaseline);
                title = "НОВАЯ АГЛОМЕРАЦИЯ";
                description = "Подключите новые пункты: каждый получает питающую линию и добавляет спрос.";
                status = $"{progress:0}/{_objectiveTarget:0} узл.";
                break;
            case NetworkObjectiveKind.VerifiedFlow:
                progress = Pipeline.CurrentOutputRate;
                title = "ПАКЕТНЫЙ ЭКСПРЕСС";
                description = "Поднимите проверенный поток: сеть и семь стадий должны идти по одному расписанию.";
                status = $"{FormatFlow(progress, "")}/{FormatFlow(_objectiveTarget, "")} в час";
                break;
            default:
                progress = Math.Max(0.0, DeliveredPackets - _objectiveBaseline);
                title = "ФЕДЕРАЛЬНЫЙ РЕКОРД";
                description = "Доставьте заданный объём: счётчик идёт автоматически, пока сеть не простаивает.";
                status = $"{FormatFlow(progress, "")}/{FormatFlow(_objectiveTarget, "")}";
                break;
        }
        return new NetworkObjectiveSnapshot(
            kind,
            title,
            description,
            Math.Min(progress, _objectiveTarget),
            _objectiveTarget,
            reward,
            status);
    }

    /// <summary>
    /// Before commissioning nothing is checked; during onboarding the onboarding steps are checked.
    /// After onboarding the only check is victory: every settlement connected and at least one
    /// loop. Victory records the day, adds to the audience and saves, once.
    /// </summary>
    private void UpdateObjective(double simulatedHours)
    {
        if (!IsCommissioned) return;
        if (!OnboardingComplete)
        {
            EvaluateOnboardingProgress();
            return;
        }
        if (_victoryAchieved) return;

        if (ConnectedSettlementCount >= Database.Count && RedundancyCount >= 1)
        {
            _victoryAchieved = true;
            VictoryDay = Day;
            BroadcastAudience = SaturatingAdd(BroadcastAudience, 20024L);
            AddEvent(
                "Федеральный контур замкнут",
                $"Подключено {FormatNumber(ConnectedSettlementCount)} из {FormatNumber(Database.Count)} пунктов · " +
                $"{OnlineNodeCount} опорных узл. · {RedundancyCount} резервн. колец. Вся доступная карта связана; " +
                "анон может идти спать.",
                "good");
            NoticeRaised?.Invoke(
                "Вся Россия связана",
                $"Финал на {Day}-й день · {FormatNumber(ConnectedSettlementCount)} / {FormatNumber(Database.Count)} пунктов");
            Save();
            return;
        }
    }

    /// <summary>
    /// The federal goal uses coverage as its percentage progress and pays no reward.
    /// </summary>
    private NetworkObjectiveSnapshot BuildFederalObjective()
    {
        string title = _victoryAchieved ? "ФЕДЕРАЛЬНЫЙ КОНТУР ГОТОВ" : "СВЯЗАТЬ ВСЮ РОССИЮ";
        string description = _victoryAchieved
            ? $"Карта связана на {VictoryDay}-й день. Можно продолжить развивать поток и улучшать сеть."
            : $"Подключите к реальной сети каждый из {FormatNumber(Database.Count)} пунктов. Сначала вы ведёте фронт вручную, затем авторост подключает всё больше новых точек.";
        return new NetworkObjectiveSnapshot(
            NetworkObjectiveKind.ExpandNetwork,
            title,
            description,
            _victoryAchieved ? 100.0 : Math.Min(100.0, Coverage),
            100.0,
            0L,
            _victoryAchieved ? "100% · ГОТОВО" : $"{FormatNumber(ConnectedSettlementCount)} / {FormatNumber(Database.Count)}");
    }

    /// <summary>
    /// Commissioning view; the last step shows the same 10,000 reward that RunCommissioningStep
    /// pays.
    /// </summary>
    private NetworkObjectiveSnapshot BuildCommissioningObjective() => _commissioningStep switch
    {
        0 => new NetworkObjectiveSnapshot(
            NetworkObjectiveKind.Bootstrap,
            "РАЗБУДИТЬ ПИЛОТНЫЙ УЗЕЛ",
            "Откройте «Поток» и подайте первый локальный диагностический импульс.",
            0.0,
            1.0,
            0L,
            "приёмник обесточен"),
        1 => new NetworkObjectiveSnapshot(
            NetworkObjectiveKind.Bootstrap,
            "ДОЖДАТЬСЯ ПЕРВОЙ ПРОВЕРКИ",
            "Тестовая выборка сама проходит семь стадий. После двух подтверждений откроется второй тест.",
            Math.Min(2.0, Pipeline.LifetimeVerified),
            2.0,
            0L,
            $"{Math.Min(2.0, Pipeline.LifetimeVerified):0.0}/2 сигн."),
        _ => new NetworkObjectiveSnapshot(
            NetworkObjectiveKind.Bootstrap,
            "ПЕРЕДАТЬ ПИЛОТ АВТОМАТИКЕ",
            "Дождитесь шести проверенных сигналов и включите постоянный приём.",
            Math.Min(6.0, Pipeline.LifetimeVerified),
            6.0,
            10000L,
            $"{Math.Min(6.0, Pipeline.LifetimeVerified):0.0}/6 сигн.")
    };

    /// <summary>
    /// Onboarding view for the current step. Step 2 counts the highest route level minus one; with
    /// no routes the null default counts as 0.
    /// </summary>
    private NetworkObjectiveSnapshot BuildOnboardingObjective()
    {
        var definition = _onboardingStep switch
        {
            0 => (Title: "УСТРАНИТЬ ПЕРВОЕ УЗКОЕ МЕСТО",
                  Description: $"Расширьте подсвеченную стадию «{IncrementalSimulation.GetStageName(Pipeline.Bottleneck.Kind)}».",
                  Current: Pipeline.Stages.Max(stage => stage.Level),
                  Target: 1.0),
            1 => (Title: "ПРОЛОЖИТЬ ПЕРВУЮ ВЕТКУ",
                  Description: "Выберите ближайший доступный пункт на карте и подключите его. Питающая линия появится автоматически.",
                  Current: Nodes.Count,
                  Target: 2.0),
            2 => (Title: "РАЗГРУЗИТЬ ПИТАЮЩИЙ ХОД",
                  Description: "Выберите первую линию на карте и расширьте её до второго уровня.",
                  Current: Routes.DefaultIfEmpty().Max(route => route is { Level: > 0 } ? route.Level - 1 : 0),
                  Target: 1.0),
            3 => (Title: "СОБРАТЬ ТРЕУГОЛЬНИК",
                  Description: "Подключите третий узел. Это откроет проектирование собственного обходного маршрута.",
                  Current: Nodes.Count,
                  Target: 3.0),
            _ => (Title: "ЗАМКНУТЬ ПЕРВЫЙ КОНТУР",
                  Description: "Соедините два узла. Тип линии один: сначала она расширяет сеть, а после замыкания петли автоматически становится обходом.",
                  Current: RedundancyCount,
                  Target: 1.0)
        };
        long reward = OnboardingRewards[Math.Clamp(_onboardingStep, 0, OnboardingRewards.Length - 1)];
        string unit = _onboardingStep is 1 or 3 ? " узл." : _onboardingStep == 4 ? " колец" : " ур.";
        return new NetworkObjectiveSnapshot(
            NetworkObjectiveKind.Bootstrap,
            definition.Title,
            definition.Description,
            Math.Min(definition.Current, definition.Target),
            definition.Target,
            reward,
            $"{Math.Min(definition.Current, definition.Target):0}/{definition.Target:0}{unit}");
    }

    /// <summary>
    /// Completes as many onboarding steps in a row as their conditions allow, paying each reward.
    /// One call can finish several steps. When all are done it clamps Speed to 1..MaximumSpeed,
    /// which also resumes a paused game, turns on auto expansion if it was off, and starts
    /// recurring objective 0.
    /// </summary>
    private void EvaluateOnboardingProgress()
    {
        while (_onboardingStep < OnboardingRewards.Length)
        {
            bool completed = _onboardingStep switch
            {
                0 => Pipeline.Stages.Any(stage => stage.Level >= 1),
                1 => Nodes.Count >= 2,
                2 => Routes.Any(route => route.Level >= 2),
                3 => Nodes.Count >= 3,
                4 => RedundancyCount >= 1,
                _ => false
            };
            if (!completed) break;
            int finishedStage = _onboardingStep;
            long reward = OnboardingRewards[finishedStage];
            _onboardingStep++;
            Budget = SaturatingAdd(Budget, reward);
            AddEvent($"Этап развития {finishedStage + 1}/5 завершён",
                $"+{FormatNumber(reward)} ₽ на следующий участок. Карта и инструменты разворачиваются постепенно.", "good");
            NoticeRaised?.Invoke(
                _onboardingStep >= OnboardingRewards.Length ? "Первый устойчивый контур готов" : $"Развитие {_onboardingStep}/5",
                $"+{FormatNumber(reward)} ₽");
        }
        if (OnboardingComplete)
        {
            Speed = Math.Min(Math.Max(1, Speed), MaximumSpeed);
            if (!AutoExpansionEnabled)
            {
                AutoExpansionEnabled = true;
                AddEvent(
                    "Базовый автодиспетчер запущен",
                    "Каждые игровые сутки он чинит и усиливает уже построенную инфраструктуру. Новые узлы остаются под ручным управлением до отдельного исследования.",
                    "good");
                NoticeRaised?.Invoke("Инкрементальный режим активен", "Поток, финансирование, ремонт и усиление мощности работают автоматически; сеть расширяете вы.");
            }
            BeginObjective(0);
        }
    }

    /// <summary>
    /// Distance to the nearest node, never more than 0.25, even when there are no nodes.
    /// </summary>
    private float DistanceToNearestConnected(Vector2 position)
    {
        float best = 0.25f;
        foreach (int index in Nodes.Keys)
            best = Math.Min(best, position.DistanceTo(Database.Settlements[index].Position));
        return best;
    }

    /// <summary>
    /// Takes the amount only when the budget covers it; otherwise it shows how much is needed and
    /// changes nothing.
    /// </summary>
    private bool Spend(long amount)
    {
        if (Budget < amount)
        {
            NoticeRaised?.Invoke("Недостаточно бюджета", $"Нужно {FormatNumber(amount)} ₽.");
            return false;
        }
        Budget -= amount;
        return true;
    }

    /// <summary>
    /// Appends a log entry stamped with the day and time as hours:minutes. With suppressDuplicate,
    /// a previous entry titled as a daily summary is removed first, so consecutive daily summaries
    /// replace each other. The log keeps only the newest 40 entries.
    /// </summary>
    private void AddEvent(string title, string body, string tone, bool suppressDuplicate = false)
    {
        if (suppressDuplicate && (Events.LastOrDefault()?.Title.StartsWith("Плановое финансирование", StringComparison.Ordinal) == true ||
                                  Events.LastOrDefault()?.Title.StartsWith("Суточный лимит", StringComparison.Ordinal) == true ||
                                  Events.LastOrDefault()?.Title.StartsWith("Суточный баланс", StringComparison.Ordinal) == true))
            Events.RemoveAt(Events.Count - 1);

        Events.Add(new NetworkEvent
        {
            Day = Day,
            Time = $"{(int)Hour:00}:{(int)((Hour % 1f) * 60):00}",
            Title = title,
            Body = body,
            Tone = tone
        });
        if (Events.Count > 40) Events.RemoveRange(0, Events.Count - 40);
    }

    /// <summary>
    /// Child tones are reduced to good, bad or neutral; "warning" counts as bad.
    /// </summary>
    private void OnRegulatoryEvent(string title, string body, string tone)
    {
        if (_suppressRegulatoryEvents) return;
        AddEvent(title, body, tone switch { "good" => "good", "bad" or "warning" => "bad", _ => "neutral" }, false);
    }

    /// <summary>
    /// Pipeline events also raise Updated, since they can arrive outside an Advance tick.
    /// </summary>
    private void OnPipelineEvent(string title, string body, string tone)
    {
        AddEvent(title, body, tone switch { "good" => "good", "bad" or "warning" => "bad", _ => "neutral" }, false);
        Updated?.Invoke();
    }

    /// <summary>
    /// Bad defense events also raise a notice.
    /// </summary>
    private void OnDefenseEvent(string title, string body, string tone)
    {
        string mapped = tone switch { "good" => "good", "bad" or "warning" => "bad", _ => "neutral" };
        AddEvent(title, body, mapped, false);
        if (mapped == "bad") NoticeRaised?.Invoke(title, body);
    }

    /// <summary>
    /// A positive reward is credited; either way the incident-closed notice is shown.
    /// </summary>
    private void OnDefenseReward(long reward, string message)
    {
        if (reward > 0L) Budget = SaturatingAdd(Budget, reward);
        AddEvent(reward > 0L ? "Премия центра обороны" : "Учения завершены", message,
            reward > 0L ? "good" : "neutral");
        NoticeRaised?.Invoke("Инцидент локализован", message);
    }

    /// <summary>
    /// Recognises defense-themed entries by case-insensitive keywords in the title or body; Load
    /// uses it to clear them when defense is off.
    /// </summary>
    private static bool IsDefenseEvent(NetworkEvent item)
    {
        string text = item.Title + " " + item.Body;
        string[] markers =
        {
            "МЕТЕЛЬ", "зараж", "черв", "песочниц", "контрсигнат", "центр обороны",
            "защитный контур", "изолирован узел", "очистка начата", "узел очищен"
        };
        return markers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rounds the absolute value through RoundMoney, so amounts below 100 show as 100, and prefixes
    /// a plus or a minus sign.
    /// </summary>
    private static string FormatSignedMoney(double value)
    {
        long rounded = RoundMoney(Math.Abs(value));
        return (value >= 0 ? "+" : "−") + FormatNumber(rounded) + " ₽";
    }

    private static string FormatSignedNumber(long value)
    {
        string sign = value >= 0 ? "+" : "−";
        // Math.Abs throws on long.MinValue, so that value is shown as long.MaxValue.
        long magnitude = value == long.MinValue ? long.MaxValue : Math.Abs(value);
        return sign + FormatNumber(magnitude);
    }

    /// <summary>
    /// Adds without overflow: results past the range stop at long.MaxValue or long.MinValue. For
    /// example, long.MaxValue − 5 plus 10 gives long.MaxValue.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
    {
        if (right > 0 && left > long.MaxValue - right) return long.MaxValue;
        if (right < 0 && left < long.MinValue - right) return long.MinValue;
        return left + right;
    }

    /// <summary>
    /// Rounds to the nearest 100 with banker's rounding at the midpoint and never returns less than
    /// 100. 15,449 becomes 15,400; 15,450 also becomes 15,400 (154.5 → 154); 15,550 becomes 15,600;
    /// zero or negative inputs become 100.
    /// </summary>
    private static long RoundMoney(double value)
    {
        return Math.Max(100L, (long)Math.Round(value / 100.0) * 100L);
    }

}
