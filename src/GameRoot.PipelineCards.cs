/*
 * Builds the Godot controls for the pipeline and regulation side panel: a card per pipeline stage,
 * the active-incident card, the mandate-progress card and the regulatory case panel with its
 * stage-specific actions. Every builder reads state from _network, and the three void builders
 * plus the case panel append their result to _rightContent. Buttons send player input back through
 * _network methods such as BuyPipelineStage, ResolvePipelineIncident, AdvanceMandate or
 * RunRegulatoryAction. Values are read once when a control is built, and BoundFactRow,
 * BoundScoreRow and BindButtonState take lambdas for the parts that are re-read later.
 */
using System;
using System.Linq;
using Godot;

namespace AnonymousNet;

public partial class GameRoot
{
    /// <summary>
    /// Returns a card for one stage. Its border is red when the stage is overloaded (pressure above
    /// 1), amber when it is the current bottleneck, and neutral otherwise.
    /// </summary>
    private Control BuildPipelineStageCard(
        PipelineStageState stage,
        PipelineNetworkContext context)
    {
        // Capacity, pressure and the costs are computed once here. The bound lambdas below capture
        // these locals, so later refreshes reuse the capacity and pressure taken at build time.
        double capacity = _network.Pipeline.GetCapacity(stage, context);
        // Pressure is the smoothed arrival rate divided by capacity, for example 9 / 10 = 0.9. A
        // zero or negative capacity gives 0 rather than a division by zero.
        double pressure = capacity <= 0.0
            ? 0.0
            : stage.ArrivalRateEma / capacity;
        long upgradeCost = _network.Pipeline.GetStageUpgradeCost(stage.Kind);
        long automationCost =
            _network.Pipeline.GetAutomationMoneyCost(stage.Kind);
        double automationData =
            _network.Pipeline.GetAutomationDataCost(stage.Kind);

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);

        var header = new HBoxContainer();
        var name = UiKit.Label(
            IncrementalSimulation.GetStageName(stage.Kind),
            14
        );
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        header.AddChild(name);
        // The level tag is always cyan. The automation tag is green once any automation tier has
        // been bought and muted at tier 0.
        header.AddChild(Tag($"ур. {stage.Level}", UiKit.Cyan));
        header.AddChild(Tag(
            $"A{stage.AutomationTier}",
            stage.AutomationTier > 0 ? UiKit.Green : UiKit.Muted
        ));
        box.AddChild(header);

        box.AddChild(BoundFactRow(
            "Поток",
            () =>
                $"{NetworkSimulation.FormatFlow(stage.ArrivalRateEma)} → " +
                $"{NetworkSimulation.FormatFlow(capacity)}"
        ));
        // With arrival 9 and capacity 10 the text reads 90% with 1 of headroom, the bar shows 90
        // and the colour is amber, since 0.9 is above 0.82. With arrival 12 the text reads 120%
        // with headroom -2, the bar is clamped to 100 and the colour is red.
        box.AddChild(BoundScoreRow(
            () => $"Загрузка {pressure * 100.0:0}% · запас {(capacity - stage.ArrivalRateEma):0.#}",
            () => (float)(Math.Clamp(pressure, 0.0, 1.0) * 100.0),
            pressure > 1.0
                ? UiKit.Red
                : pressure > 0.82
                    ? UiKit.Amber
                    : UiKit.Cyan
        ));

        var actions = new VBoxContainer();
        actions.AddThemeConstantOverride("separation", 4);
        // Disabled here uses the cost computed at build time. BindButtonState below keeps it
        // current as the budget or the cost changes.
        var expand = new Button
        {
            Text =
                $"УВЕЛИЧИТЬ МОЩНОСТЬ · +55% · {NetworkSimulation.FormatNumber(upgradeCost)} ₽",
            Disabled = _network.Budget < upgradeCost,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipText = true,
            TooltipText = "+55% мощности этой стадии."
        };
        // The upgrade button is accented only on the stage that is currently the pipeline's
        // bottleneck.
        UiKit.SkinButton(
            expand,
            _network.Pipeline.Bottleneck.Kind == stage.Kind,
            compact: true
        );
        // The kind is copied into its own local so the Pressed handler always buys this card's
        // stage.
        var capturedKind = stage.Kind;
        expand.Pressed += () => _network.BuyPipelineStage(capturedKind);
        BindButtonState(expand, () =>
            _network.Budget < _network.Pipeline.GetStageUpgradeCost(stage.Kind)
        );
        actions.AddChild(expand);

