/*
 * Runs a seeded simulation of synthetic restriction cases. Each case moves from intake through
 * clarification, legal review, technical analysis, a user decision, operator deployment,
 * monitoring verification and possible remediation to closure, while a small set of synthetic
 * operators drift in queue, compliance and telemetry. Advance drives time: it updates operators,
 * grows each case's progress at a rate scaled by capacity levels and a per-stage work share, and
 * spawns new cases every 18 to 30 simulated hours. User actions act on the selected case and
 * report failure through a false return plus LastActionError. Every random draw goes through
 * counting helpers, so ExportSave and ImportSave can persist the seed and draw count and rebuild
 * the generator; imported data is clamped field by field and repaired before it replaces the live
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnonymousNet;

/// <summary>
/// Owns all mutable simulation state. StartNew and ImportSave replace the Cases and Operators lists
/// with new instances, so a caller that kept an earlier list reference will not see later changes.
/// </summary>
public sealed class RegulatorySimulation
{
    /// <summary>
    /// ImportSave treats any other Version as unsupported and falls back to a fresh game.
    /// </summary>
    private const int SaveVersion = 1;
    /// <summary>
    /// Used by StartNew, and by ImportSave when a save carries seed zero.
    /// </summary>
    private const int DefaultSeed = 20_260_727;
    /// <summary>
    /// While Backlog is at or above this, Advance skips generating a case but still moves the next
    /// arrival time forward, so skipped arrivals are dropped rather than queued.
    /// </summary>
    private const int MaximumOpenCases = 80;
    /// <summary>
    /// PruneArchive keeps only this many closed cases, newest first.
    /// </summary>
    private const int MaximumArchiveCases = 60;
    /// <summary>
    /// ImportSave keeps at most this many cases, open ones ahead of closed ones.
    /// </summary>
    private const int MaximumStoredCases = 140;

    /// <summary>
    /// Capacity levels, kept in 0..10; StartNew sets every level to 1 and IncreaseCapacity raises
    /// one by one step.
    /// </summary>
    private readonly Dictionary<RegulatoryCapacity, int> _capacities = new();
    private Random _random = new(DefaultSeed);
    /// <summary>
    /// Number of draws taken since the generator was built from _randomSeed; NextInt and NextDouble
    /// each add one, and RestoreRandom replays that many draws.
    /// </summary>
    private long _randomPosition;
    private int _nextCaseNumber = 1;
    private int _randomSeed = DefaultSeed;
    private int _currentDay = 1;
    private double _currentHour = 8;
    /// <summary>
    /// Absolute simulated hours since day 1, hour 0; CreatedAt, DeadlineAt, ClosedAt and
    /// _nextCaseAt all use this scale.
    /// </summary>
    private double _simulationTime;
    private double _nextCaseAt;
    /// <summary>
    /// Monitoring inputs from the latest Advance call, read by AdvanceCase, CompleteVerification
    /// and VerifySelected; StartNew and ImportSave reset them to zero, so verification makes no
    /// progress until Advance supplies nodes again.
    /// </summary>
    private int _lastMonitoringNodes;
    private double _lastTelemetryQuality;

    /// <summary>
    /// Invoked by Raise with a title, a body and a tone of "neutral", "good", "warning" or "bad".
    /// </summary>
    public event Action<string, string, string>? EventRaised;

    public List<RegulatoryCase> Cases { get; private set; } = [];
    public List<SyntheticOperator> Operators { get; private set; } = [];
    /// <summary>
    /// Empty when nothing is selected; SelectedCase searches Cases on every read and yields null if
    /// the id is no longer present.
    /// </summary>
    public string SelectedCaseId { get; private set; } = "";
    /// <summary>
    /// Set by Fail and cleared at the start of each action, so it only describes the most recent
    /// call that returned false.
    /// </summary>
    public string LastActionError { get; private set; } = "";
    public RegulatoryCase? SelectedCase => Cases.FirstOrDefault(value => value.Id == SelectedCaseId);
    /// <summary>
    /// Counts every case not in Closed, including those waiting on a user action in Intake or
    /// DecisionReady.
    /// </summary>
    public int Backlog => Cases.Count(value => value.Stage != RegulatoryCaseStage.Closed);
    /// <summary>
    /// These metrics are recomputed over the whole Cases list on each read and come back as a 0–100
    /// percentage rounded to two decimals, or 0 when no case qualifies.
    /// </summary>
    public double LegalAccuracy => CalculateLegalAccuracy();
    public double TechnicalAccuracy => CalculateTechnicalAccuracy();
    public double CollateralRate => CalculateCollateralRate();
    public double SlaCompliance => CalculateSlaCompliance();

    /// <summary>
    /// Traffic-share-weighted mean of operator compliance, as a percentage.
    /// </summary>
    public double OperatorCompliance => Percent(WeightedOperatorAverage(value => value.Compliance));

    public double MeanResolutionHours
    {
        get
        {
            // Hours from CreatedAt to ClosedAt averaged over closed cases, e.g. cases created at
            // 10 and 20 and closed at 40 and 60 give (30 + 40) / 2 = 35; returns 0 with no closed
            // case.
            List<RegulatoryCase> closed = Cases.Where(value => value.ClosedAt is not null).ToList();
            return closed.Count == 0 ? 0 : closed.Average(value => value.ClosedAt!.Value - value.CreatedAt);
        }
    }

    public RegulatorySimulation()
    {
        // Starts on day 1 at hour 8, which is simulation time 8.
        StartNew(1, 8);
    }

    /// <summary>
    /// Resets everything to a fresh game. The generator is always reseeded with DefaultSeed, so the
    /// same day and hour always produce the same six opening cases.
    /// </summary>
    public void StartNew(int day, double hour)
    {
        _currentDay = Math.Max(1, day);
        _currentHour = Math.Clamp(hour, 0, 23.999);
        // Example: day 3, hour 14.5 gives (3 − 1) × 24 + 14.5 = 62.5.
        _simulationTime = ToSimulationTime(_currentDay, _currentHour);
        // The first scheduled arrival is 18 simulated hours after the start.
        _nextCaseAt = _simulationTime + 18;
        _nextCaseNumber = 1;
        _randomSeed = DefaultSeed;
        _randomPosition = 0;
        _random = new Random(_randomSeed);
        _lastMonitoringNodes = 0;
        _lastTelemetryQuality = 0;
        LastActionError = "";
        SelectedCaseId = "";
        Cases = [];
        // The four default traffic shares add up to exactly 1.0, so WeightedOperatorAverage
        // divides by 1 until a save with other shares is imported.
        Operators =
        [
            new SyntheticOperator { FictionalName = "operator-north", TrafficShare = 0.31, Automation = 0.82, Telemetry = 0.88, Compliance = 0.94, LatencyHours = 0.7 },
            new SyntheticOperator { FictionalName = "operator-center", TrafficShare = 0.29, Automation = 0.68, Telemetry = 0.76, Compliance = 0.89, LatencyHours = 1.2 },
            new SyntheticOperator { FictionalName = "operator-east", TrafficShare = 0.23, Automation = 0.57, Telemetry = 0.67, Compliance = 0.84, LatencyHours = 1.9 },
            new SyntheticOperator { FictionalName = "operator-local", TrafficShare = 0.17, Automation = 0.42, Telemetry = 0.58, Compliance = 0.78, LatencyHours = 2.8 }
        ];
        _capacities.Clear();
        foreach (RegulatoryCapacity capacity in Enum.GetValues<RegulatoryCapacity>())
            _capacities[capacity] = 1;
        // The opening cases take the generator's first draws, so they are CASE-0001 to CASE-0006
        // and Cases[0] exists for the selection below.
        for (int repeat = 0; repeat < 6; repeat++)
            GenerateCase();
        SelectedCaseId = Cases[0].Id;
        Raise("Учебный контур запущен", "Система готова к работе.", "neutral");
    }

    /// <summary>
    /// Moves the simulation forward. Steps that are not finite or not positive only clear
    /// LastActionError; longer steps are cut to 720 hours (30 days) before any rate is applied.
    /// </summary>
    public void Advance(double simulatedHours, int day, double hour, int monitoringNodes, double telemetryQuality)
    {
        LastActionError = "";
        if (!double.IsFinite(simulatedHours) || simulatedHours <= 0) return;
        double elapsed = Math.Min(simulatedHours, 24 * 30);
        _currentDay = Math.Max(1, day);
        _currentHour = Math.Clamp(hour, 0, 23.999);
        double publicClock = ToSimulationTime(_currentDay, _currentHour);
        // The caller's clock wins when it is ahead; otherwise internal time advances by elapsed.
        // Example: internal 50, caller at day 3 hour 2 (also 50) gives 50 + elapsed.
        _simulationTime = publicClock > _simulationTime ? publicClock : _simulationTime + elapsed;
        _lastMonitoringNodes = Math.Max(0, monitoringNodes);
        _lastTelemetryQuality = Clamp01(telemetryQuality);

        foreach (SyntheticOperator synthetic in Operators)
        {
            // The queue drains at 0.025 + 0.055 × automation per hour, e.g. automation 0.82 drains
            // about 0.070 per hour; SignAndDispatch is what refills it.
            synthetic.Queue = Math.Max(0, synthetic.Queue - elapsed * (0.025 + synthetic.Automation * 0.055));
            // Burden reaches 1 at a queue of 6. With automation 0.82 and full burden, compliance
            // changes by 0.82 × 0.00004 − 0.00022 ≈ −0.00019 per hour.
            double queueBurden = Clamp01(synthetic.Queue / 6);
            synthetic.Compliance = Clamp01(synthetic.Compliance + elapsed * synthetic.Automation * 0.00004 - elapsed * queueBurden * 0.00022);
            synthetic.Telemetry = Clamp01(synthetic.Telemetry + elapsed * synthetic.Automation * 0.000025 - elapsed * queueBurden * 0.00008);
        }

        // AdvanceCase calls GetWorkShare, which counts cases by their current stage. A case that
        // changes stage earlier in this loop therefore alters the shares computed for later cases
        // in the same tick.
        RegulatoryCase[] snapshot = Cases.ToArray();
        foreach (RegulatoryCase value in snapshot)
            AdvanceCase(value, elapsed);

        // Catches up on every arrival missed during a long step. Each pass pushes _nextCaseAt
        // forward by 18 to 30 hours, so the loop ends, but every case created here is stamped with
        // the current time rather than its scheduled time.
        while (_simulationTime >= _nextCaseAt)
        {
            if (Backlog < MaximumOpenCases) GenerateCase();
            _nextCaseAt += 18 + NextInt(0, 13);
        }

        // Trimming happens once per tick, so cases closed by user actions stay in the list until
        // the next Advance.
        PruneArchive();
    }

    /// <summary>
    /// Matches ids ordinally and case-sensitively; on a miss the existing selection is kept and the
    /// call fails.
    /// </summary>
    public bool SelectCase(string id)
    {
        LastActionError = "";
        RegulatoryCase? selected = Cases.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        if (selected is null) return Fail("Дело не найдено.");
        SelectedCaseId = selected.Id;
        return true;
    }

    /// <summary>
    /// Only an Intake case can start. It goes to Clarification when NeedsClarification holds and to
    /// LegalReview otherwise; either way SetStage resets Progress to zero.
    /// </summary>
    public bool BeginSelected()
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        if (value.Stage != RegulatoryCaseStage.Intake)
            return Fail("Начать можно только дело на этапе приёма.");
        if (NeedsClarification(value))
        {
            value.ClarificationRequested = true;
            SetStage(value, RegulatoryCaseStage.Clarification);
            Raise("Запрошено уточнение", value.Id + ": исходных материалов недостаточно.", "warning");
        }
        else
        {
            SetStage(value, RegulatoryCaseStage.LegalReview);
            Raise("Начата правовая проверка", value.Id, "neutral");
        }
        return true;
    }

    /// <summary>
    /// Allowed from any stage except the four listed, and it resets stage progress.
    /// ClarificationCompleted stays as it was, so a case already clarified still returns to
    /// LegalReview once the new clarification finishes.
    /// </summary>
    public bool RequestClarification()
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        if (value.Stage is RegulatoryCaseStage.Deployment or RegulatoryCaseStage.Verification or RegulatoryCaseStage.Remediation or RegulatoryCaseStage.Closed)
            return Fail("На текущем этапе запрос уточнения недоступен.");
        value.ClarificationRequested = true;
        SetStage(value, RegulatoryCaseStage.Clarification);
        Raise("Материалы возвращены на уточнение", value.Id, "neutral");
        return true;
    }

    /// <summary>
    /// A one-time switch. AdvanceCase multiplies progress by 1.45 in Clarification, LegalReview and
    /// TechnicalAnalysis, and lowers the confidence computed at the end of those reviews;
    /// DeadlineAt is left unchanged.
    /// </summary>
    public bool ExpediteSelected()
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        if (value.Stage is RegulatoryCaseStage.Closed or RegulatoryCaseStage.Remediation)
            return Fail("Завершённое или исправляемое дело нельзя ускорить.");
        if (value.Expedited) return Fail("Дело уже переведено в ускоренный режим.");
        value.Expedited = true;
        // In enum order, priorities below Urgent jump to Urgent, and Urgent or anything above it
        // becomes Critical.
        value.Priority = value.Priority < CasePriority.Urgent ? CasePriority.Urgent : CasePriority.Critical;
        value.UpdatedAt = _simulationTime;
        Raise("Внутренний приоритет повышен", value.Id + ": юридический срок не изменён; скорость выше, запас уверенности ниже.", "warning");
        return true;
    }

    /// <summary>
    /// Stores the choice and its expected collateral without changing stage, so it can be called
    /// repeatedly to compare measures before signing.
    /// </summary>
    public bool SelectMeasure(RestrictionMeasure measure)
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        if (value.Stage != RegulatoryCaseStage.DecisionReady)
            return Fail("Меру выбирают после правового и технического анализа.");
        if (!Enum.IsDefined(measure) || measure == RestrictionMeasure.None)
            return Fail("Выберите содержательную меру.");
        value.SelectedMeasure = measure;
        value.ExpectedCollateral = AssessMeasure(value, measure).Collateral;
        value.UpdatedAt = _simulationTime;
        return true;
    }

    /// <summary>
    /// Recomputes the assessment and fixes OriginalMeasure. It then adds 1 + (1 − automation) × 0.5
    /// to every operator queue (automation 0.42 adds 1.29) and moves the case to Deployment with
    /// its execution counters and reachability reset.
    /// </summary>
    public bool SignAndDispatch()
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        if (value.Stage != RegulatoryCaseStage.DecisionReady)
            return Fail("Решение ещё не готово к подписанию.");
        if (value.SelectedMeasure == RestrictionMeasure.None)
            return Fail("Сначала выберите меру.");
        MeasureAssessment assessment = AssessMeasure(value, value.SelectedMeasure);
        value.ExpectedCollateral = assessment.Collateral;
        value.OriginalMeasure = value.SelectedMeasure;
        // Dispatch is allowed whether or not legal review recommended a restriction; only the
        // recorded reason differs.
        value.DecisionReason = value.RestrictionRecommended
            ? "Ограничительная мера выбрана по итогам правовой и технической экспертиз."
            : "Мера направлена вопреки выводу о недостаточности оснований.";
        value.DeploymentProgress = 0;
        value.MonitoringProgress = 0;
        value.Reachability = 1;
        foreach (SyntheticOperator synthetic in Operators)
            synthetic.Queue += 1 + (1 - synthetic.Automation) * 0.5;
        SetStage(value, RegulatoryCaseStage.Deployment);
        Raise("Решение направлено операторам", $"{value.Id}: ожидаемое распространение {assessment.PropagationHours:0.#} ч.", assessment.Collateral > 0.2 ? "warning" : "neutral");
        return true;
    }

    /// <summary>
    /// Closes a DecisionReady case with no measure. The event tone is "good" only when legal review
    /// did not recommend a restriction.
    /// </summary>
    public bool CloseWithoutRestriction()
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        if (value.Stage != RegulatoryCaseStage.DecisionReady)
            return Fail("Закрыть без ограничения можно только после обеих экспертиз.");
        value.ClosedWithoutRestriction = true;
        value.DecisionReason = value.RestrictionRecommended
            ? "Несмотря на рекомендацию экспертизы, ограничительная мера не выбрана."
            : "Правовая экспертиза не подтвердила необходимость ограничительной меры.";
        value.SelectedMeasure = RestrictionMeasure.None;
        value.OriginalMeasure = RestrictionMeasure.None;
        value.Reachability = 1;
        Close(value);
        Raise(value.RestrictionRecommended ? "Дело закрыто вопреки рекомендации" : "Дело закрыто без ограничения",
            value.Id + ": " + value.DecisionReason,
            value.RestrictionRecommended ? "warning" : "good");
        return true;
    }

    /// <summary>
    /// Completing verification needs three things: the Verification stage, at least one monitoring
    /// node from the latest Advance, and at least 60 monitoring progress. AdvanceCase only
    /// accumulates that progress and never finishes verification on its own.
    /// </summary>
    public bool VerifySelected()
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        if (value.Stage != RegulatoryCaseStage.Verification)
            return Fail("Проверка доступна после исполнения операторами.");
        if (_lastMonitoringNodes <= 0)
            return Fail("Нет активных учебных узлов мониторинга.");
        if (value.MonitoringProgress < 60)
            return Fail("Телеметрии пока недостаточно для достоверной проверки.");
        CompleteVerification(value);
        return true;
    }

    public bool ResumeAccess()
    {
        RegulatoryCase? value = RequireSelected();
        if (value is null) return false;
        // RemediationRequired must still be set; NormalizeCaseInvariants forces it on for imported
        // Remediation cases.
        if (value.Stage != RegulatoryCaseStage.Remediation || !value.RemediationRequired)
            return Fail("Возобновление доступно только при устранении последствий.");
        // Example: Appeals level 1 gives 0.74, so residual collateral is 26% of the measured
        // value. From level 8 upward 1 − appeal is at or below 0.05, and the floor keeps 5%.
        double appeal = 0.7 + GetCapacityLevel(RegulatoryCapacity.Appeals) * 0.04;
        // Progress here is the remediation progress that AdvanceCase grows in the Remediation
        // stage and caps at 100.
        if (value.Progress < 60)
            return Fail("Сначала подготовьте и проверьте корректирующее решение хотя бы на 60%.");
        value.AccessResumed = true;
        value.RemediationRequired = false;
        value.Reachability = 1;
        value.ResidualCollateral = value.MeasuredCollateral * Math.Max(0.05, 1 - appeal);
        value.DecisionReason = "Мера отменена после проверки побочного эффекта или обжалования.";
        Close(value);
        Raise("Доступ восстановлен", value.Id + ": синтетическая мера отменена.", "good");
        return true;
    }

    /// <summary>
    /// Any capacity without an entry reads as level 0.
    /// </summary>
    public int GetCapacityLevel(RegulatoryCapacity capacity)
        => _capacities.GetValueOrDefault(capacity, 0);

    /// <summary>
    /// Raises one capacity by a level, up to 10. Values outside the enum fail without touching the
    /// dictionary.
    /// </summary>
    public bool IncreaseCapacity(RegulatoryCapacity capacity)
    {
        LastActionError = "";
        if (!Enum.IsDefined(capacity)) return Fail("Неизвестное направление развития.");
        int current = GetCapacityLevel(capacity);
        if (current >= 10) return Fail("Достигнут максимальный уровень компетенции.");
        _capacities[capacity] = current + 1;
        Raise("Компетенция повышена", $"{GetCapacityName(capacity)}: уровень {current + 1}.", "good");
        return true;
    }

    /// <summary>
    /// Price grows by 1.62× per level and is rounded to whole thousands, e.g. Legal at level 2
    /// gives 62,000 × 2.6244 = 162,712.8, which becomes 163,000.
    /// </summary>
    public long GetCapacityUpgradeCost(RegulatoryCapacity capacity)
    {
        int current = Math.Max(0, GetCapacityLevel(capacity));
        double baseCost = capacity switch
        {
            RegulatoryCapacity.Legal => 62_000,
            RegulatoryCapacity.Technical => 74_000,
            RegulatoryCapacity.OperatorIntegration => 81_000,
            RegulatoryCapacity.Monitoring => 69_000,
            RegulatoryCapacity.Appeals => 58_000,
            _ => 65_000
        };
        return Math.Max(1_000, (long)Math.Round(baseCost * Math.Pow(1.62, current) / 1_000) * 1_000);
    }

    /// <summary>
    /// Scores a measure for a case without changing anything; it depends only on the case fields
    /// and the current operator latencies and traffic shares. Each result carries four numbers and
    /// a note in the order the constructor takes them.
    /// </summary>
    public MeasureAssessment AssessMeasure(RegulatoryCase value, RestrictionMeasure measure)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Log scales: 1 shared host gives 0, 100 gives 0.5, and 10,000 or more saturate at 1. For
        // DNS dependencies, 10 gives 0.5 and 100 or more give 1.
        double sharedLoad = Clamp01(Math.Log10(Math.Max(1, value.SharedHosts)) / 4);
        double dnsLoad = Clamp01(Math.Log10(Math.Max(1, value.DnsDependencyCount)) / 2);
        // TTL in hours, held to 0.05..48, e.g. 3,600 seconds gives 1 hour and a DNS propagation of
        // 0.5 + 0.75 = 1.25 hours.
        double ttlHours = Math.Clamp(value.DnsTtlSeconds / 3600.0, 0.05, 48);
        double lengthPenalty = Clamp01((32 - Math.Clamp(value.PrefixLength, 16, 32)) / 16);
        // Example for IpPrefix with 100 shared hosts, a /32 prefix and no anycast: the first value
        // is 0.86 − 0.26 = 0.60 and the third is 0.04 + 0.25 = 0.29.
        return measure switch
        {
            RestrictionMeasure.None => new MeasureAssessment(1, 0, 0, 0, "Мера не выбрана."),
            RestrictionMeasure.DnsName => new MeasureAssessment(
                Clamp01(0.985 - dnsLoad * 0.035),
                Clamp01(0.9 - Math.Min(0.25, ttlHours / 96)),
                Clamp01(0.003 + dnsLoad * 0.035),
                0.5 + ttlHours * 0.75,
                "Кэш и TTL задерживают распространение; риск дают CNAME/зонные зависимости, а не соседние сайты на том же адресе."),
            RestrictionMeasure.HttpUrl => new MeasureAssessment(
                0.985,
                Clamp01(1 - value.EncryptedShare),
                0.003,
                0.8 + WeightedOperatorAverage(item => item.LatencyHours),
                "Точна для открытой HTTP-доли, но путь запроса недоступен внутри шифрованного HTTPS/HTTP/3."),
            RestrictionMeasure.TlsHostname => new MeasureAssessment(
                Clamp01(0.975 - value.EchShare * 0.08),
                Clamp01(value.EncryptedShare * (1 - value.EchShare) + 0.08),
                Clamp01(0.006 + dnsLoad * 0.015),
                1.2 + WeightedOperatorAverage(item => item.LatencyHours),
                "Видимость ClientHello зависит от ECH; мера относится к имени. Сам по себе QUIC имя не скрывает."),
            RestrictionMeasure.IpPrefix => new MeasureAssessment(
                Clamp01(0.86 - sharedLoad * 0.52 - (value.Anycast ? 0.2 : 0) - lengthPenalty * 0.22),
                Clamp01(value.RouteVisibility * (0.96 - (value.Anycast ? 0.08 : 0))),
                Clamp01(0.04 + sharedLoad * 0.5 + (value.Anycast ? 0.23 : 0) + lengthPenalty * 0.32),
                Math.Max(value.ConvergenceHours, 0.4 + WeightedOperatorAverage(item => item.LatencyHours) * 0.7),
                "Учебная оценка документационного префикса: общий хостинг и anycast дают высокий побочный эффект."),
            RestrictionMeasure.SearchDelisting => value.Transport == TransportProfile.SearchIndex
                ? new MeasureAssessment(0.99, 0.94, 0.004, 3.5, "Подходит для синтетического дела о поисковой выдаче.")
                : new MeasureAssessment(0.25, 0.06, 0.01, 3.5, "Не соответствует типу дела: ресурс останется напрямую доступным."),
            _ => new MeasureAssessment(0, 0, 1, 24, "Неизвестная мера.")
        };
    }

    /// <summary>
    /// Snapshots the state into a save object; capacities go into a new dictionary. LastActionError
    /// and the monitoring inputs are not part of the save.
    /// </summary>
    public RegulatorySaveData ExportSave() => new()
    {
        Version = SaveVersion,
        CurrentDay = _currentDay,
        CurrentHour = _currentHour,
        SimulationTime = _simulationTime,
        NextCaseAt = _nextCaseAt,
        NextCaseNumber = _nextCaseNumber,
        RandomSeed = _randomSeed,
        RandomPosition = _randomPosition,
        SelectedCaseId = SelectedCaseId,
        Capacities = _capacities.ToDictionary(item => item.Key, item => item.Value),
        Cases = Cases.Select(ToSave).ToList(),
        Operators = Operators.Select(ToSave).ToList()
    };

    /// <summary>
    /// Restores a save, but the caller's day and hour replace the saved clock: the saved
    /// CurrentDay, CurrentHour and SimulationTime are not read. A null save, a wrong version or a
    /// save without operators restarts a fresh game and returns false.
    /// </summary>
    public bool ImportSave(RegulatorySaveData save, int day, double hour)
    {
        LastActionError = "";
        if (save is null || save.Version != SaveVersion)
        {
            StartNew(day, hour);
            return Fail("Сохранение отсутствует или имеет неподдерживаемую версию.");
        }

        try
        {
            _currentDay = Math.Max(1, day);
            _currentHour = Math.Clamp(hour, 0, 23.999);
            _simulationTime = ToSimulationTime(_currentDay, _currentHour);
            List<RegulatoryCase> importedCases = [];
            HashSet<string> identifiers = new(StringComparer.Ordinal);
            foreach (RegulatoryCaseSave item in save.Cases ?? [])
            {
                // Null entries, blank ids and repeated ids are skipped, so the first case with a
                // given id wins.
                if (item is null || string.IsNullOrWhiteSpace(item.Id) || !identifiers.Add(item.Id)) continue;
                importedCases.Add(NormalizeCaseInvariants(FromSave(item)));
            }
            List<SyntheticOperator> importedOperators = [];
            foreach (OperatorSave item in save.Operators ?? [])
            {
                if (item is null) continue;
                // The running count feeds FromSave as the index for fallback operator names.
                importedOperators.Add(FromSave(item, importedOperators.Count));
            }
            if (importedOperators.Count == 0)
            {
                StartNew(day, hour);
                return Fail("В сохранении нет синтетических операторов.");
            }
            // Open cases sort ahead of closed ones, newest UpdatedAt first within each group,
            // before the cap applies.
            Cases = [.. importedCases.OrderBy(value => value.Stage == RegulatoryCaseStage.Closed).ThenByDescending(value => value.UpdatedAt).Take(MaximumStoredCases)];
            // At most 20 operators are kept; their shares are then rescaled to sum to 1.
            Operators = [.. importedOperators.Take(20)];
            NormalizeOperatorShares();
            _capacities.Clear();
            foreach (RegulatoryCapacity capacity in Enum.GetValues<RegulatoryCapacity>())
                _capacities[capacity] = Math.Clamp(save.Capacities?.GetValueOrDefault(capacity, 1) ?? 1, 0, 10);
            // The next arrival lands between 1 and 72 hours from now; a non-finite saved value
            // falls back to 18 hours.
            _nextCaseAt = Math.Clamp(FiniteOr(save.NextCaseAt, _simulationTime + 18), _simulationTime + 1, _simulationTime + 72);
            // Highest numeric suffix among CASE- ids, so new ids cannot repeat loaded ones; with
            // CASE-0042 loaded and a saved counter of 10, numbering resumes at 43.
            int maximumKnownNumber = Cases
                .Select(value => value.Id.StartsWith("CASE-", StringComparison.Ordinal) && int.TryParse(value.Id.AsSpan(5), out int number) ? number : 0)
                .DefaultIfEmpty(0)
                .Max();
            _nextCaseNumber = Math.Max(Math.Max(1, save.NextCaseNumber), maximumKnownNumber + 1);
            // A zero seed is replaced by DefaultSeed.
            _randomSeed = save.RandomSeed == 0 ? DefaultSeed : save.RandomSeed;
            // Replay costs one generator call per recorded draw, so the position is capped at
            // 2,000,000.
            RestoreRandom(_randomSeed, Math.Clamp(save.RandomPosition, 0L, 2_000_000L));
            // Keeps the saved selection if that case survived import; otherwise the first case
            // after sorting, or none.
            SelectedCaseId = Cases.Any(value => value.Id == save.SelectedCaseId) ? save.SelectedCaseId : Cases.FirstOrDefault()?.Id ?? "";
            _lastMonitoringNodes = 0;
            _lastTelemetryQuality = 0;
            Raise("Состояние восстановлено", "Синтетический регуляторный контур загружен.", "good");
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or ArithmeticException)
        {
            // Only these three exception kinds become a false return with the message; any other
            // exception propagates to the caller.
            return Fail("Сохранение не прошло проверку: " + exception.Message);
        }
    }

    /// <summary>
    /// These static helpers forward to RegulatoryDisplay for display text.
    /// </summary>
    public static string GetBasisName(LegalBasis value) => RegulatoryDisplay.GetBasisName(value);

    public static string GetPriorityName(CasePriority value) => RegulatoryDisplay.GetPriorityName(value);

    public static string GetStageName(RegulatoryCaseStage value) => RegulatoryDisplay.GetStageName(value);

    public static string GetMeasureName(RestrictionMeasure value) => RegulatoryDisplay.GetMeasureName(value);

    public static string GetCapacityName(RegulatoryCapacity value) => RegulatoryDisplay.GetCapacityName(value);

    public static string GetTechnicalSummary(RegulatoryCase value) => RegulatoryDisplay.GetTechnicalSummary(value);

    /// <summary>
    /// Adds one tick of work to a case. Intake and DecisionReady wait for the user, and Closed is
    /// finished, so those return early without touching UpdatedAt.
    /// </summary>
    private void AdvanceCase(RegulatoryCase value, double elapsed)
    {
        if (value.Stage is RegulatoryCaseStage.Intake or RegulatoryCaseStage.DecisionReady or RegulatoryCaseStage.Closed) return;
        double bonusMultiplier = value.Expedited ? 1.45 : 1;
        switch (value.Stage)
        {
            case RegulatoryCaseStage.Clarification:
                // Example: Legal level 1 gives 5.0 progress per hour, so a case with the legal
                // pool to itself clarifies in 20 hours, or about 13.8 hours when expedited.
                value.Progress += elapsed * (4.2 + GetCapacityLevel(RegulatoryCapacity.Legal) * 0.8) * bonusMultiplier * GetWorkShare(value, RegulatoryCapacity.Legal, RegulatoryCaseStage.Clarification, RegulatoryCaseStage.LegalReview);
                if (value.Progress >= 100)
                {
                    // Completing clarification makes NeedsClarification false for good and adds
                    // 0.2 to evidence quality, capped at 1.
                    value.ClarificationCompleted = true;
                    value.EvidenceQuality = Clamp01(value.EvidenceQuality + 0.2);
                    SetStage(value, RegulatoryCaseStage.LegalReview);
                    Raise("Уточнение получено", value.Id, "good");
                }
                break;
            case RegulatoryCaseStage.LegalReview:
                // Rechecked every tick, so a case in LegalReview that still lacks evidence is sent
                // back before it earns any progress.
                if (NeedsClarification(value))
                {
                    value.ClarificationRequested = true;
                    SetStage(value, RegulatoryCaseStage.Clarification);
                    Raise("Нужны дополнительные основания", value.Id, "warning");
                    break;
                }
                // Clarification and LegalReview cases share one legal pool, which is why both
                // stages are passed to GetWorkShare.
                value.Progress += elapsed * (5.5 + GetCapacityLevel(RegulatoryCapacity.Legal) * 1.6) * bonusMultiplier * GetWorkShare(value, RegulatoryCapacity.Legal, RegulatoryCaseStage.Clarification, RegulatoryCaseStage.LegalReview);
                if (value.Progress >= 100)
                {
                    // Example: evidence 0.7 at Legal level 1 with no clarification and no
                    // expediting gives 0.28 + 0.434 + 0.025 = 0.739.
                    value.LegalConfidence = Clamp01(0.28 + value.EvidenceQuality * 0.62 + GetCapacityLevel(RegulatoryCapacity.Legal) * 0.025 + (value.ClarificationCompleted ? 0.06 : 0) - (value.Expedited ? 0.055 : 0));
                    // The recommendation is fixed here from basis and evidence; later actions
                    // record decisions against it.
                    value.RestrictionRecommended = DetermineRestrictionRecommendation(value);
                    SetStage(value, RegulatoryCaseStage.TechnicalAnalysis);
                    Raise("Правовая проверка завершена", value.Id, value.LegalConfidence < 0.65 ? "warning" : "good");
                }
                break;
            case RegulatoryCaseStage.TechnicalAnalysis:
                value.Progress += elapsed * (4.8 + GetCapacityLevel(RegulatoryCapacity.Technical) * 1.7) * bonusMultiplier * GetWorkShare(value, RegulatoryCapacity.Technical, RegulatoryCaseStage.TechnicalAnalysis);
                if (value.Progress >= 100)
                {
                    // Example: 1,000 shared hosts, ECH 0.2, visibility 0.9, 4 paths and no anycast
                    // give 0.165 + 0.032 + 0.012 + 0.032 = 0.241.
                    double scaleRisk = Math.Log10(Math.Max(1, value.SharedHosts)) * 0.055 + value.EchShare * 0.16 + (1 - value.RouteVisibility) * 0.12 + Math.Min(0.08, value.PathDiversity * 0.008) + (value.Anycast ? 0.08 : 0);
                    value.TechnicalConfidence = Clamp01(0.58 + value.EvidenceQuality * 0.25 + GetCapacityLevel(RegulatoryCapacity.Technical) * 0.035 - scaleRisk - (value.Expedited ? 0.045 : 0));
                    SetStage(value, RegulatoryCaseStage.DecisionReady);
                    Raise("Анализ готов", value.Id + ": выберите соразмерную меру.", "neutral");
                }
                break;
            case RegulatoryCaseStage.Deployment:
                double integrationBonus = GetCapacityLevel(RegulatoryCapacity.OperatorIntegration);
                // Operator speed falls with queue length: compliance 0.9, automation 0.8 and queue
                // 2 give 0.9 × 0.89 / 1.16 ≈ 0.69.
                double operatorSpeed = WeightedOperatorAverage(item => item.Compliance * (0.45 + item.Automation * 0.55) / (1 + item.Queue * 0.08));
                // The 0.65-hour floor limits the speed-up for measures that propagate almost
                // instantly.
                double targetHours = Math.Max(0.65, AssessMeasure(value, value.SelectedMeasure).PropagationHours);
                // Progress per hour is inversely proportional to the measure's propagation time,
                // so slow measures such as long-TTL DNS take longer to deploy.
                value.DeploymentProgress += elapsed * (4.5 + integrationBonus * 1.55) * operatorSpeed * 3 / targetHours * GetWorkShare(value, RegulatoryCapacity.OperatorIntegration, RegulatoryCaseStage.Deployment);
                value.DeploymentProgress = Math.Min(100, value.DeploymentProgress);
                MeasureAssessment assessment = AssessMeasure(value, value.SelectedMeasure);
                // Reachability falls in proportion to deployment progress, coverage and mean
                // compliance; at 50% progress with coverage 0.9 and compliance 0.9 it is 1 − 0.405
                // = 0.595.
                value.Reachability = Clamp01(1 - assessment.Coverage * (value.DeploymentProgress / 100) * WeightedOperatorAverage(item => item.Compliance));
                if (value.DeploymentProgress >= 100)
                {
                    foreach (SyntheticOperator synthetic in Operators)
                    {
                        // On completion, operators with a queue under 1.2 gain 0.003 compliance;
                        // the others lose 0.0025 per queued unit, at most 0.018. Each queue then
                        // drops by 0.7.
                        double overloadPenalty = Math.Min(0.018, synthetic.Queue * 0.0025);
                        synthetic.Compliance = Clamp01(synthetic.Compliance + (synthetic.Queue < 1.2 ? 0.003 : -overloadPenalty));
                        synthetic.Queue = Math.Max(0, synthetic.Queue - 0.7);
                    }
                    SetStage(value, RegulatoryCaseStage.Verification);
                    Raise("Исполнение завершено", value.Id + ": требуется независимая проверка.", "neutral");
                }
                break;
            case RegulatoryCaseStage.Verification:
                // Without monitoring nodes from the last Advance, a Verification case stays
                // frozen.
                if (_lastMonitoringNodes > 0)
                {
                    double monitoringBonus = GetCapacityLevel(RegulatoryCapacity.Monitoring);
                    double meanTelemetry = WeightedOperatorAverage(item => item.Telemetry);
                    // Example: 4 nodes, telemetry quality 1 and mean operator telemetry 1 give
                    // collection 2. At Monitoring level 1 that is 4.7 progress per hour, so the 60
                    // needed by VerifySelected takes about 12.8 hours.
                    double collection = Math.Sqrt(_lastMonitoringNodes) * (0.35 + _lastTelemetryQuality * 0.65) * (0.55 + meanTelemetry * 0.45);
                    value.MonitoringProgress += elapsed * (1.7 + monitoringBonus * 0.65) * collection * GetWorkShare(value, RegulatoryCapacity.Monitoring, RegulatoryCaseStage.Verification);
                    value.MonitoringProgress = Math.Min(100, value.MonitoringProgress);
                }
                break;
            case RegulatoryCaseStage.Remediation:
                // Remediation is not sped up by Expedited; it uses only the Appeals level and its
                // work share.
                value.Progress += elapsed * (3.2 + GetCapacityLevel(RegulatoryCapacity.Appeals) * 1.1) * GetWorkShare(value, RegulatoryCapacity.Appeals, RegulatoryCaseStage.Remediation);
                value.Progress = Math.Min(100, value.Progress);
                break;
        }
        // Every case that reaches this line gets a fresh UpdatedAt, even when it made no progress,
        // which affects archive order and import sorting.
        value.UpdatedAt = _simulationTime;
    }

    /// <summary>
    /// Turns a verified deployment into measured outcomes, then decides between remediation and
    /// closure.
    /// </summary>
    private void CompleteVerification(RegulatoryCase value)
    {
        MeasureAssessment assessment = AssessMeasure(value, value.SelectedMeasure);
        double operatorCompliance = WeightedOperatorAverage(item => item.Compliance);
        double monitoring = Clamp01(0.35 + _lastTelemetryQuality * 0.4 + Math.Min(0.2, Math.Sqrt(_lastMonitoringNodes) * 0.04) + GetCapacityLevel(RegulatoryCapacity.Monitoring) * 0.015);
        double uncertainty = (1 - value.TechnicalConfidence) * 0.18 + (1 - operatorCompliance) * 0.12;
        // Measured collateral scales expected collateral by 0.82 plus an uncertainty term and adds
        // 18% of the imprecision, e.g. collateral 0.1, precision 0.9 and uncertainty 0.05 give
        // 0.087 + 0.018 = 0.105.
        value.MeasuredCollateral = Clamp01(assessment.Collateral * (0.82 + uncertainty) + (1 - assessment.Precision) * 0.18);
        value.OriginalMeasure = value.SelectedMeasure;
        value.ResidualCollateral = value.MeasuredCollateral;
        // Better monitoring narrows reachability: the coverage term is weighted from 72% with no
        // monitoring up to 100% at full monitoring.
        value.Reachability = Clamp01(1 - assessment.Coverage * operatorCompliance * (0.72 + monitoring * 0.28));
        value.ObservedPacketLoss = Clamp01((1 - _lastTelemetryQuality) * 0.18 + (1 - operatorCompliance) * 0.04);
        // Only the protocol the measure acts on reports the reduced reachability; the other
        // protocols show near-normal success less packet loss.
        value.DnsSuccess = value.SelectedMeasure == RestrictionMeasure.DnsName ? value.Reachability : Clamp01(0.985 - value.ObservedPacketLoss);
        value.TlsSuccess = value.SelectedMeasure is RestrictionMeasure.TlsHostname or RestrictionMeasure.IpPrefix ? value.Reachability : Clamp01(0.965 - value.ObservedPacketLoss);
        value.HttpSuccess = value.Reachability;
        // Example: 4 paths, 1 hour of convergence and no anycast give 28 + 18 + 7 + 8 = 61 ms,
        // inside the 12–260 band.
        value.MedianRttMs = Math.Clamp(28 + value.PathDiversity * 4.5 + value.ConvergenceHours * 7 + (value.Anycast ? -6 : 8), 12, 260);
        value.JitterMs = Math.Clamp(2.5 + value.PathDiversity * 0.9 + (1 - _lastTelemetryQuality) * 18, 1, 80);
        value.VerificationCompleted = true;

        double legalSensitivity = 1 - value.LegalConfidence;
        double precisionSensitivity = assessment.Precision < 0.6 || assessment.Coverage < 0.2 ? 1 : 0;
        double decisionSensitivity = value.RestrictionRecommended ? 0 : 1;
        // Example: legal confidence 0.8, collateral 0.1, adequate precision and a recommended
        // restriction give 0.104 + 0.075 = 0.179, below the 0.42 appeal threshold.
        double sensitivity = legalSensitivity * 0.52 + value.MeasuredCollateral * 0.75 + precisionSensitivity * 0.35 + decisionSensitivity * 0.42;
        value.AppealFiled = sensitivity >= 0.42;
        // Remediation is required on an appeal, on measured collateral of 0.16 or more, on a
        // low-precision or low-coverage measure, or when a restriction was not recommended, so
        // acting against the recommendation always leads to remediation.
        value.RemediationRequired = value.AppealFiled || value.MeasuredCollateral >= 0.16 || precisionSensitivity > 0 || decisionSensitivity > 0;
        if (value.RemediationRequired)
        {
            SetStage(value, RegulatoryCaseStage.Remediation);
            Raise("Требуется исправление", value.Id + ": побочный эффект или несоответствие меры выявлены мониторингом.", "bad");
        }
        else
        {
            Close(value);
            Raise("Дело проверено и закрыто", value.Id, "good");
        }
    }

    /// <summary>
    /// Takes its random draws in a fixed order. Adding, removing or reordering draws changes every
    /// later case for a seed and makes saved RandomPosition values land on different draws.
    /// </summary>
    private void GenerateCase()
    {
        // The counter only increases, so ids never repeat within a game.
        int number = _nextCaseNumber++;
        string id = $"CASE-{number:0000}";
        TransportProfile transport = (TransportProfile)NextInt(0, 5);
        double encrypted, quic, evidence;
        switch (transport)
        {
            case TransportProfile.HttpDominant: encrypted = Range(0.08, 0.34); break;
            case TransportProfile.TlsDominant: encrypted = Range(0.72, 0.96); break;
            case TransportProfile.QuicDominant: encrypted = Range(0.78, 0.98); break;
            case TransportProfile.SearchIndex: encrypted = Range(0.65, 0.92); break;
            default: encrypted = Range(0.4, 0.82); break;
        }
        switch (transport)
        {
            case TransportProfile.QuicDominant: quic = Range(0.58, 0.9); break;
            case TransportProfile.TlsDominant: quic = Range(0.12, 0.38); break;
            case TransportProfile.SearchIndex: quic = Range(0.08, 0.28); break;
            default: quic = Range(0.02, 0.32); break;
        }
        LegalBasis basis = (LegalBasis)NextInt(0, 6);
        CasePriority priority = (CasePriority)NextInt(0, 4);
        evidence = Range(0.38, 0.93);
        // Such referrals also get evidence at or below 0.5, under the 0.52 threshold, so
        // NeedsClarification holds for them either way.
        if (basis == LegalBasis.IncompleteReferral) evidence = Math.Min(evidence, 0.5);
        // Deadlines: Critical 30 hours, Urgent 48, Elevated 72, and 120 for any other priority.
        double deadline = priority switch
        {
            CasePriority.Critical => 30,
            CasePriority.Urgent => 48,
            CasePriority.Elevated => 72,
            _ => 120
        };
        RegulatoryCase created = new()
        {
            Id = id,
            FictionalResource = $"case-{number:0000}",
            Basis = basis,
            Initiator = NextInt(0, 4) switch { 0 => "Учебная судебная канцелярия", 1 => "Синтетический заявитель", 2 => "Модельная надзорная группа", _ => "Тестовый общественный центр" },
            Priority = priority,
            Stage = RegulatoryCaseStage.Intake,
            Transport = transport,
            EvidenceQuality = evidence,
            SharedHosts = NextInt(1, 1500),
            DnsDependencyCount = NextInt(1, 24),
            DnsTtlSeconds = NextInt(5, 1441) * 60,
            EncryptedShare = encrypted,
            QuicShare = Math.Min(encrypted, quic),
            EchShare = Math.Min(encrypted, Range(0.02, 0.48)),
            Anycast = NextDouble() < 0.24,
            PrefixLength = NextInt(24, 33),
            RouteVisibility = Range(0.72, 0.995),
            PathDiversity = NextInt(2, 10),
            ConvergenceHours = Range(0.15, 6.5),
            TrafficShare = Range(0.002, 0.08),
            DeadlineHours = deadline,
            DeadlineAt = _simulationTime + deadline,
            Reachability = 1,
            CreatedAt = _simulationTime,
            UpdatedAt = _simulationTime,
            StageStartedAt = _simulationTime
        };
        Cases.Add(created);
        Raise("Поступило синтетическое дело", id, "neutral");
    }

    /// <summary>
    /// Once clarification has completed this is always false; before that it holds for incomplete
    /// referrals or evidence under 0.52.
    /// </summary>
    private bool NeedsClarification(RegulatoryCase value)
        => !value.ClarificationCompleted && (value.Basis == LegalBasis.IncompleteReferral || value.EvidenceQuality < 0.52);

    /// <summary>
    /// A court decision always recommends a restriction; other bases need evidence at or above
    /// their threshold, and any other basis never does.
    /// </summary>
    private static bool DetermineRestrictionRecommendation(RegulatoryCase value)
        => value.Basis switch
        {
            LegalBasis.CourtDecision => true,
            LegalBasis.EmergencyProvision => value.EvidenceQuality >= 0.5,
            LegalBasis.ProsecutorRequest => value.EvidenceQuality >= 0.58,
            LegalBasis.RegulatorOrder => value.EvidenceQuality >= 0.6,
            LegalBasis.StatutoryNotice => value.EvidenceQuality >= 0.55,
            _ => false
        };

    /// <summary>
    /// Resets only the generic Progress; DeploymentProgress and MonitoringProgress are reset by the
    /// callers that need it.
    /// </summary>
    private void SetStage(RegulatoryCase value, RegulatoryCaseStage stage)
    {
        value.Stage = stage;
        value.Progress = 0;
        value.StageStartedAt = _simulationTime;
        value.UpdatedAt = _simulationTime;
    }

    /// <summary>
    /// ClosedAt is set after SetStage, so it equals the same timestamp as StageStartedAt and
    /// UpdatedAt.
    /// </summary>
    private void Close(RegulatoryCase value)
    {
        SetStage(value, RegulatoryCaseStage.Closed);
        value.ClosedAt = _simulationTime;
    }

    /// <summary>
    /// Keeps the 60 most recently closed cases, using UpdatedAt when ClosedAt is missing, and
    /// removes older closed ones; open cases are never pruned.
    /// </summary>
    private void PruneArchive()
    {
        List<RegulatoryCase> obsolete = Cases
            .Where(value => value.Stage == RegulatoryCaseStage.Closed)
            .OrderByDescending(value => value.ClosedAt ?? value.UpdatedAt)
            .Skip(MaximumArchiveCases)
            .ToList();
        if (obsolete.Count == 0) return;
        bool selectedWasObsolete = obsolete.Any(value => value.Id == SelectedCaseId);
        foreach (RegulatoryCase value in obsolete)
            Cases.Remove(value);
        if (selectedWasObsolete)
            SelectedCaseId = Cases.OrderBy(value => value.Stage == RegulatoryCaseStage.Closed).ThenByDescending(value => value.Priority).FirstOrDefault()?.Id ?? "";
    }

    /// <summary>
    /// Clears the previous error and records "select a case first" when nothing is selected, so
    /// callers only need the null check.
    /// </summary>
    private RegulatoryCase? RequireSelected()
    {
        LastActionError = "";
        RegulatoryCase? value = SelectedCase;
        if (value is null) Fail("Сначала выберите дело.");
        return value;
    }

    private bool Fail(string error)
    {
        LastActionError = error;
        return false;
    }

    private void Raise(string title, string body, string tone)
        => EventRaised?.Invoke(title, body, tone);

    /// <summary>
    /// A decision scores 0.68 + 0.32 × confidence when it matches the recommendation and at most
    /// 0.30 when it does not, minus 0.12 on appeal. Example: a matching decision with confidence
    /// 0.8 scores 0.936, or 0.816 with an appeal.
    /// </summary>
    private double CalculateLegalAccuracy()
    {
        List<RegulatoryCase> decided = Cases.Where(value => value.VerificationCompleted || value.ClosedWithoutRestriction).ToList();
        if (decided.Count == 0) return 0;
        return Percent(decided.Average(value =>
        {
            bool restrictionWasRequired = value.RestrictionRecommended;
            bool restrictionWasUsed = !value.ClosedWithoutRestriction;
            double directDecision = restrictionWasUsed == restrictionWasRequired ? 0.68 + value.LegalConfidence * 0.32 : 0.18 + (1 - value.LegalConfidence) * 0.12;
            return Clamp01(directDecision - (value.AppealFiled ? 0.12 : 0));
        }));
    }

    private double CalculateTechnicalAccuracy()
    {
        List<RegulatoryCase> measured = Cases.Where(value => value.VerificationCompleted).ToList();
        if (measured.Count == 0) return 0;
        return Percent(measured.Average(value =>
        {
            // Uses the dispatched measure, falling back to the current selection if none was
            // recorded.
            RestrictionMeasure technicalMeasure = value.OriginalMeasure == RestrictionMeasure.None ? value.SelectedMeasure : value.OriginalMeasure;
            MeasureAssessment assessment = AssessMeasure(value, technicalMeasure);
            // Example: technical confidence 0.7, precision 0.9 and coverage 0.8 give 0.7 × 0.9 ×
            // 0.91 ≈ 0.573.
            return Clamp01(value.TechnicalConfidence * assessment.Precision * (0.55 + assessment.Coverage * 0.45));
        }));
    }

    private double CalculateCollateralRate()
    {
        List<RegulatoryCase> measured = Cases.Where(value => value.VerificationCompleted).ToList();
        if (measured.Count == 0) return 0;
        // Each case counts by its traffic share, with a floor of 0.0001 so zero-share cases still
        // have some weight.
        double weight = measured.Sum(value => Math.Max(0.0001, value.TrafficShare));
        return Percent(measured.Sum(value => value.MeasuredCollateral * Math.Max(0.0001, value.TrafficShare)) / weight);
    }

    private double CalculateSlaCompliance()
    {
        // Counts closed cases and open cases already past their deadline; open cases still within
        // their deadline don't count yet. Example: 3 closed on time out of 4 eligible gives 75.
        List<RegulatoryCase> eligible = Cases.Where(value => value.ClosedAt is not null || _simulationTime > value.DeadlineAt).ToList();
        if (eligible.Count == 0) return 0;
        return Percent(eligible.Count(value => value.ClosedAt is not null && value.ClosedAt.Value <= value.DeadlineAt) / (double)eligible.Count);
    }

    /// <summary>
    /// Gives a case's share of a capacity's staff among all cases in the listed stages. Example:
    /// Legal level 1 gives 1.6 staff; with one Critical and two Routine cases the total weight is
    /// 4, so the Critical case gets 0.8 and each Routine 0.4. A case alone in its stages always
    /// gets 1.
    /// </summary>
    private double GetWorkShare(RegulatoryCase current, RegulatoryCapacity capacity, params RegulatoryCaseStage[] stages)
    {
        HashSet<RegulatoryCaseStage> activeStages = stages.ToHashSet();
        List<RegulatoryCase> active = Cases.Where(value => activeStages.Contains(value.Stage)).ToList();
        static double PriorityWeight(RegulatoryCase value) => value.Priority switch
        {
            CasePriority.Critical => 2,
            CasePriority.Urgent => 1.6,
            CasePriority.Elevated => 1.25,
            _ => 1
        };
        if (active.Count <= 1) return 1;
        double staff = 0.9 + GetCapacityLevel(capacity) * 0.7;
        double totalPriority = active.Sum(PriorityWeight);
        // Capped at 1, so extra staff never lets a case run faster than its base rate.
        return Math.Min(1, staff * PriorityWeight(current) / totalPriority);
    }

    /// <summary>
    /// Negative shares count as zero, and when no share is positive a plain average is used; with
    /// no operators the result is 0.
    /// </summary>
    private double WeightedOperatorAverage(Func<SyntheticOperator, double> selector)
    {
        if (Operators.Count == 0) return 0;
        double totalShare = Operators.Sum(value => Math.Max(0, value.TrafficShare));
        if (totalShare <= 0) return Operators.Average(selector);
        return Operators.Sum(value => selector(value) * Math.Max(0, value.TrafficShare)) / totalShare;
    }

    /// <summary>
    /// Rescales shares to sum to 1, e.g. 0.5, 0.5 and 1 become 0.25, 0.25 and 0.5; when the total
    /// is not positive every operator gets an equal share. ImportSave calls it only after checking
    /// that operators exist.
    /// </summary>
    private void NormalizeOperatorShares()
    {
        double total = Operators.Sum(value => value.TrafficShare);
        if (total <= 0)
        {
            double equal = 1.0 / Operators.Count;
            foreach (SyntheticOperator operatorValue in Operators)
                operatorValue.TrafficShare = equal;
            return;
        }
        foreach (SyntheticOperator operatorValue in Operators)
            operatorValue.TrafficShare /= total;
    }

    /// <summary>
    /// Rebuilds the generator from the seed and calls Next once per recorded draw, leaving the
    /// counter equal to the requested position.
    /// </summary>
    private void RestoreRandom(int seed, long position)
    {
        _random = new Random(seed);
        _randomPosition = 0;
        for (long index = 0; index < position; index++)
        {
            _random.Next();
            _randomPosition++;
        }
    }

    private double NextDouble()
    {
        _randomPosition++;
        return _random.NextDouble();
    }

    private int NextInt(int minimum, int maximum)
    {
        _randomPosition++;
        return _random.Next(minimum, maximum);
    }

    /// <summary>
    /// Uses exactly one counted draw.
    /// </summary>
    private double Range(double minimum, double maximum) => minimum + NextDouble() * (maximum - minimum);

    /// <summary>
    /// Converts a day and hour into absolute hours, applying the same clamps that StartNew and
    /// Advance use.
    /// </summary>
    private static double ToSimulationTime(int day, double hour)
        => (Math.Max(1, day) - 1) * 24 + Math.Clamp(hour, 0, 23.999);

    private static double Clamp01(double value)
    {
        // NaN and infinities collapse to 0 rather than to a bound.
        if (!double.IsFinite(value)) return 0;
        return Math.Clamp(value, 0, 1);
    }

    /// <summary>
    /// Maps a 0..1 fraction to a percentage with two decimals, e.g. 0.8 becomes 80.
    /// </summary>
    private static double Percent(double value) => Math.Round(Clamp01(value) * 100, 2);

    private static double FiniteOr(double value, double fallback)
        => double.IsFinite(value) ? value : fallback;

    /// <summary>
    /// Accepts only non-blank names with no dot anywhere whose host (for absolute URIs) or first
    /// segment before '/', '\' or ':' starts with "case-" or "operator-", ignoring case.
    /// "case-0007" passes; "case-1.x" fails because of the dot.
    /// </summary>
    private static bool IsSafeSyntheticResource(string? resource)
    {
        if (string.IsNullOrWhiteSpace(resource)) return false;
        string value = resource.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)) value = uri.Host;
        else value = value.Split('/', '\\', ':')[0];
        return !resource.Contains('.') && (value.StartsWith("case-", StringComparison.OrdinalIgnoreCase) || value.StartsWith("operator-", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Field-for-field copy; any field added here needs a matching clamp in FromSave to survive a
    /// round trip.
    /// </summary>
    private static RegulatoryCaseSave ToSave(RegulatoryCase value) => new()
    {
        Id = value.Id,
        FictionalResource = value.FictionalResource,
        Basis = value.Basis,
        Initiator = value.Initiator,
        Priority = value.Priority,
        Stage = value.Stage,
        Transport = value.Transport,
        EvidenceQuality = value.EvidenceQuality,
        LegalConfidence = value.LegalConfidence,
        TechnicalConfidence = value.TechnicalConfidence,
        RestrictionRecommended = value.RestrictionRecommended,
        ClosedWithoutRestriction = value.ClosedWithoutRestriction,
        DecisionReason = value.DecisionReason,
        SharedHosts = value.SharedHosts,
        DnsDependencyCount = value.DnsDependencyCount,
        DnsTtlSeconds = value.DnsTtlSeconds,
        EncryptedShare = value.EncryptedShare,
        QuicShare = value.QuicShare,
        EchShare = value.EchShare,
        Anycast = value.Anycast,
        PrefixLength = value.PrefixLength,
        RouteVisibility = value.RouteVisibility,
        PathDiversity = value.PathDiversity,
        ConvergenceHours = value.ConvergenceHours,
        TrafficShare = value.TrafficShare,
        DeadlineHours = value.DeadlineHours,
        DeadlineAt = value.DeadlineAt,
        Progress = value.Progress,
        SelectedMeasure = value.SelectedMeasure,
        DeploymentProgress = value.DeploymentProgress,
        MonitoringProgress = value.MonitoringProgress,
        ExpectedCollateral = value.ExpectedCollateral,
        MeasuredCollateral = value.MeasuredCollateral,
        ResidualCollateral = value.ResidualCollateral,
        OriginalMeasure = value.OriginalMeasure,
        DnsSuccess = value.DnsSuccess,
        TlsSuccess = value.TlsSuccess,
        HttpSuccess = value.HttpSuccess,
        MedianRttMs = value.MedianRttMs,
        JitterMs = value.JitterMs,
        ObservedPacketLoss = value.ObservedPacketLoss,
        Reachability = value.Reachability,
        ClarificationRequested = value.ClarificationRequested,
        ClarificationCompleted = value.ClarificationCompleted,
        Expedited = value.Expedited,
        AppealFiled = value.AppealFiled,
        RemediationRequired = value.RemediationRequired,
        AccessResumed = value.AccessResumed,
        VerificationCompleted = value.VerificationCompleted,
        CreatedAt = value.CreatedAt,
        UpdatedAt = value.UpdatedAt,
        StageStartedAt = value.StageStartedAt,
        ClosedAt = value.ClosedAt
    };

    /// <summary>
    /// Rebuilds a case from saved data, clamping every field. The id is cut to 48 characters, the
    /// initiator to 100 and the reason to 240, and undefined enum values fall back to fixed
    /// defaults.
    /// </summary>
    private RegulatoryCase FromSave(RegulatoryCaseSave value)
    {
        string idCandidate = value.Id ?? "";
        string id = idCandidate.Length > 48 ? idCandidate[..48] : idCandidate;
        // A blank id takes the next generated number; this is not reached from ImportSave, which
        // skips blank ids.
        if (string.IsNullOrWhiteSpace(id)) id = $"CASE-{_nextCaseNumber:0000}";
        // A resource that fails the name check is replaced by the lowercased id.
        string resource = IsSafeSyntheticResource(value.FictionalResource) ? value.FictionalResource ?? id.ToLowerInvariant() : id.ToLowerInvariant();
        string initiatorCandidate = value.Initiator ?? "";
        string initiator = initiatorCandidate.Length > 100 ? initiatorCandidate[..100] : initiatorCandidate;
        string decisionReasonCandidate = value.DecisionReason ?? "";
        string decisionReason = decisionReasonCandidate.Length > 240 ? decisionReasonCandidate[..240] : decisionReasonCandidate;
        return new RegulatoryCase
        {
            Id = id,
            FictionalResource = resource,
            Basis = Enum.IsDefined(value.Basis) ? value.Basis : LegalBasis.StatutoryNotice,
            Initiator = initiator,
            Priority = Enum.IsDefined(value.Priority) ? value.Priority : CasePriority.Routine,
            Stage = Enum.IsDefined(value.Stage) ? value.Stage : RegulatoryCaseStage.Intake,
            Transport = Enum.IsDefined(value.Transport) ? value.Transport : TransportProfile.Mixed,
            EvidenceQuality = Clamp01(value.EvidenceQuality),
            LegalConfidence = Clamp01(value.LegalConfidence),
            TechnicalConfidence = Clamp01(value.TechnicalConfidence),
            RestrictionRecommended = value.RestrictionRecommended,
            ClosedWithoutRestriction = value.ClosedWithoutRestriction,
            DecisionReason = decisionReason,
            SharedHosts = Math.Clamp(value.SharedHosts, 1, 1_000_000),
            DnsDependencyCount = Math.Clamp(value.DnsDependencyCount, 1, 10_000),
            DnsTtlSeconds = Math.Clamp(value.DnsTtlSeconds, 60, 172_800),
            EncryptedShare = Clamp01(value.EncryptedShare),
            QuicShare = Clamp01(value.QuicShare),
            EchShare = Clamp01(value.EchShare),
            Anycast = value.Anycast,
            PrefixLength = Math.Clamp(value.PrefixLength, 16, 32),
            RouteVisibility = value.RouteVisibility <= 0 ? 0.85 : Clamp01(value.RouteVisibility),
            PathDiversity = Math.Clamp(value.PathDiversity <= 0 ? 3 : value.PathDiversity, 1, 64),
            ConvergenceHours = Math.Clamp(FiniteOr(value.ConvergenceHours, 1) <= 0 ? 1 : FiniteOr(value.ConvergenceHours, 1), 0.05, 72),
            TrafficShare = Clamp01(value.TrafficShare),
            DeadlineHours = Math.Clamp(FiniteOr(value.DeadlineHours, 120), 1, 24 * 365),
            DeadlineAt = Math.Max(0, FiniteOr(value.DeadlineAt, _simulationTime + 120)),
            Progress = Math.Clamp(FiniteOr(value.Progress, 0), 0, 100),
            SelectedMeasure = Enum.IsDefined(value.SelectedMeasure) ? value.SelectedMeasure : RestrictionMeasure.None,
            DeploymentProgress = Math.Clamp(FiniteOr(value.DeploymentProgress, 0), 0, 100),
            MonitoringProgress = Math.Clamp(FiniteOr(value.MonitoringProgress, 0), 0, 100),
            ExpectedCollateral = Clamp01(value.ExpectedCollateral),
            MeasuredCollateral = Clamp01(value.MeasuredCollateral),
            ResidualCollateral = Clamp01(value.ResidualCollateral),
            OriginalMeasure = Enum.IsDefined(value.OriginalMeasure) ? value.OriginalMeasure : RestrictionMeasure.None,
            DnsSuccess = Clamp01(value.DnsSuccess),
            TlsSuccess = Clamp01(value.TlsSuccess),
            HttpSuccess = Clamp01(value.HttpSuccess),
            MedianRttMs = Math.Clamp(FiniteOr(value.MedianRttMs, 0), 0, 10_000),
            JitterMs = Math.Clamp(FiniteOr(value.JitterMs, 0), 0, 5_000),
            ObservedPacketLoss = Clamp01(value.ObservedPacketLoss),
            Reachability = Clamp01(value.Reachability),
            ClarificationRequested = value.ClarificationRequested,
            ClarificationCompleted = value.ClarificationCompleted,
            Expedited = value.Expedited,
            AppealFiled = value.AppealFiled,
            RemediationRequired = value.RemediationRequired,
            AccessResumed = value.AccessResumed,
            VerificationCompleted = value.VerificationCompleted,
            CreatedAt = Math.Max(0, FiniteOr(value.CreatedAt, 0)),
            UpdatedAt = Math.Max(0, FiniteOr(value.UpdatedAt, 0)),
            StageStartedAt = Math.Max(0, FiniteOr(value.StageStartedAt, 0)),
            ClosedAt = value.ClosedAt is not null && double.IsFinite(value.ClosedAt.Value) ? Math.Max(0, value.ClosedAt.Value) : null
        };
    }

    /// <summary>
    /// Repairs saved combinations that live play cannot produce. Trace: an imported Closed case
    /// that was never verified returns to DecisionReady with ClosedAt cleared, while a verified
    /// Closed case keeps or gains ClosedAt and drops RemediationRequired.
    /// </summary>
    private RegulatoryCase NormalizeCaseInvariants(RegulatoryCase value)
    {
        // Restores the rule from GenerateCase that QUIC and ECH shares never exceed the encrypted
        // share.
        value.QuicShare = Math.Min(value.EncryptedShare, value.QuicShare);
        value.EchShare = Math.Min(value.EncryptedShare, value.EchShare);
        // A deadline at or before creation is rebuilt from DeadlineHours, at least one hour out.
        if (value.DeadlineAt <= value.CreatedAt)
            value.DeadlineAt = value.CreatedAt + Math.Max(1, value.DeadlineHours);
        // For cases past legal review, the recommendation is recomputed from basis and evidence
        // rather than trusted from the save.
        if (value.Stage is RegulatoryCaseStage.TechnicalAnalysis or RegulatoryCaseStage.DecisionReady or RegulatoryCaseStage.Deployment or RegulatoryCaseStage.Verification or RegulatoryCaseStage.Remediation or RegulatoryCaseStage.Closed && !value.ClosedWithoutRestriction)
            value.RestrictionRecommended = DetermineRestrictionRecommendation(value);

        // A closed-without-restriction case is forced into a consistent closed state with no
        // measure and full reachability, and the remaining repairs are skipped.
        if (value.ClosedWithoutRestriction)
        {
            value.Stage = RegulatoryCaseStage.Closed;
            value.SelectedMeasure = RestrictionMeasure.None;
            value.OriginalMeasure = RestrictionMeasure.None;
            value.RemediationRequired = false;
            value.AccessResumed = false;
            value.Reachability = 1;
            value.ClosedAt ??= Math.Max(value.UpdatedAt, value.CreatedAt);
            if (string.IsNullOrWhiteSpace(value.DecisionReason)) value.DecisionReason = "Дело закрыто без ограничительной меры.";
            return value;
        }

        // An execution-stage case without a selected measure takes its recorded original measure,
        // or returns to DecisionReady when there is none.
        if (value.Stage is RegulatoryCaseStage.Deployment or RegulatoryCaseStage.Verification or RegulatoryCaseStage.Remediation && value.SelectedMeasure == RestrictionMeasure.None)
        {
            if (value.OriginalMeasure != RestrictionMeasure.None)
            {
                value.SelectedMeasure = value.OriginalMeasure;
            }
            else
            {
                value.Stage = RegulatoryCaseStage.DecisionReady;
                value.Progress = 0;
                value.DeploymentProgress = 0;
                value.MonitoringProgress = 0;
            }
        }
        if (value.Stage == RegulatoryCaseStage.Deployment)
            value.OriginalMeasure = value.SelectedMeasure;
        // A Remediation case is treated as already verified and requiring remediation, so
        // ResumeAccess can act on it.
        if (value.Stage == RegulatoryCaseStage.Remediation)
        {
            value.RemediationRequired = true;
            value.VerificationCompleted = true;
            value.OriginalMeasure = value.OriginalMeasure == RestrictionMeasure.None ? value.SelectedMeasure : value.OriginalMeasure;
        }
        if (value.VerificationCompleted && value.OriginalMeasure == RestrictionMeasure.None)
            value.OriginalMeasure = value.SelectedMeasure;
        if (value.MeasuredCollateral > 0 && value.ResidualCollateral <= 0)
            value.ResidualCollateral = value.MeasuredCollateral;

        if (value.Stage == RegulatoryCaseStage.Closed)
        {
            if (!value.VerificationCompleted)
            {
                value.Stage = RegulatoryCaseStage.DecisionReady;
                value.ClosedAt = null;
            }
            else
            {
                value.ClosedAt ??= Math.Max(value.UpdatedAt, value.CreatedAt);
                value.RemediationRequired = false;
            }
        }
        else
        {
            // Only Closed cases keep a ClosedAt.
            value.ClosedAt = null;
        }

        // Resumed access always ends Closed; this runs after the ClosedAt clearing above, so such
        // a case gets its ClosedAt back here.
        if (value.AccessResumed)
        {
            value.Stage = RegulatoryCaseStage.Closed;
            value.RemediationRequired = false;
            value.Reachability = 1;
            value.ClosedAt ??= Math.Max(value.UpdatedAt, value.CreatedAt);
        }

        return value;
    }

    /// <summary>
    /// Operator fields are copied as they are; FromSave applies the bounds on the way back in.
    /// </summary>
    private static OperatorSave ToSave(SyntheticOperator value) => new()
    {
        FictionalName = value.FictionalName,
        TrafficShare = value.TrafficShare,
        Automation = value.Automation,
        Telemetry = value.Telemetry,
        Queue = value.Queue,
        Compliance = value.Compliance,
        LatencyHours = value.LatencyHours
    };

    private static SyntheticOperator FromSave(OperatorSave value, int index)
    {
        // A name that fails the check becomes a numbered fallback such as "operator-03" for the
        // third operator read.
        string name = IsSafeSyntheticResource(value.FictionalName) ? value.FictionalName! : $"operator-{index + 1:00}";
        // Shares are clamped to 0..1 here and rescaled later by NormalizeOperatorShares. Latency
        // defaults to 1 hour when not finite and is held to 0.05..72.
        return new SyntheticOperator
        {
            FictionalName = name,
            TrafficShare = Clamp01(value.TrafficShare),
            Automation = Clamp01(value.Automation),
            Telemetry = Clamp01(value.Telemetry),
            Queue = Math.Clamp(FiniteOr(value.Queue, 0), 0, 10_000),
            Compliance = Clamp01(value.Compliance),
            LatencyHours = Math.Clamp(FiniteOr(value.LatencyHours, 1), 0.05, 72)
        };
    }
}
