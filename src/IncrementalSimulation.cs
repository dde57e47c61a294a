/*
 * Runs an incremental-game pipeline in which signals enter the first stage's queue and Advance
 * drains every stage by its capacity, splitting the flow into rejected items, items passed
 * downstream, verification failures sent to remediation, and finished output. Finished output
 * becomes spendable validated data. Money and data costs gate stage levels, automation tiers and
 * research, and verified volume with average quality gates mandate levels. An audit wipes most
 * progress in exchange for permanent standards that raise capacity. A seeded incident director
 * adds timed choices whose resolution applies temporary capacity, input and quality modifiers.
 * StartNew or ImportSave must fill Stages first, because Advance does nothing unless the stage
 * count matches BaseCapacities.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnonymousNet;

public sealed class IncrementalSimulation
{
    /// <summary>
    /// Added to RevisionVerified before the threshold test, so a total that drifts half a unit
    /// short through floating-point accumulation still counts as reaching the next mandate.
    /// </summary>
    private const double MandateCheckTolerance = .5;
    /// <summary>
    /// Slack in percentage points on AverageQuality. At level 0 the next mandate needs quality 68,
    /// so 67.95 passes.
    /// </summary>
    private const double MandateQualityTolerance = .05;
    /// <summary>
    /// The fixed seed makes the incident sequence repeat for a new instance. StartNew and
    /// ImportSave do not reseed it, so the sequence continues across restarts within one instance.
    /// </summary>
    private readonly Random _random = new(19278);

    /// <summary>
    /// Raised with a heading, a message and a tone tag. The tags used in this class are "good",
    /// "neutral" and "bad".
    /// </summary>
    public event Action<string, string, string>? EventRaised;

    public List<PipelineStageState> Stages { get; private set; } = new();
    public HashSet<ResearchTech> Research { get; private set; } = new();
    public PolicyProfile Policy { get; private set; } = PolicyProfile.Balanced;
    public QueueDiscipline Discipline { get; private set; } = QueueDiscipline.Fair;
    public PipelineIncident? ActiveIncident { get; private set; }

    /// <summary>
    /// Spendable currency earned from verified output and consumed by automation, research and
    /// SpendValidatedData.
    /// </summary>
    public double ValidatedData { get; private set; }
    public double LifetimeSignals { get; private set; }
    public double LifetimeVerified { get; private set; }
    /// <summary>
    /// Verified output since the last audit. PerformAudit zeroes it, while LifetimeVerified keeps
    /// growing. Both mandate progress and audit eligibility read this value.
    /// </summary>
    public double RevisionVerified { get; private set; }
    public double LifetimeDismissed { get; private set; }
    public double LifetimeCorrected { get; private set; }
    public double LifetimeCollateral { get; private set; }
    /// <summary>
    /// Smoothed items per hour offered to intake before the intake cap. Advance compares it with
    /// the accepted rate to measure turned-away input.
    /// </summary>
    public double CurrentInputRate { get; private set; }
    public double CurrentOutputRate { get; private set; }
    public double TotalQueue => Stages.Sum(value => value.Queue);
    /// <summary>
    /// Sum of each stage's estimated queue wait, so a backlog anywhere adds to latency even when no
    /// single stage is far behind.
    /// </summary>
    public double TotalLatencyHours => Stages.Sum(GetWaitingHours);
    /// <summary>
    /// Stage quality is stored as a 0–1 fraction, and this reports the mean as a percentage. An
    /// empty pipeline reads 0.
    /// </summary>
    public double AverageQuality => Stages.Count == 0 ? 0d : Stages.Average(value => value.Quality) * 100d;
    public PipelineStageState Bottleneck
    {
        get
        {
            if (Stages.Count == 0) throw new InvalidOperationException("Pipeline has no stages.");
            var best = Stages[0]; var pressure = GetPressure(best);
            // Replaces the current best only when a score is strictly greater, so on equal
            // pressure the earlier stage in pipeline order wins.
            for (var index = 1; index < Stages.Count; index++) { var candidate = Stages[index]; var score = GetPressure(candidate); if (!(score <= pressure)) { best = candidate; pressure = score; } }
            return best;
        }
    }

    // 0 pilot, 1 inter-regional, 2 federal, 3 distributed, 4 predictive, 5 limit.
    public int MandateLevel { get; private set; }
    /// <summary>
    /// The clamp keeps the name lookup in range even if MandateLevel was set past the table.
    /// </summary>
    public string MandateName => MandateNames[Math.Clamp(MandateLevel, 0, MandateNames.Length - 1)];
    /// <summary>
    /// These initial values apply only before StartNew, which sets slightly different ones.
    /// ImportSave uses these same numbers as fallbacks for non-finite saved values.
    /// </summary>
    public double LegalAccuracy { get; private set; } = 74d;
    public double TechnicalAccuracy { get; private set; } = 71d;
    public double CollateralRate { get; private set; } = 3.5d;
    public double SlaCompliance { get; private set; } = 92d;
    /// <summary>
    /// The top level is the last index of MandateThresholds, so no advance is possible there.
    /// Otherwise both the volume threshold and the quality requirement of the next level must be
    /// met within their tolerances.
    /// </summary>
    public bool CanAdvanceMandate => MandateLevel < MandateThresholds.Length - 1 &&
        RevisionVerified + MandateCheckTolerance >= MandateThresholds[MandateLevel + 1] &&
        AverageQuality + MandateQualityTolerance >= GetMandateQualityRequirement(MandateLevel + 1);
    /// <summary>
    /// Reports 0 at the top level, where there is no next threshold.
    /// </summary>
    public double NextMandateRequirement => MandateLevel < MandateThresholds.Length - 1 ? MandateThresholds[MandateLevel + 1] : 0d;
    public double NextMandateQuality => MandateLevel < MandateThresholds.Length - 1 ? GetMandateQualityRequirement(MandateLevel + 1) : 0d;

    /// <summary>
    /// Every condition must hold at once: mandate 3 or higher, at least 500 000 verified since the
    /// last audit, average quality 82 or more, and total queue wait of no more than 12 hours.
    /// </summary>
    public bool CanAudit => MandateLevel >= 3 && RevisionVerified >= 500_000d && AverageQuality >= 82d && TotalLatencyHours <= 12d;
    /// <summary>
    /// Permanent bonus that survives audits. Each point adds 15% to capacity in both GetCapacity
    /// and GetNominalCapacity.
    /// </summary>
    public int Standards { get; private set; }

    public void StartNew()
    {
        // One stage is built per enum value in value order, so list position equals (int)Kind.
        // GetStage and the BaseCapacities lookups rely on this.
        Stages = Enum.GetValues<PipelineStageKind>().Select(kind => new PipelineStageState { Kind = kind, Queue = 0d, Quality = .70d }).ToList();
        Research = new HashSet<ResearchTech>(); Policy = PolicyProfile.Balanced; Discipline = QueueDiscipline.Fair; ActiveIncident = null;
        ValidatedData = 0d; LifetimeSignals = 0d; LifetimeVerified = 0d; RevisionVerified = 0d; LifetimeDismissed = 0d; LifetimeCorrected = 0d; LifetimeCollateral = 0d; CurrentInputRate = 0d; CurrentOutputRate = 0d;
        LegalAccuracy = 72d; TechnicalAccuracy = 70d; CollateralRate = 2.5d; SlaCompliance = 95d; MandateLevel = 0; Standards = 0;
        // The first incident cannot appear before 52 simulated hours, and also waits for 500
        // lifetime verified items (see UpdateIncidentDirector).
        _nextIncidentId = 1; _simulationTime = 0d; _nextIncidentAt = 52d; ClearTemporaryEffect();
    }

    public void Advance(double hours, PipelineNetworkContext context)
    {
        if (hours <= 0d || Stages.Count != BaseCapacities.Length) return;
        // A single call simulates at most 6 hours; a longer span is cut off, not split. The
        // temporary-effect countdown runs before the incident director, so an effect applied
        // during this call is still in force for the rest of it.
        hours = Math.Clamp(hours, 0d, 6d); _simulationTime += hours; UpdateTemporaryEffect(hours); UpdateIncidentDirector(context.IncidentsEnabled);
        // Load multiplier made of a 24-hour wave of ±12% and a 73-hour wave of ±4%, so input
        // swings between 0.84 and 1.16 of its base.
        var daily = 1d + Math.Sin(_simulationTime / 24d * Math.PI * 2d - 1.10d) * .12d + Math.Sin(_simulationTime / 73d * Math.PI * 2d) * .04d;
        var policyInput = Policy == PolicyProfile.Precise ? .84d : Policy == PolicyProfile.Responsive ? 1.18d : 1d;
        var intakeCapacity = GetCapacity(Stages[0], context);
            // Base rate of 2 per hour plus contributions from packet rate (square root, so it
            // grows slowly), online nodes and coverage, scaled by mandate, policy, daily wave and
            // effect. For example, PacketRate 10 000 gives 6, 4 nodes give 6 and coverage 20 gives
            // 3; adding the base 2 yields 17 per hour at level 0 under Balanced.
            var inputRate = context.PassiveIntakeEnabled
                ? (2d + Math.Sqrt(Math.Max(0f, context.PacketRate)) * .06d + context.OnlineNodes * 1.5d + context.Coverage * .15d) * MandateInputMultipliers[Math.Clamp(MandateLevel, 0, MandateInputMultipliers.Length - 1)] * policyInput * daily * _effectInputModifier
                : 0d;
        // Smoothing with a 2.5-hour time constant makes the intake rate ramp toward a new context
        // instead of jumping.
        CurrentInputRate = Smooth(CurrentInputRate, Math.Max(0d, inputRate), hours, 2.5d);
        // Intake accepts at most 118% of its own capacity. Anything above that is never queued,
        // and it shows up only as input risk in the SLA calculation.
        var effectiveInput = Math.Min(CurrentInputRate, intakeCapacity * 1.18d);
        var accepted = effectiveInput * hours;
        Stages[0].Queue = SafeAdd(Stages[0].Queue, accepted);
        LifetimeSignals = SafeAdd(LifetimeSignals, accepted);
        TrackArrival(Stages[0], effectiveInput, hours);

        // Process downstream stages first.
        double rejected = 0d, corrected = 0d, output = 0d;
        // Running from the last stage back to the first means work moved into stage i+1 lands in a
        // queue that was already drained this tick. Each item therefore advances at most one stage
        // per Advance call. A forward loop would let a burst pass through the whole pipeline in
        // one step.
        for (var index = Stages.Count - 1; index >= 0; index--)
        {
            var stage = Stages[index];
            var capacity = GetCapacity(stage, context);
            var released = Math.Min(stage.Queue, capacity * hours);
            // An idle stage still records a zero processed rate and refreshes its quality, so its
            // rate average decays and its quality follows the current context.
            if (released <= 0d) { TrackProcessed(stage, 0d, hours); UpdateStageQuality(stage, context, capacity, hours); continue; }
            stage.Queue = Math.Max(0d, stage.Queue - released);
            stage.ProcessedLifetime = SafeAdd(stage.ProcessedLifetime, released);
            // The processed-rate average is updated before quality, and quality reads the arrival
            // average against this tick's capacity.
            TrackProcessed(stage, released / hours, hours); UpdateStageQuality(stage, context, capacity, hours);
            switch (stage.Kind)
            {
                case PipelineStageKind.Intake:
                {
                    // Intake discards 16% under Precise, 7% under Responsive and 11% otherwise.
                    // Discarded items count as dismissed.
                    var lost = released * (Policy == PolicyProfile.Precise ? .16d : Policy == PolicyProfile.Responsive ? .07d : .11d); rejected += lost; MoveToStage(index + 1, released - lost, hours); break;
                }
                case PipelineStageKind.LegalReview:
                {
                    // Legal review discards a larger share than intake: 24%, 13% or 19% by the
                    // same policy order.
                    var unsupported = released * (Policy == PolicyProfile.Precise ? .24d : Policy == PolicyProfile.Responsive ? .13d : .19d); rejected += unsupported; MoveToStage(index + 1, released - unsupported, hours); break;
                }
                case PipelineStageKind.Verification:
                {
                    // Failure share rises as stage quality drops and as the collateral rate rises,
                    // clamped to 2–26%. With quality 0.80 and collateral 3.5 it is 0.035 + 0.042 +
                    // 0.0112 ≈ 8.8%, sent to Remediation. The rest counts as output.
                    var failure = Math.Clamp(.035d + (1d - stage.Quality) * .21d + CollateralRate / 100d * .32d, .02d, .26d);
                    var failed = released * failure; var passed = released - failed; MoveToStage(index + 1, failed, hours); output += passed; break;
                }
                case PipelineStageKind.Remediation:
                {
                    // Everything remediation releases counts both as corrected and as output, so
                    // items that fail verification still finish one stage later.
                    corrected += released; output += released; break;
                }
                default:
                    // The stages with no case here pass their whole release forward unchanged.
                    MoveToStage(index + 1, released, hours); break;
            }
        }
        LifetimeDismissed = SafeAdd(LifetimeDismissed, rejected);
        LifetimeCorrected = SafeAdd(LifetimeCorrected, corrected);
        LifetimeVerified = SafeAdd(LifetimeVerified, output);
        // The same output feeds both the lifetime total and the since-audit total.
        RevisionVerified = SafeAdd(RevisionVerified, output);
        var outputRate = output / hours;
        CurrentOutputRate = Smooth(CurrentOutputRate, outputRate, hours, 3d);
        // Conversion of 28% to 60% of output, depending on average quality, plus 20% with
        // DistributedVerification. For example, 100 output at quality 75 gives 100 × 0.52 = 52, or
        // 62.4 with the research.
        var validated = output * (.28d + AverageQuality / 100d * .32d) * (HasResearch(ResearchTech.DistributedVerification) ? 1.20d : 1d);
        ValidatedData = SafeAdd(ValidatedData, validated);
        // Takes the capped intake rate rather than the raw offered rate, which is how the SLA sees
        // turned-away input.
        UpdateOutcomeMetrics(context, effectiveInput, output, hours);
    }

    /// <summary>
    /// Capacity in items per hour is a product of the stage's base capacity, 1.55 raised to its
    /// level (capped at 120), the automation multiplier, a network term, standards, discipline,
    /// policy, research and the temporary effect. The network term only moves capacity between
    /// 0.776 and 1. For example, uptime 90 with 10% drop gives 0.81, so the ops factor is 0.72 +
    /// 0.81 × 0.28 ≈ 0.947.
    /// </summary>
    public double GetCapacity(PipelineStageState stage, PipelineNetworkContext context)
    {
        var kindIndex = (int)stage.Kind;
        var level = Math.Pow(1.55d, Math.Clamp(stage.Level, 0, 120));
        var automation = AutomationMultipliers[Math.Clamp(stage.AutomationTier, 0, AutomationMultipliers.Length - 1)];
        var networkFactor = Math.Clamp(context.Uptime / 100d * (1d - context.DropPercent / 100d), .20d, 1d);
        var opsFactor = .72d + networkFactor * .28d;
        var standardsFactor = 1d + Standards * .15d;
        var disciplineFactor = Discipline == QueueDiscipline.Priority ? 1.06d : Discipline == QueueDiscipline.Batch ? 1.18d : 1d;
        var policyFactor = Policy == PolicyProfile.Precise ? .94d : Policy == PolicyProfile.Responsive ? 1.10d : 1d;
        var research = GetResearchCapacityMultiplier(stage.Kind, context);
        return BaseCapacities[kindIndex] * level * automation * opsFactor * standardsFactor * disciplineFactor * policyFactor * research * _effectCapacityModifier;
    }

    /// <summary>
    /// Cost grows by 1.72 per level (capped at 80) and by 90% per automation tier, then rounds up
    /// to the next 500. Intake at level 2 and tier 1 costs 6000 × 2.9584 × 1.9 ≈ 33 725.76, which
    /// rounds to 34 000.
    /// </summary>
    public long GetStageUpgradeCost(PipelineStageKind kind)
    {
        var stage = GetStage(kind);
        return RoundMoney(BaseUpgradeCosts[(int)kind] * Math.Pow(1.72d, Math.Clamp(stage.Level, 0, 80)) * (1d + stage.AutomationTier * .9d));
    }

    /// <summary>
    /// Charges nothing and checks no limit; the cost from GetStageUpgradeCost is not deducted here.
    /// Capacity stops growing past level 120 and the cost past level 80 because those formulas
    /// clamp the level.
    /// </summary>
    public void IncreaseStageLevel(PipelineStageKind kind) => GetStage(kind).Level++;
    public long GetAutomationMoneyCost(PipelineStageKind kind)
    {
        var stage = GetStage(kind);
        // Multiplies by 8 per tier from a base that rises 1 000 per stage index, and is zero at
        // the top tier. LegalReview at tier 1 costs 9 000 × 8 = 72 000.
        return stage.AutomationTier >= AutomationMultipliers.Length - 1 ? 0L : RoundMoney((8_000d + (int)kind * 1_000d) * Math.Pow(8d, stage.AutomationTier));
    }
    public double GetAutomationDataCost(PipelineStageKind kind)
    {
        var stage = GetStage(kind);
        // Multiplies by 10 per tier. Verification (index 5) at tier 2 costs 110 × 100 = 11 000
        // data. It is zero at the top tier.
        return stage.AutomationTier >= AutomationMultipliers.Length - 1 ? 0d : Math.Round((60d + (int)kind * 10d) * Math.Pow(10d, stage.AutomationTier));
    }
    public bool IncreaseAutomation(PipelineStageKind kind)
    {
        var stage = GetStage(kind); if (stage.AutomationTier >= AutomationMultipliers.Length - 1) return false;
        // The 0.0001 slack accepts a balance a hair below the cost, so rounding in the balance
        // does not block a purchase.
        var cost = GetAutomationDataCost(kind); if (ValidatedData + .0001d < cost) return false;
        // Only the data cost is deducted here. The money cost from GetAutomationMoneyCost is not
        // charged by this method.
        ValidatedData -= cost; stage.AutomationTier++; EventRaised?.Invoke("Автоматизация: " + GetStageName(kind), "Открыт контур " + GetAutomationTierName(stage.AutomationTier) + "; мощность стадии выросла кратно.", "good"); return true;
    }

    public void SetPolicy(PolicyProfile policy)
    {
        // Ignores undefined values and repeats, so the event fires only when the policy actually
        // changes.
        if (!Enum.IsDefined(policy) || Policy == policy) return; Policy = policy; EventRaised?.Invoke("Политика: " + GetPolicyName(policy), GetPolicyDescription(policy), "neutral");
    }

    public void SetDiscipline(QueueDiscipline discipline)
    {
        if (!Enum.IsDefined(discipline) || Discipline == discipline) return; Discipline = discipline; EventRaised?.Invoke("Диспетчеризация: " + GetDisciplineName(discipline), GetDisciplineDescription(discipline), "neutral");
    }

    public bool HasResearch(ResearchTech tech) => Research.Contains(tech);
    public bool SpendValidatedData(double amount)
    {
        // Rejects NaN, infinities and negative amounts, and uses the same 0.0001 slack as
        // IncreaseAutomation. The Max below keeps the balance from dropping under zero when that
        // slack is used.
        if (!double.IsFinite(amount) || amount < 0d || ValidatedData + .0001d < amount) return false;
        ValidatedData = Math.Max(0d, ValidatedData - amount);
        return true;
    }
    /// <summary>
    /// Unknown values cost double.MaxValue, so CanResearch always refuses them.
    /// </summary>
    public double GetResearchCost(ResearchTech tech) => tech switch
    {
        ResearchTech.ElectronicRegistry => 250d, ResearchTech.LegalTemplates => 600d, ResearchTech.TransportClassifier => 900d,
        ResearchTech.OperatorGateway => 1_500d, ResearchTech.DistributedVerification => 2_500d, ResearchTech.ClosedLoopRemediation => 4_000d,
        ResearchTech.RegionalAutodeploy => 1_500d, ResearchTech.PredictiveLoad => 14_000d, ResearchTech.FederalOrchestrator => 40_000d, _ => double.MaxValue
    };
    /// <summary>
    /// Prerequisites form a tree. ElectronicRegistry opens LegalTemplates and TransportClassifier.
    /// LegalTemplates leads to OperatorGateway and then RegionalAutodeploy. TransportClassifier
    /// leads through DistributedVerification, ClosedLoopRemediation and PredictiveLoad to
    /// FederalOrchestrator, which also needs mandate 3. Unlike the automation check, this balance
    /// test has no tolerance.
    /// </summary>
    public bool CanResearch(ResearchTech tech)
    {
        if (Research.Contains(tech) || ValidatedData < GetResearchCost(tech)) return false;
        return tech switch
        {
            ResearchTech.LegalTemplates => HasResearch(ResearchTech.ElectronicRegistry),
            ResearchTech.TransportClassifier => HasResearch(ResearchTech.ElectronicRegistry),
            ResearchTech.OperatorGateway => HasResearch(ResearchTech.LegalTemplates),
            ResearchTech.DistributedVerification => HasResearch(ResearchTech.TransportClassifier),
            ResearchTech.ClosedLoopRemediation => HasResearch(ResearchTech.DistributedVerification),
            ResearchTech.RegionalAutodeploy => HasResearch(ResearchTech.OperatorGateway),
            ResearchTech.PredictiveLoad => HasResearch(ResearchTech.ClosedLoopRemediation),
            ResearchTech.FederalOrchestrator => HasResearch(ResearchTech.PredictiveLoad) && MandateLevel >= 3,
            _ => true
        };
    }
    public bool BuyResearch(ResearchTech tech)
    {
        // CanResearch has already checked ownership, prerequisites and balance, so the subtraction
        // cannot take the balance below the cost.
        if (!CanResearch(tech)) return false; ValidatedData -= GetResearchCost(tech); Research.Add(tech); EventRaised?.Invoke("Исследование: " + GetResearchName(tech), GetResearchDescription(tech), "good"); return true;
    }
    /// <summary>
    /// Display names keyed by stage kind; an unknown kind gets a generic label.
    /// </summary>
    public static string GetStageName(PipelineStageKind kind) => kind switch
    {
        PipelineStageKind.Intake => "Приём сигналов", PipelineStageKind.LegalReview => "Правовая валидация",
        PipelineStageKind.TechnicalAnalysis => "Технический анализ", PipelineStageKind.MeasurePlanning => "Планирование меры",
        PipelineStageKind.OperatorDispatch => "Доставка операторам", PipelineStageKind.Verification => "Независимая проверка",
        PipelineStageKind.Remediation => "Коррекция последствий", _ => "Стадия"
    };
    public static string GetStageShortName(PipelineStageKind kind) => kind switch
    {
        PipelineStageKind.Intake => "приём", PipelineStageKind.LegalReview => "право", PipelineStageKind.TechnicalAnalysis => "анализ",
        PipelineStageKind.MeasurePlanning => "план", PipelineStageKind.OperatorDispatch => "операторы", PipelineStageKind.Verification => "проверка",
        PipelineStageKind.Remediation => "коррекция", _ => "стадия"
    };
    public static string GetStageDescription(PipelineStageKind kind) => kind switch
    {
        PipelineStageKind.Intake => "Нормализует телеметрию, объединяет дубликаты и отбрасывает шум.",
        PipelineStageKind.LegalReview => "Проверяет основание и безопасно закрывает неподтверждённый поток.",
        PipelineStageKind.TechnicalAnalysis => "Классифицирует синтетические DNS, HTTP, TLS/QUIC и маршрутные признаки.",
        PipelineStageKind.MeasurePlanning => "Выбирает соразмерный вариант по политике, точности и ожидаемому риску.",
        PipelineStageKind.OperatorDispatch => "Передаёт задания операторам сети.",
        PipelineStageKind.Verification => "Независимо измеряет достижение цели и побочный эффект.",
        PipelineStageKind.Remediation => "Автоматически откатывает неточный результат и восстанавливает работоспособность сети.",
        _ => ""
    };
    /// <summary>
    /// Automation tiers run 0 to 5 (six multipliers), and tier 5 takes the default name.
    /// </summary>
    public static string GetAutomationTierName(int tier) => tier switch
    {
        0 => "рабочие места", 1 => "шаблоны", 2 => "региональный кластер", 3 => "замкнутый контур",
        4 => "федеральная оркестрация", _ => "прогнозный контур"
    };
    public static string GetPolicyName(PolicyProfile value) => value switch { PolicyProfile.Precise => "Осторожная", PolicyProfile.Responsive => "Оперативная", _ => "Сбалансированная" };
    public static string GetPolicyDescription(PolicyProfile value) => value switch
    {
        PolicyProfile.Precise => "Меньше входящего потока и пропускной способности, зато выше точность и ниже побочный эффект.",
        PolicyProfile.Responsive => "Больше входа и мощности, но перегрузка сильнее влияет на ошибки и последующую коррекцию.",
        _ => "Равновесие между сроком, точностью и шириной наблюдаемого потока."
    };
    public static string GetDisciplineName(QueueDiscipline value) => value switch { QueueDiscipline.Priority => "Приоритет SLA", QueueDiscipline.Batch => "Пакетная", _ => "Справедливая" };
    public static string GetDisciplineDescription(QueueDiscipline value) => value switch
    {
        QueueDiscipline.Priority => "Срочная полоса ускоряется, но обычный поток получает меньше внимания.",
        QueueDiscipline.Batch => "Похожие записи объединяются: выше throughput, ниже точность и больше задержка батча.",
        _ => "Мощность равномерно распределена; ни один класс потока не голодает."
    };
    public static string GetResearchName(ResearchTech tech) => tech switch
    {
        ResearchTech.ElectronicRegistry => "Электронный реестр", ResearchTech.LegalTemplates => "Правовые шаблоны", ResearchTech.TransportClassifier => "Классификатор транспорта",
        ResearchTech.OperatorGateway => "Шлюз операторов", ResearchTech.DistributedVerification => "Распределённая проверка", ResearchTech.ClosedLoopRemediation => "Замкнутая коррекция",
        ResearchTech.RegionalAutodeploy => "Авторазвёртывание узлов", ResearchTech.PredictiveLoad => "Прогноз нагрузки", ResearchTech.FederalOrchestrator => "Федеральный оркестратор", _ => "Исследование"
    };
    /// <summary>
    /// The capacity percentages quoted here match the multipliers in GetResearchCapacityMultiplier.
    /// </summary>
    public static string GetResearchDescription(ResearchTech tech) => tech switch
    {
        ResearchTech.ElectronicRegistry => "+25% мощности приёма и устойчивое объединение дубликатов.", ResearchTech.LegalTemplates => "+30% правовой валидации и меньше ошибочных направлений.",
        ResearchTech.TransportClassifier => "+35% технического анализа синтетических протокольных признаков.", ResearchTech.OperatorGateway => "+45% доставки и меньше операторских очередей.",
        ResearchTech.DistributedVerification => "+50% проверки; узлы сети сильнее влияют на мощность.", ResearchTech.ClosedLoopRemediation => "×2 коррекция; автобригада начинает профилактику при 88% состояния и держит меньший резерв.",
        ResearchTech.RegionalAutodeploy => "Разрешает автоматически подключать выгодные населённые пункты.", ResearchTech.PredictiveLoad => "+15% всей мощности; узлы, линии и стадии усиливаются заранее при 68% нагрузки.",
        ResearchTech.FederalOrchestrator => "Свободная мощность узлов объединяется; +3% за активный узел с убыванием.", _ => ""
    };

    /// <summary>
    /// Returns a one-off infrastructure limit of 70 000 × 4^newLevel, rounded up to 500, and 0 when
    /// the mandate cannot advance. For example, reaching level 1 returns 280 000. RevisionVerified
    /// is not reset, so earlier volume counts toward the next threshold.
    /// </summary>
    public long AdvanceMandate()
    {
        if (!CanAdvanceMandate) return 0L; MandateLevel++;
        var limit = RoundMoney(70_000d * Math.Pow(4d, MandateLevel));
        EventRaised?.Invoke("Масштаб: " + MandateName, "Открыт новый объём наблюдений. Единовременный инфраструктурный лимит: " + NetworkSimulation.FormatNumber(limit) + " ₽.", "good");
        return limit;
    }
    public int GetAuditGain()
    {
        if (!CanAudit) return 0;
        var quality = Math.Max(1d, AverageQuality);
        // Gain grows with the 0.4 power of verified volume in units of 100 000, the square of
        // quality relative to 85, and the square root of (mandate + 1) / 3. With 500 000 verified,
        // quality 85 and mandate 3: 5^0.4 ≈ 1.904 × 1 × 1.155 ≈ 2.2, which floors to 2.
        var volume = Math.Pow(RevisionVerified / 100_000d, .4d) * Math.Pow(quality / 85d, 2d) * Math.Sqrt((MandateLevel + 1d) / 3d);
        // An eligible audit always yields at least one standard, even when the formula falls below
        // 1.
        return Math.Max(1, (int)Math.Floor(volume));
    }
    public int PerformAudit()
    {
        var gain = GetAuditGain(); if (gain <= 0) return 0; Standards += gain;
        // Stage quality and lifetime processed counts are kept; level, tier, queue and both rate
        // averages reset.
        foreach (var stage in Stages) { stage.Level = 0; stage.AutomationTier = 0; stage.Queue = 0d; stage.ArrivalRateEma = 0d; stage.ProcessedRateEma = 0d; }
        // Lifetime totals, accuracy metrics, simulation time and the smoothed rates survive the
        // reset. The next incident is pushed 72 hours past the current time.
        Research.Clear(); Policy = PolicyProfile.Balanced; Discipline = QueueDiscipline.Fair; ValidatedData = 0d; RevisionVerified = 0d; MandateLevel = 0; ActiveIncident = null; _nextIncidentAt = _simulationTime + 72d; ClearTemporaryEffect();
        EventRaised?.Invoke("Новая редакция стандартов", $"+{gain} пост. стандартов. Физическая сеть сохранена; базовая мощность теперь выше на {Standards * 15}%.", "good");
        return gain;
    }

    public PipelineIncidentChoice[] GetIncidentChoices()
    {
        if (ActiveIncident == null) return Array.Empty<PipelineIncidentChoice>();
        // Every incident type offers exactly three choices. ResolveIncident keys its effect on the
        // position in this array, not on the incident type.
        return ActiveIncident.Type switch
        {
            PipelineIncidentType.SignalBurst => new[] { new PipelineIncidentChoice("Снизить выборку", "Удержать качество и отсечь часть пика.", "−20% входа, +4 п.п. качества на 24 ч"), new PipelineIncidentChoice("Принять очередь", "Не менять правила и поглотить пик очередью.", "+поток без временного модификатора"), new PipelineIncidentChoice("Включить fast lane", "Ускорить стадии ценой более грубой проверки.", "+25% мощности, −5 п.п. качества на 24 ч") },
            PipelineIncidentType.AmbiguousBasis => new[] { new PipelineIncidentChoice("Безопасно закрыть", "Отфильтровать неоднозначный пакет.", "+данные, краткий спад входа"), new PipelineIncidentChoice("Двойная проверка", "Сохранить обычный поток и проверить выборку.", "+точность, без ускорения"), new PipelineIncidentChoice("Отправить срочно", "Поставить пакет в приоритетную полосу.", "+мощность, выше риск побочного эффекта") },
            PipelineIncidentType.CollateralAnomaly => new[] { new PipelineIncidentChoice("Откатить шаблон", "Снять рискованный шаблон и перепроверить поток.", "−12% мощности, +7 п.п. качества"), new PipelineIncidentChoice("Локализовать", "Перенаправить аномалию в коррекцию.", "+проверенные данные"), new PipelineIncidentChoice("Продолжить мониторинг", "Не останавливать исполнение.", "+10% мощности, −6 п.п. качества") },
            PipelineIncidentType.OperatorMismatch => new[] { new PipelineIncidentChoice("Независимая выборка", "Проверить квитанции через наблюдателей.", "−10% мощности, +6 п.п. качества"), new PipelineIncidentChoice("Доверять большинству", "Свести ответы операторов по кворуму.", "нейтральный режим"), new PipelineIncidentChoice("Считать исполненным", "Освободить очередь без дополнительной выборки.", "+18% мощности, выше риск") },
            _ => new[] { new PipelineIncidentChoice("Перейти на резерв", "Сохранить точность на меньшей мощности.", "−15% мощности, +5 п.п. качества"), new PipelineIncidentChoice("Перераспределить", "Равномерно разделить нагрузку соседям.", "нейтральный режим"), new PipelineIncidentChoice("Работать с перегрузкой", "Удержать темп до восстановления.", "+15% мощности, −5 п.п. качества") }
        };
    }
    public bool ResolveIncident(int choiceIndex, bool automatic = false)
    {
        // Only indexes 0–2 are accepted, matching the three choices, and the choice is fetched
        // before the incident is cleared so its title can go into the event.
        if (ActiveIncident == null || choiceIndex is < 0 or > 2) return false; var incident = ActiveIncident; var choice = GetIncidentChoices()[choiceIndex];
        switch (choiceIndex)
        {
            // Conservative option: for 24 hours capacity ×0.86, input ×0.82 and quality +0.055,
            // plus an immediate data bonus of 90 + 40 per mandate level.
            case 0: ApplyTemporaryEffect(24d, .86d, .82d, .055d); ValidatedData = SafeAdd(ValidatedData, 90d + MandateLevel * 40d); break;
            // Middle option: 16 hours with unchanged capacity and input, a small +0.018 quality
            // shift, and a data bonus of 55 + 25 per level.
            case 1: ApplyTemporaryEffect(16d, 1d, 1d, .018d); ValidatedData = SafeAdd(ValidatedData, 55d + MandateLevel * 25d); break;
            // Aggressive option: for 24 hours capacity ×1.22 and input ×1.08, but quality −0.055
            // and no data bonus.
            case 2: ApplyTemporaryEffect(24d, 1.22d, 1.08d, -.055d); break;
        }
        // Any new effect overwrites one already running. The next incident is scheduled 96 to 168
        // hours ahead.
        ActiveIncident = null; _nextIncidentAt = _simulationTime + 96d + _random.NextDouble() * 72d;
        EventRaised?.Invoke(automatic ? "Автоответ: " + choice.Title : "Решение: " + choice.Title, incident.FictionalResource + " · " + choice.Consequence + ". Конвейер не останавливался.", choiceIndex == 2 ? "bad" : choiceIndex == 0 ? "good" : "neutral");
        return true;
    }

    /// <summary>
    /// Stages and the research set are copied into new objects, so later simulation changes do not
    /// alter an exported save.
    /// </summary>
    public PipelineSaveData ExportSave() => new()
    {
        Stages = Stages.Select(value => new PipelineStageState { Kind = value.Kind, Level = value.Level, AutomationTier = value.AutomationTier, Queue = value.Queue, ArrivalRateEma = value.ArrivalRateEma, ProcessedRateEma = value.ProcessedRateEma, ProcessedLifetime = value.ProcessedLifetime, Quality = value.Quality }).ToList(),
        Policy = Policy, Discipline = Discipline, Research = new HashSet<ResearchTech>(Research), ValidatedData = ValidatedData,
        LifetimeSignals = LifetimeSignals, LifetimeVerified = LifetimeVerified, RevisionVerified = RevisionVerified, LifetimeDismissed = LifetimeDismissed, LifetimeCorrected = LifetimeCorrected, LifetimeCollateral = LifetimeCollateral,
        CurrentInputRate = CurrentInputRate, CurrentOutputRate = CurrentOutputRate, LegalAccuracy = LegalAccuracy, TechnicalAccuracy = TechnicalAccuracy, CollateralRate = CollateralRate, SlaCompliance = SlaCompliance,
        MandateLevel = MandateLevel, Standards = Standards, NextIncidentId = _nextIncidentId, SimulationTime = _simulationTime, NextIncidentAt = _nextIncidentAt, ActiveIncident = ActiveIncident == null ? null : new PipelineIncidentSave
        {
            Id = ActiveIncident.Id, Type = ActiveIncident.Type, FictionalResource = ActiveIncident.FictionalResource, Title = ActiveIncident.Title, Body = ActiveIncident.Body, CreatedAt = ActiveIncident.CreatedAt, DeadlineAt = ActiveIncident.DeadlineAt
        },
        EffectHours = _effectHours, EffectCapacityModifier = _effectCapacityModifier, EffectInputModifier = _effectInputModifier, EffectQualityModifier = _effectQualityModifier
    };

    /// <summary>
    /// Stages are rebuilt from the enum first and saved entries are laid over them by kind. Unknown
    /// kinds and nulls are skipped, a later duplicate of a kind overwrites an earlier one, and
    /// kinds missing from the save keep the state type's defaults rather than StartNew's 0.70
    /// quality. Every numeric field is clamped, and non-finite values fall back to defaults.
    /// </summary>
    public bool ImportSave(PipelineSaveData data)
    {
        if (data == null || data.Version != 1) return false;
        Stages = Enum.GetValues<PipelineStageKind>().Select(kind => new PipelineStageState { Kind = kind }).ToList();
        foreach (var saved in data.Stages ?? new List<PipelineStageState>())
        {
            if (saved == null || !Enum.IsDefined(saved.Kind)) continue; var stage = Stages[(int)saved.Kind];
            stage.Level = Math.Clamp(saved.Level, 0, 120); stage.AutomationTier = Math.Clamp(saved.AutomationTier, 0, AutomationMultipliers.Length - 1);
            stage.Queue = Safe(saved.Queue); stage.ArrivalRateEma = Safe(saved.ArrivalRateEma); stage.ProcessedRateEma = Safe(saved.ProcessedRateEma); stage.ProcessedLifetime = Safe(saved.ProcessedLifetime); stage.Quality = ClampFinite(saved.Quality, .15d, .995d, .72d);
        }
        Policy = Enum.IsDefined(data.Policy) ? data.Policy : PolicyProfile.Balanced; Discipline = Enum.IsDefined(data.Discipline) ? data.Discipline : QueueDiscipline.Fair;
        Research = new HashSet<ResearchTech>((data.Research ?? new HashSet<ResearchTech>()).Where(Enum.IsDefined));
        ValidatedData = Safe(data.ValidatedData); LifetimeSignals = Safe(data.LifetimeSignals); LifetimeVerified = Safe(data.LifetimeVerified); RevisionVerified = Safe(data.RevisionVerified); LifetimeDismissed = Safe(data.LifetimeDismissed); LifetimeCorrected = Safe(data.LifetimeCorrected); LifetimeCollateral = Safe(data.LifetimeCollateral); CurrentInputRate = Safe(data.CurrentInputRate); CurrentOutputRate = Safe(data.CurrentOutputRate);
        // The next incident time is forced to at least one hour after the loaded time, so a stale
        // save cannot spawn an incident on the first tick.
        LegalAccuracy = ClampFinite(data.LegalAccuracy, 0d, 100d, 74d); TechnicalAccuracy = ClampFinite(data.TechnicalAccuracy, 0d, 100d, 71d); CollateralRate = ClampFinite(data.CollateralRate, 0d, 100d, 3.5d); SlaCompliance = ClampFinite(data.SlaCompliance, 0d, 100d, 92d); MandateLevel = Math.Clamp(data.MandateLevel, 0, MandateNames.Length - 1); Standards = Math.Clamp(data.Standards, 0, 1_000_000); _nextIncidentId = Math.Max(1L, data.NextIncidentId); _simulationTime = Safe(data.SimulationTime); _nextIncidentAt = Math.Max(_simulationTime + 1d, Safe(data.NextIncidentAt));
        // Effect modifiers are clamped to the ranges that ResolveIncident and ClearTemporaryEffect
        // can produce and a bit beyond, with neutral values as fallback.
        _effectHours = Math.Clamp(Safe(data.EffectHours), 0d, 240d); _effectCapacityModifier = ClampFinite(data.EffectCapacityModifier, .2d, 3d, 1d); _effectInputModifier = ClampFinite(data.EffectInputModifier, .2d, 3d, 1d); _effectQualityModifier = ClampFinite(data.EffectQualityModifier, -.3d, .3d, 0d);
        // Keeps newly generated ids above the restored incident's id.
        ActiveIncident = FromIncidentSave(data.ActiveIncident); if (ActiveIncident != null) _nextIncidentId = Math.Max(_nextIncidentId, ActiveIncident.Id + 1L);
        return true;
    }

    /// <summary>
    /// Relies on Stages being ordered by enum value, as StartNew and ImportSave build it.
    /// </summary>
    public PipelineStageState GetStage(PipelineStageKind kind) => Stages[(int)kind];
    public void InjectSyntheticSignals(double amount)
    {
        if (amount <= 0d || Stages.Count == 0) return;
        // At most one million items are added per call, and they are recorded as an arrival rate
        // over one hour.
        var accepted = Math.Clamp(amount, 0d, 1_000_000d);
        Stages[0].Queue = SafeAdd(Stages[0].Queue, accepted);
        LifetimeSignals = SafeAdd(LifetimeSignals, accepted);
        TrackArrival(Stages[0], accepted, 1d);
    }
    public double GetWaitingHours(PipelineStageState stage)
    {
        // The rate floor of 35% of base capacity keeps a stage with no processing history from
        // dividing by zero. For example, Verification's floor is 7 × 0.35 = 2.45, so a queue of 49
        // reads as 20 hours.
        var rate = Math.Max(BaseCapacities[(int)stage.Kind] * .35d, stage.ProcessedRateEma);
        return Math.Min(999_999d, stage.Queue / rate);
    }
    public double GetPressure(PipelineStageState stage)
    {
        var rate = Math.Max(BaseCapacities[(int)stage.Kind] * .35d, stage.ProcessedRateEma);
        var occupancy = stage.ArrivalRateEma / rate;
        var delay = GetWaitingHours(stage) / 12d;
        // Pressure is the larger of load ratio and waiting time in units of 12 hours. A 12-hour
        // backlog scores 1, the same as arrivals equal to throughput.
        return Math.Max(occupancy, delay);
    }

    private double GetResearchCapacityMultiplier(PipelineStageKind stage, PipelineNetworkContext context)
    {
        var multiplier = 1d;
        if (stage == PipelineStageKind.Intake && HasResearch(ResearchTech.ElectronicRegistry)) multiplier *= 1.25d;
        if (stage == PipelineStageKind.LegalReview && HasResearch(ResearchTech.LegalTemplates)) multiplier *= 1.30d;
        if (stage == PipelineStageKind.TechnicalAnalysis && HasResearch(ResearchTech.TransportClassifier)) multiplier *= 1.35d;
        if (stage == PipelineStageKind.OperatorDispatch && HasResearch(ResearchTech.OperatorGateway)) multiplier *= 1.45d;
        // The Verification bonus grows by 0.006 per online node and stops at 1.95, which it
        // reaches at 75 nodes.
        if (stage == PipelineStageKind.Verification && HasResearch(ResearchTech.DistributedVerification)) multiplier *= 1.50d + Math.Min(.45d, context.OnlineNodes * .006d);
        if (stage == PipelineStageKind.Remediation && HasResearch(ResearchTech.ClosedLoopRemediation)) multiplier *= 2.0d;
        if (HasResearch(ResearchTech.PredictiveLoad)) multiplier *= 1.15d;
        // Grows with the square root of online nodes and is capped at +85%. 100 nodes give ×1.3,
        // and the cap is reached at about 803 nodes.
        if (HasResearch(ResearchTech.FederalOrchestrator)) multiplier *= 1d + Math.Min(.85d, Math.Sqrt(Math.Max(0, context.OnlineNodes)) * .03d);
        return multiplier;
    }

    private void MoveToStage(int index, double amount, double hours)
    {
        // Indexes past the last stage and non-positive amounts are ignored. The tiny floor on
        // hours guards the rate division.
        if (index < 0 || index >= Stages.Count || amount <= 0d) return;
        Stages[index].Queue = SafeAdd(Stages[index].Queue, amount);
        TrackArrival(Stages[index], amount / Math.Max(hours, .000001d), hours);
    }
    private void UpdateStageQuality(PipelineStageState stage, PipelineNetworkContext context, double capacity, double hours)
    {
        // Load only hurts quality above 80% of capacity and is fully counted at 150%. For example,
        // arrivals at 1.15 × capacity give an occupancy of 0.5.
        var occupancy = Math.Clamp((stage.ArrivalRateEma / Math.Max(.001d, capacity) - .8d) / .7d, 0d, 1d);
        // Maturity rises with level toward 1; level 0 gives 1 − e^−0.22 ≈ 0.197.
        var maturity = 1d - Math.Exp(-.22d * (stage.Level + 1d));
        var automation = Math.Min(1d, stage.AutomationTier * .2d);
        var network = Math.Clamp(context.Uptime / 100d * (1d - context.DropPercent / 100d), 0d, 1d);
        var policy = Policy == PolicyProfile.Precise ? .065d : Policy == PolicyProfile.Responsive ? -.055d : 0d;
        var discipline = Discipline == QueueDiscipline.Priority ? -.018d : Discipline == QueueDiscipline.Batch ? -.038d : .008d;
        // An unloaded level-0 stage with no automation, perfect network, Balanced and Fair settles
        // at 0.52 + 0.0316 + 0.17 + 0.008 ≈ 0.73. Quality then moves toward the target with an
        // 8-hour time constant.
        var target = .52d + maturity * .16d + network * .17d + automation * .09d - occupancy * .15d + policy + discipline + _effectQualityModifier;
        stage.Quality = Math.Clamp(Smooth(stage.Quality, Math.Clamp(target, .15d, .995d), hours, 8d), .15d, .995d);
    }
    private void UpdateOutcomeMetrics(PipelineNetworkContext context, double inputRate, double completed, double hours)
    {
        // Technical accuracy blends analysis and planning quality 55/45. Both metrics follow their
        // targets with an 18-hour time constant.
        var legal = GetStage(PipelineStageKind.LegalReview).Quality * 100d; var technical = (GetStage(PipelineStageKind.TechnicalAnalysis).Quality * .55d + GetStage(PipelineStageKind.MeasurePlanning).Quality * .45d) * 100d;
        LegalAccuracy = Smooth(LegalAccuracy, legal, hours, 18d); TechnicalAccuracy = Smooth(TechnicalAccuracy, technical, hours, 18d);
        // Load here is measured against nominal capacity, which leaves out network, policy,
        // research and effect factors. A floor of 1 avoids tiny divisors.
        var maxOccupancy = Stages.Max(value => value.ArrivalRateEma / Math.Max(1d, GetNominalCapacity(value)));
        var policyCorrectionMultiplier = Policy == PolicyProfile.Precise ? .65d : Policy == PolicyProfile.Responsive ? 1.55d : 1d;
        // The collateral target is lost quality × 20, scaled by policy, plus 3.5 per unit of peak
        // load above 0.9, minus 1.5 with ClosedLoopRemediation, clamped to 0.15–45%. Quality 75%
        // under Balanced with no overload gives 5%.
        var nextCollateral = Math.Clamp((1d - AverageQuality / 100d) * 20d * policyCorrectionMultiplier + Math.Max(0d, maxOccupancy - .9d) * 3.5d - (HasResearch(ResearchTech.ClosedLoopRemediation) ? 1.5d : 0d), .15d, 45d);
        CollateralRate = Smooth(CollateralRate, nextCollateral, hours, 24d);
        LifetimeCollateral = SafeAdd(LifetimeCollateral, completed * CollateralRate / 100d);
        // Input risk is the share of smoothed offered input that intake turned away. It is 0 when
        // nothing was accepted.
        var latency = TotalLatencyHours; var inputRisk = inputRate <= 0d ? 0d : Math.Max(0d, CurrentInputRate - inputRate) / CurrentInputRate;
        // Each hour of total latency beyond 4 costs 2.4 points and full input risk costs 28. For
        // example, 9 hours of latency with a 0.25 risk gives 100 − 12 − 7 = 81.
        var sla = Math.Clamp(100d - Math.Max(0d, latency - 4d) * 2.4d - inputRisk * 28d, 0d, 100d);
        SlaCompliance = Smooth(SlaCompliance, sla, hours, 12d);
    }
    private double GetNominalCapacity(PipelineStageState stage) =>
        BaseCapacities[(int)stage.Kind] * Math.Pow(1.55d, stage.Level) * AutomationMultipliers[Math.Clamp(stage.AutomationTier, 0, AutomationMultipliers.Length - 1)] * (1d + Standards * .15d);

    private static long RoundMoney(double value)
    {
        // Non-finite or oversized values saturate at long.MaxValue instead of overflowing the
        // cast.
        if (!double.IsFinite(value) || value >= long.MaxValue) return long.MaxValue;
        // Rounds up to the next multiple of 500 and never returns a negative price.
        return Math.Max(0L, (long)(Math.Ceiling(value / 500d) * 500d));
    }

    /// <summary>
    /// Arrival and processed averages both use a 3-hour time constant, so bottleneck and quality
    /// react within a few ticks.
    /// </summary>
    private void TrackArrival(PipelineStageState stage, double rate, double hours) => stage.ArrivalRateEma = Smooth(stage.ArrivalRateEma, rate, hours, 3d);
    private void TrackProcessed(PipelineStageState stage, double rate, double hours) => stage.ProcessedRateEma = Smooth(stage.ProcessedRateEma, rate, hours, 3d);
    private void UpdateIncidentDirector(bool enabled)
    {
        // Turning incidents off discards the open incident without applying any effect, and leaves
        // the schedule unchanged, so one may appear as soon as incidents are re-enabled.
        if (!enabled) { ActiveIncident = null; return; }
        // An expired incident is resolved automatically according to policy: Precise takes the
        // conservative option, Responsive the aggressive one, and others the middle one. The
        // method then returns, so no new incident starts in the same tick.
        if (ActiveIncident != null) { if (_simulationTime >= ActiveIncident.DeadlineAt) ResolveIncident(Policy == PolicyProfile.Precise ? 0 : Policy == PolicyProfile.Responsive ? 2 : 1, true); return; }
        if (_simulationTime < _nextIncidentAt || LifetimeVerified < 500d) return;
        // Picks a type uniformly by casting a random index, which assumes the enum values run from
        // 0 without gaps.
        var type = (PipelineIncidentType)_random.Next(Enum.GetValues<PipelineIncidentType>().Length);
        var id = _nextIncidentId++;
        var (title, body) = GetIncidentCopy(type);
        // The resource label pads the id to six digits, so id 7 becomes "exception-000007". The
        // deadline is 24 simulated hours later.
        ActiveIncident = new PipelineIncident { Id = id, Type = type, FictionalResource = $"exception-{id:000000}", Title = title, Body = body, CreatedAt = _simulationTime, DeadlineAt = _simulationTime + 24d };
        EventRaised?.Invoke("Исключение: " + title, "Система применит автоматический ответ через 24 часа.", "bad");
    }
    private static (string, string) GetIncidentCopy(PipelineIncidentType type) => type switch
    {
        PipelineIncidentType.SignalBurst => ("Всплеск входящего потока", "Суточная волна выше прогноза. Можно защитить качество, принять очередь или временно ускорить конвейер."),
        PipelineIncidentType.AmbiguousBasis => ("Неоднозначная квалификация", "Синтетический пакет имеет конфликтующие признаки. Конвейер продолжает обычную работу."),
        PipelineIncidentType.CollateralAnomaly => ("Аномалия побочного эффекта", "Независимая проверка заметила отклонение одного шаблона от ожидаемой точности."),
        PipelineIncidentType.OperatorMismatch => ("Расхождение квитанций", "Операторы сети прислали несовместимые результаты исполнения."),
        _ => ("Снижение работоспособности региона", "Часть наблюдателей временно недоступна; резерв может сохранить качество на меньшей мощности.")
    };
    /// <summary>
    /// Overwrites any running effect instead of stacking with it.
    /// </summary>
    private void ApplyTemporaryEffect(double hours, double capacityModifier, double inputModifier, double qualityModifier)
    {
        _effectHours = hours; _effectCapacityModifier = capacityModifier; _effectInputModifier = inputModifier; _effectQualityModifier = qualityModifier;
    }
    private void UpdateTemporaryEffect(double hours)
    {
        // The countdown runs at the start of Advance, so the tick that brings it to zero already
        // runs with neutral modifiers.
        if (_effectHours <= 0d) return; _effectHours = Math.Max(0d, _effectHours - hours); if (_effectHours <= 0d) ClearTemporaryEffect();
    }
    private void ClearTemporaryEffect() { _effectHours = 0d; _effectCapacityModifier = 1d; _effectInputModifier = 1d; _effectQualityModifier = 0d; }
    private static PipelineIncident? FromIncidentSave(PipelineIncidentSave? value)
    {
        // A resource label not starting with "exception-" is regenerated from the id, and anything
        // from the first dot onward is cut off.
        if (value == null || !Enum.IsDefined(value.Type)) return null; var resource = (value.FictionalResource ?? "").Trim(); if (!resource.StartsWith("exception-", StringComparison.OrdinalIgnoreCase)) resource = $"exception-{Math.Max(1L, value.Id):000000}"; var dot = resource.IndexOf('.'); if (dot >= 0) resource = resource[..dot];
        // Title and body are truncated to 100 and 300 characters, and the deadline is kept at
        // least one hour after creation.
        return new PipelineIncident { Id = Math.Max(1L, value.Id), Type = value.Type, FictionalResource = resource, Title = (value.Title ?? "").Length > 100 ? value.Title![..100] : value.Title ?? "", Body = (value.Body ?? "").Length > 300 ? value.Body![..300] : value.Body ?? "", CreatedAt = Safe(value.CreatedAt), DeadlineAt = Math.Max(Safe(value.CreatedAt) + 1d, Safe(value.DeadlineAt)) };
    }
    /// <summary>
    /// Quality needed to reach each level, indexed by the target level; level 5 and any other value
    /// need 85.
    /// </summary>
    private static double GetMandateQualityRequirement(int level) => level switch { 1 => 68d, 2 => 72d, 3 => 76d, 4 => 81d, _ => 85d };
    /// <summary>
    /// Exponential approach with alpha = 1 − e^(−hours/τ), which does not depend on step size: two
    /// 3-hour steps equal one 6-hour step. With 6 hours and τ = 3, alpha ≈ 0.865. A non-finite
    /// current value resets straight to the target.
    /// </summary>
    private static double Smooth(double current, double target, double hours, double timeConstant)
    {
        if (!double.IsFinite(current)) current = target;
        var alpha = 1d - Math.Exp(-Math.Max(0d, hours) / Math.Max(.001d, timeConstant));
        return current + (target - current) * alpha;
    }
    private static double SafeAdd(double left, double right)
    {
        // The sum is clamped to 0…1e300, and an infinite or NaN sum saturates to 1e300 rather than
        // resetting.
        var value = left + right; return double.IsFinite(value) ? Math.Clamp(value, 0d, 1e300d) : 1e300d;
    }
    /// <summary>
    /// Unlike SafeAdd, non-finite input becomes 0, which suits untrusted loaded values.
    /// </summary>
    private static double Safe(double value) => double.IsFinite(value) ? Math.Clamp(value, 0d, 1e300d) : 0d;
    private static double ClampFinite(double value, double minimum, double maximum, double fallback) => double.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;

    /// <summary>
    /// Base items per hour for each stage, indexed by (int)PipelineStageKind. The array length is
    /// the stage count that Advance requires.
    /// </summary>
    private static readonly double[] BaseCapacities = { 18d, 14d, 12d, 10d, 9d, 7d, 3d };
    private static readonly long[] BaseUpgradeCosts = { 6_000L, 7_000L, 8_000L, 9_000L, 10_000L, 11_000L, 4_000L };
    /// <summary>
    /// Six tiers, 0 to 5; the top tier is the last index, where the automation costs drop to zero.
    /// </summary>
    private static readonly double[] AutomationMultipliers = { 1d, 3d, 12d, 60d, 300d, 1_500d };
    private static readonly double[] MandateInputMultipliers = { 1d, 4d, 20d, 120d, 840d, 6_720d };
    /// <summary>
    /// Since-audit verified volume needed to reach each level. Lookups always use MandateLevel + 1,
    /// so entry 0 is never read.
    /// </summary>
    private static readonly double[] MandateThresholds = { 0d, 2_500d, 40_000d, 600_000d, 8_000_000d, 120_000_000d };
    private static readonly string[] MandateNames = { "пилотный участок", "межрегиональный контур", "федеральный контур", "распределённый контур", "предиктивный контур", "контур предельного масштаба" };
    private long _nextIncidentId = 1L;
    private double _simulationTime;
    /// <summary>
    /// Simulated time at or after which a new incident may start.
    /// </summary>
    private double _nextIncidentAt;
    /// <summary>
    /// Hours left on the current temporary effect; 0 means the modifiers below are neutral.
    /// </summary>
    private double _effectHours;
    private double _effectCapacityModifier = 1d;
    private double _effectInputModifier = 1d;
    private double _effectQualityModifier;
}