        // A non-positive automation money cost is the signal that no further tier exists. The
        // button then shows the maximum-tier text and stays disabled.
        bool automationMax = automationCost <= 0;
        var automationText = automationMax
            ? "Автоматизация: максимум"
            : $"A{stage.AutomationTier + 1} · {NetworkSimulation.FormatNumber(automationCost)} ₽ + {NetworkSimulation.FormatFlow(automationData, "")} данных";
        // Automation needs both money and validated data. The 0.0001 margin lets the data check
        // pass when ValidatedData falls short of the cost only by floating-point rounding.
        var automation = new Button
        {
            Text = automationText,
            Disabled = automationMax ||
                _network.Budget < automationCost ||
                _network.Pipeline.ValidatedData + 0.0001 < automationData,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClipText = true,
            TooltipText = automationMax
                ? IncrementalSimulation.GetAutomationTierName(stage.AutomationTier)
                : "Кратное ускорение требует денег и подтверждённой выборки."
        };
        UiKit.SkinButton(automation, false, compact: true);
        automation.Pressed += () => _network.BuyPipelineAutomation(
            stage.Kind
        );
        // The refresh predicate re-reads both costs each time instead of using the captured ones.
        // Its rules are the same as the initial Disabled: maximum tier, not enough budget, or not
        // enough validated data.
        BindButtonState(automation, () =>
        {
            long cost = _network.Pipeline.GetAutomationMoneyCost(stage.Kind);
            return cost <= 0 ||
                _network.Budget < cost ||
                _network.Pipeline.ValidatedData + 0.0001 <
                    _network.Pipeline.GetAutomationDataCost(stage.Kind);
        });
        actions.AddChild(automation);
        box.AddChild(actions);

        return UiKit.Card(
            box,
            pressure > 1.0
                ? UiKit.Red
                : _network.Pipeline.Bottleneck.Kind == stage.Kind
                    ? UiKit.Amber
                    : UiKit.Border
        );
    }

    /// <summary>
    /// Appends either a quiet "all normal" card or the active incident with one button per
    /// available choice.
    /// </summary>
    private void BuildIncidentCard()
    {
        var pipeline = _network.Pipeline;
        var incident = pipeline.ActiveIncident;
        // With no active incident, a green status card is added and the method returns early, so
        // no choice buttons are built.
        if (incident is null)
        {
            var quiet = new HBoxContainer();
            quiet.AddChild(Tag("ШТАТНО", UiKit.Green));
            var quietText = UiKit.Label(
                "Исключений нет. Политика продолжает управлять потоком без ручной обработки.",
                11,
                UiKit.Muted
            );
            quietText.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            quietText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            quiet.AddChild(quietText);
            _rightContent.AddChild(UiKit.Card(quiet, UiKit.Green));
            return;
        }

        var container = new VBoxContainer();
        container.AddThemeConstantOverride("separation", 5);
        var header = new HBoxContainer();
        var title = UiKit.Label(incident.Title, 15, UiKit.Amber);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        header.AddChild(title);
        header.AddChild(Tag("ИСКЛЮЧЕНИЕ", UiKit.Amber));
        container.AddChild(header);
        container.AddChild(UiKit.Label(
            "СЛУЖЕБНЫЙ СИГНАЛ",
            11,
            UiKit.Cyan
        ));
        var body = UiKit.Label(
            incident.Body,
            11,
            UiKit.Muted
        );
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        container.AddChild(body);
        // The choices are read once when the card is built. Each button passes its array index, so
        // ResolvePipelineIncident receives the position in the array that GetIncidentChoices
        // returned.
        var choices = pipeline.GetIncidentChoices();
        for (int i = 0; i < choices.Length; i++)
        {
            var choice = choices[i];
            var button = new Button
            {
                Text = $"{choice.Title} · {choice.Consequence}",
                TooltipText = choice.Description
            };
            // Only the first choice is drawn as the accented option.
            UiKit.SkinButton(button, accent: i == 0, compact: true);
            // The loop variable is copied so each handler keeps its own index rather than the
            // final value of i.
            int captured = i;
            button.Pressed += () =>
                _network.ResolvePipelineIncident(captured);
            container.AddChild(button);
        }
        _rightContent.AddChild(
            UiKit.Card(container, UiKit.Amber, padding: 9.0F)
        );
    }

    /// <summary>
    /// Appends the card showing progress toward the next mandate scale, the advance button and the
    /// lifetime audit summary.
    /// </summary>
    private void BuildMandateCard()
    {
        var pipeline = _network.Pipeline;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 5);
        box.AddChild(UiKit.Caps(
            "СЛЕДУЮЩИЙ МАСШТАБ",
            9,
            UiKit.Muted
        ));
        // A non-positive next requirement means the top scale has been reached. Only the final
        // message and the audit row are then shown.
        if (pipeline.NextMandateRequirement <= 0.0)
        {
            box.AddChild(UiKit.Label(
                "Предельный масштаб достигнут. Дальше - аудит стандартов.",
                12,
                UiKit.Green
            ));
        }
        else
        {
            // The 0.5 margin keeps the check mark in step with the rounded numbers. Verified 999.6
            // against a requirement of 1000 displays as "1 000 / 1 000" and also gets ✓, because
            // 999.6 + 0.5 ≥ 1000.
            box.AddChild(BoundScoreRow(
                () => (pipeline.RevisionVerified + 0.5 >= pipeline.NextMandateRequirement ? "✓" : "○") +
                    $" {NetworkSimulation.FormatNumber((long)Math.Round(pipeline.RevisionVerified))} / " +
                    $"{NetworkSimulation.FormatNumber((long)Math.Round(pipeline.NextMandateRequirement))} проверок",
                () => pipeline.NextMandateRequirement <= 0.0
                    ? 100f
                    : (float)(Math.Clamp(
                        pipeline.RevisionVerified / pipeline.NextMandateRequirement,
                        0.0,
                        1.0
                    ) * 100.0),
                UiKit.Cyan
            ));
            // Quality is compared against the required average quality, both shown as percentages.
            box.AddChild(BoundFactRow(
                "Качество",
                () => $"{(pipeline.AverageQuality >= pipeline.NextMandateQuality ? "✓" : "○")} {pipeline.AverageQuality:0.0}% / {pipeline.NextMandateQuality:0}%"
            ));
            box.AddChild(BoundFactRow(
                "Состояние сети",
                () => _network.NextMandateNetworkRequirement
            ));
            // When advancing is blocked, the button text is the block reason from _network. The
            // second BindButtonState lambda keeps both the text and the disabled state current.
            var advance = new Button
            {
                Text = _network.CanAdvanceMandate
                    ? "РАСШИРИТЬ МАСШТАБ"
                    : _network.MandateAdvanceBlockReason,
                Disabled = !_network.CanAdvanceMandate
            };
            UiKit.SkinButton(advance, accent: _network.CanAdvanceMandate);
            advance.Pressed += () => _network.AdvanceMandate();
            BindButtonState(advance, () =>
                !_network.CanAdvanceMandate
            , () =>
                _network.CanAdvanceMandate
                    ? "РАСШИРИТЬ МАСШТАБ"
                    : _network.MandateAdvanceBlockReason
            );
            box.AddChild(advance);
        }
        box.AddChild(BoundFactRow(
            "Аудит",
            () => $"стандарты {pipeline.Standards} · {pipeline.LifetimeVerified:0} проверено за всё время"
        ));
        // The border colour reflects CanAdvanceMandate as it was when the card was built.
        _rightContent.AddChild(UiKit.Card(
            box,
            _network.CanAdvanceMandate
                ? UiKit.Green
                : UiKit.Border
        ));
    }

    /// <summary>
    /// Formats a duration in hours. Infinite, NaN or values of 999999 and above give "∞". Values
    /// under one hour become whole minutes (0.25 gives "15 мин"), and anything else keeps one
    /// decimal (2.5 gives "2.5 ч").
    /// </summary>
    private static string FormatHours(double hours)
    {
        if (!double.IsFinite(hours) || hours >= 999999.0)
        {
            return "∞";
        }
        if (hours < 1.0)
        {
            return $"{hours * 60.0:0} мин";
        }
        return $"{hours:0.#} ч";
    }

    /// <summary>
    /// Appends the regulatory panel: backlog and on-time metrics, a strip of up to ten case
    /// buttons, then the details and actions of the selected case.
    /// </summary>
    private void BuildLegacyCasesPanel()
    {
        var regulation = _network.Regulation;
        _rightContent.AddChild(UiKit.Caps(
            "РЕГУЛЯТОРНЫЙ КОНТУР",
            11,
            UiKit.Cyan
        ));

        var metrics = new GridContainer { Columns = 2 };
        metrics.AddThemeConstantOverride("h_separation", 7);
        metrics.AddThemeConstantOverride("v_separation", 7);
        metrics.AddChild(StatCard(
            "ОЧЕРЕДЬ",
            regulation.Backlog.ToString(),
            UiKit.Cyan
        ));
        // Game time is converted to absolute hours from the start of day 1. Day 3 at hour 5 gives
        // (3 - 1) × 24 + 5 = 53.
        double currentTime = ((_network.Day - 1.0) * 24.0) + _network.Hour;
        // The on-time share is only meaningful once some case is closed or past its deadline.
        // Until then the card shows "нет выборки" in muted colour instead of a percentage.
        bool hasSlaSample = regulation.Cases.Any(value =>
            value.ClosedAt.HasValue || value.DeadlineAt < currentTime
        );
        metrics.AddChild(StatCard(
            "В СРОК",
            hasSlaSample
                ? $"{regulation.SlaCompliance:0.0}%"
                : "нет выборки",
            hasSlaSample
                ? regulation.SlaCompliance >= 75.0
                    ? UiKit.Green
                    : UiKit.Amber
                : UiKit.Muted
        ));
        _rightContent.AddChild(metrics);

        _rightContent.AddChild(UiKit.Caps(
            "ДЕЛА",
            10,
            UiKit.Muted
        ));
        var caseStrip = new HFlowContainer();
        caseStrip.AddThemeConstantOverride("h_separation", 4);
        caseStrip.AddThemeConstantOverride("v_separation", 4);
        // Open cases sort before closed ones, because false orders before true. Within that,
        // higher priority comes first and then the earlier deadline. Only the first ten are shown.
        foreach (var item in regulation.Cases
            .OrderBy(value => value.Stage == RegulatoryCaseStage.Closed)
            .ThenByDescending(value => value.Priority)
            .ThenBy(value => value.DeadlineAt)
            .Take(10))
        {
            bool current = item.Id == regulation.SelectedCaseId;
            var button = new Button
            {
                Text = $"{item.Id.Replace("CASE-", "#")}\n{ShortStageName(item.Stage)}",
                CustomMinimumSize = new Vector2(68.0F, 40.0F),
                TooltipText = RegulatoryDisplay.GetStageName(item.Stage)
            };
            UiKit.SkinButton(button, current, compact: true);
            button.AddThemeFontSizeOverride("font_size", 10);
            var capturedId = item.Id;
            // Selecting a case goes through RunRegulatoryAction with the captured id rather than
            // changing the selection directly.
            button.Pressed += () =>
                _network.RunRegulatoryAction(value => value.SelectCase(capturedId));
            caseStrip.AddChild(button);
        }
        _rightContent.AddChild(caseStrip);

        var selected = regulation.SelectedCase;
        // With no selected case, a short message ends the panel and no details or actions are
        // built.
        if (selected is null)
        {
            var empty = UiKit.Label(
                "В очереди нет выбранного дела.",
                13,
                UiKit.Muted
            );
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rightContent.AddChild(empty);
            return;
        }

        _rightContent.AddChild(UiKit.Separator());
        var header = new HBoxContainer();
        var id = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        id.AddThemeConstantOverride("separation", 1);
        id.AddChild(UiKit.Label(selected.Id, 21));
        header.AddChild(id);
        header.AddChild(Tag(
            RegulatoryDisplay.GetPriorityName(selected.Priority),
            selected.Priority >= CasePriority.Urgent
                ? UiKit.Amber
                : UiKit.Blue
        ));
        _rightContent.AddChild(header);

        // Uses the same day-and-hour conversion as currentTime above. The deadline is the number
        // of hours left, and a negative value means overdue.
        double currentHour = ((_network.Day - 1.0) * 24.0) + _network.Hour;
        var deadline = selected.DeadlineAt - currentHour;
        var factsBox = new VBoxContainer();
        factsBox.AddThemeConstantOverride("separation", 5);
        factsBox.AddChild(FactRow(
            "Этап",
            RegulatoryDisplay.GetStageName(selected.Stage)
        ));
        factsBox.AddChild(FactRow(
            "Основание",
            RegulatoryDisplay.GetBasisName(selected.Basis)
        ));
        factsBox.AddChild(FactRow("Инициатор", selected.Initiator));
        // Closed cases show the completion text regardless of the deadline. For open cases, 3.25
        // hours left shows "3.3 ч осталось", and -2 shows "просрочено на 2 ч".
        factsBox.AddChild(FactRow(
            "Срок",
            selected.Stage == RegulatoryCaseStage.Closed
                ? "дело завершено"
                : deadline >= 0.0
                    ? $"{deadline:0.#} ч осталось"
                    : $"просрочено на {-deadline:0.#} ч"
        ));
        // The card border turns red whenever the deadline hour has passed, based on the deadline
        // alone.
        _rightContent.AddChild(UiKit.Card(
            factsBox,
            deadline < 0.0 ? UiKit.Red : UiKit.Border,
            9.0F
        ));

        // The three confidence fields are fractions on a 0–1 scale and are multiplied by 100 for
        // the score rows.
        _rightContent.AddChild(ScoreRow(
            "Качество доказательств",
            (float)(selected.EvidenceQuality * 100.0),
            UiKit.Blue
        ));
        _rightContent.AddChild(ScoreRow(
            "Правовая уверенность",
            (float)(selected.LegalConfidence * 100.0),
            UiKit.Amber
        ));
        _rightContent.AddChild(ScoreRow(
            "Техническая уверенность",
            (float)(selected.TechnicalConfidence * 100.0),
            UiKit.Cyan
        ));

        _rightContent.AddChild(UiKit.Caps(
            "ТЕХНИЧЕСКИЙ ПРОФИЛЬ",
            10,
            UiKit.Muted
        ));
        var technicalLabel = UiKit.Label(
            RegulatoryDisplay.GetTechnicalSummary(selected),
            12,
            UiKit.Text
        );
        technicalLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _rightContent.AddChild(UiKit.Card(
            technicalLabel,
            UiKit.Border,
            8.0F
        ));
        // The legal conclusion is shown only from DecisionReady onward, the stages listed in this
        // pattern.
        if (selected.Stage is
            RegulatoryCaseStage.DecisionReady or
            RegulatoryCaseStage.Deployment or
            RegulatoryCaseStage.Verification or
            RegulatoryCaseStage.Remediation or
            RegulatoryCaseStage.Closed)
        {
            _rightContent.AddChild(FactRow(
                "Правовой вывод",
                selected.RestrictionRecommended
                    ? "мера рекомендована"
                    : "оснований для меры недостаточно"
            ));
        }
        // Stage-specific controls go below the details via BuildCaseStageActions.
        BuildCaseStageActions(regulation, selected);
    }

    /// <summary>
    /// Appends the actions and progress rows for the selected case's current stage. Each
    /// RegulatoryAction gets a title, a description, a flag that is true for each stage's main
    /// step, a lambda run against the regulation, and a final flag that is set while the step's
    /// precondition is unmet.
    /// </summary>
    private void BuildCaseStageActions(
        RegulatorySimulation regulation,
        RegulatoryCase selected)
    {
        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps(
            "СЛЕДУЮЩЕЕ ДЕЙСТВИЕ",
            10,
            UiKit.Muted
        ));
        switch (selected.Stage)
        {
            // A new case can either be taken into work or sent back for clarification.
            case RegulatoryCaseStage.Intake:
                _rightContent.AddChild(RegulatoryAction(
                    "Принять в работу",
                    "проверить комплектность и начать правовую экспертизу",
                    true,
                    value => value.BeginSelected(),
                    false
                ));
                _rightContent.AddChild(RegulatoryAction(
                    "Запросить уточнение",
                    "вернуть неполные или противоречивые материалы",
                    false,
                    value => value.RequestClarification(),
                    false
                ));
                break;
            // These three stages advance over time and share a progress bar. Progress is passed
            // as-is, not scaled, so it is already on a 0–100 scale, matching the 60.0 thresholds
            // used below.
            case RegulatoryCaseStage.Clarification:
            case RegulatoryCaseStage.LegalReview:
            case RegulatoryCaseStage.TechnicalAnalysis:
                _rightContent.AddChild(ScoreRow(
                    "Готовность этапа",
                    (float)selected.Progress,
                    UiKit.Cyan
                ));
                var help = UiKit.Label(
                    selected.Stage == RegulatoryCaseStage.Clarification
                        ? "Дополнительные материалы поступают автоматически. Ускорение сокращает время, но уменьшает запас уверенности."
                        : "Экспертиза идёт во времени и зависит от компетенций команды.",
                    11,
                    UiKit.Muted
                );
                help.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                _rightContent.AddChild(help);
                // A clarification request is only offered from the two review stages, not while
                // clarification is already running.
                if (selected.Stage != RegulatoryCaseStage.Clarification)
                {
                    _rightContent.AddChild(RegulatoryAction(
                        "Запросить уточнение",
                        "остановить анализ и вернуть материалы",
                        false,
                        value => value.RequestClarification(),
                        false
                    ));
                }
                // Expediting is offered only once, and disappears after the case is marked
                // Expedited.
                if (!selected.Expedited)
                {
                    _rightContent.AddChild(RegulatoryAction(
                        "Повысить внутренний приоритет",
                        "юридический срок прежний; скорость выше, запас уверенности ниже",
                        false,
                        value => value.ExpediteSelected(),
                        false
                    ));
                }
                break;
            case RegulatoryCaseStage.DecisionReady:
                // Closing without restriction is the flagged option only when the review did not
                // recommend a measure. Otherwise the description warns that closing contradicts
                // the conclusion.
                _rightContent.AddChild(RegulatoryAction(
                    "Закрыть без ограничения",
                    selected.RestrictionRecommended
                        ? "это противоречит выводу экспертизы и снизит точность"
                        : "основания не подтверждены; сохранить доступ",
                    !selected.RestrictionRecommended,
                    value => value.CloseWithoutRestriction(),
                    false
                ));
                // The measure choices are built between the two closing actions, so signing
                // follows the choice of measure.
                BuildMeasureChoices(regulation, selected);
                // Signing is the flagged action at this stage but is blocked until a measure other
                // than None is selected.
                _rightContent.AddChild(RegulatoryAction(
                    "Подписать и направить",
                    selected.SelectedMeasure == RestrictionMeasure.None
                        ? "сначала выберите соразмерную меру"
                        : RegulatoryDisplay.GetMeasureName(selected.SelectedMeasure),
                    true,
                    value => value.SignAndDispatch(),
                    selected.SelectedMeasure == RestrictionMeasure.None
                ));
                break;
            case RegulatoryCaseStage.Deployment:
                _rightContent.AddChild(ScoreRow(
                    "Исполнение операторами",
                    (float)selected.DeploymentProgress,
                    UiKit.Cyan
                ));
                _rightContent.AddChild(FactRow(
                    "Мера",
                    RegulatoryDisplay.GetMeasureName(selected.SelectedMeasure)
                ));
                // Expected collateral is a fraction formatted as a percent with one decimal, so
                // 0.0123 shows as "1.2%".
                _rightContent.AddChild(FactRow(
                    "Ожидаемый побочный эффект",
                    $"{selected.ExpectedCollateral:P1}"
                ));
                break;
            case RegulatoryCaseStage.Verification:
                _rightContent.AddChild(ScoreRow(
                    "Независимая телеметрия",
                    (float)selected.MonitoringProgress,
                    UiKit.Green
                ));
                // Verification is blocked until monitoring progress reaches 60 and at least one
                // node is online.
                _rightContent.AddChild(RegulatoryAction(
                    "Проверить результат",
                    "нужно ≥60% телеметрии и хотя бы один активный узел",
                    true,
                    value => value.VerifySelected(),
                    selected.MonitoringProgress < 60.0 ||
                        _network.OnlineNodeCount <= 0
                ));
                break;
            case RegulatoryCaseStage.Remediation:
                _rightContent.AddChild(ScoreRow(
                    "Готовность корректирующего решения",
                    (float)selected.Progress,
                    UiKit.Amber
                ));
                // The appeal sentence is inserted only when an appeal was filed. The measured
                // collateral uses the same fraction-to-percent formatting as above.
                var remediationText = UiKit.Label(
                    $"Мониторинг выявил побочный эффект {selected.MeasuredCollateral:P1}. " +
                    (selected.AppealFiled
                        ? "Получено синтетическое обжалование. "
                        : "") +
                    "Нужно отменить меру и подтвердить восстановление доступа.",
                    12,
                    UiKit.Amber
                );
                remediationText.AutowrapMode =
                    TextServer.AutowrapMode.WordSmart;
                _rightContent.AddChild(UiKit.Card(
                    remediationText,
                    UiKit.Amber,
                    8.0F
                ));
                // Resuming access stays blocked until remediation progress reaches 60.
                _rightContent.AddChild(RegulatoryAction(
                    "Возобновить доступ",
                    "доступно после 60% подготовки",
                    true,
                    value => value.ResumeAccess(),
                    selected.Progress < 60.0
                ));
                break;
            case RegulatoryCaseStage.Closed:
                // The outcome is chosen in order: closed without restriction, then access resumed,
                // otherwise the measure stands as confirmed.
                _rightContent.AddChild(FactRow(
                    "Результат",
                    selected.ClosedWithoutRestriction
                        ? "закрыто без ограничения"
                        : selected.AccessResumed
                            ? "доступ восстановлен"
                            : "мера подтверждена"
                ));
                // The original measure is listed only for cases that were not closed without
                // restriction.
                if (!selected.ClosedWithoutRestriction)
                {
                    _rightContent.AddChild(FactRow(
                        "Исходная мера",
                        RegulatoryDisplay.GetMeasureName(selected.OriginalMeasure)
                    ));
                }
                _rightContent.AddChild(FactRow(
                    "Достижимость цели",
                    $"{selected.Reachability:P1}"
                ));
                // For cases where access was resumed, both the initial and the residual collateral
                // are shown with two decimals.
                _rightContent.AddChild(FactRow(
                    "Побочный эффект",
                    selected.AccessResumed
                        ? $"исходный {selected.MeasuredCollateral:P2} · остаточный {selected.ResidualCollateral:P2}"
                        : $"{selected.MeasuredCollateral:P2}"
                ));
                _rightContent.AddChild(FactRow(
                    "Обжалование",
                    selected.AppealFiled ? "подано" : "нет"
                ));
                // The DNS, TLS and HTTP success rates and the network figures appear only after
                // the verification step has completed.
                if (selected.VerificationCompleted)
                {
                    _rightContent.AddChild(FactRow(
                        "Проверки",
                        $"DNS {selected.DnsSuccess:P0} · TLS {selected.TlsSuccess:P0} · HTTP {selected.HttpSuccess:P0}"
                    ));
                    _rightContent.AddChild(FactRow(
                        "Сеть",
                        $"RTT {selected.MedianRttMs:0} мс · jitter {selected.JitterMs:0.#} мс · loss {selected.ObservedPacketLoss:P2}"
                    ));
                }
                break;
        }
    }
}
