/*
 * Builds the right-hand drawer content for two panels, the selected defense node and the automatic
 * pipeline, by appending Godot controls to _rightContent. Titles, card colors and which buttons
 * appear are fixed when a panel is built. The Bound* helpers take lambdas that re-read _network,
 * its Pipeline or the captured state, so their numbers stay current. Buttons forward presses to
 * _network methods. Until _network.IsCommissioned, the pipeline panel shows only a commissioning
 * card, and during onboarding it hides the flow rules and narrows the stage list.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    /// <summary>
    /// Appends the inspector for one installed node: its name, state tags, a live compromise row,
    /// capacity and transit rows, and a protect button. After those comes at most one group of
    /// action buttons, chosen from the node's isolation and compromise when the panel is built. The
    /// lambdas capture node and defense and re-read their fields on each refresh.
    /// </summary>
    private void BuildSelectedDefenseNode(InstalledNode node, DefenseNodeState defense)
    {
        GeoSettlement settlement = _database.Settlements[node.SettlementIndex];
        _rightContent.AddChild(UiKit.Caps("ВЫБРАННЫЙ УЗЕЛ", 11, UiKit.Muted));
        _rightContent.AddChild(UiKit.Label(settlement.Name, 21, UiKit.Text));
        var tags = new HBoxContainer();
        tags.AddThemeConstantOverride("separation", 5);
        // The first tag shows the status with its matching color. Protected and Sandboxed add
        // their own tags even when the status already says so; a sandboxed node shows both
        // "ПЕСОЧНИЦА" and "СБОР АНАЛИЗА".
        tags.AddChild(Tag(GetDefenseNodeStatus(defense), GetDefenseNodeColor(defense)));
        if (defense.Protected)
        {
            tags.AddChild(Tag("ЗАЩИЩЁН", UiKit.Blue));
        }

        if (defense.Sandboxed)
        {
            tags.AddChild(Tag("СБОР АНАЛИЗА", UiKit.Cyan));
        }

        // Operational state is checked twice here, once for the text and once for the color, both
        // at build time, so this tag does not follow later routing changes.
        tags.AddChild(Tag(_network.IsNodeOperational(node.SettlementIndex) ? "В СЕТИ" : "ВНЕ МАРШРУТА", _network.IsNodeOperational(node.SettlementIndex) ? UiKit.Green : UiKit.Amber));
        _rightContent.AddChild(tags);
        // The label switches to the remaining cleaning hours while recovering, and the value is
        // bound. The color is picked once, from compromise at build time, using the same 65 cutoff
        // as the "КРИТИЧЕСКИЙ" status.
        _rightContent.AddChild(BoundScoreRow(() => defense.IsRecovering ? $"Очистка · {defense.RecoveryHours:0.0} ч" : "Компрометация", () => defense.Compromise, defense.Compromise >= 65f ? UiKit.Threat : UiKit.Amber));
        // Demand is floored at 1 before dividing. Capacity 30 with demand 40 gives 30 / 40 * 100 =
        // 75%; demand 0 gives 30 / 1 * 100 = 3000%.
        _rightContent.AddChild(BoundFactRow("Ёмкость", () => $"{_network.GetNodeCapacity(node) / Math.Max(1f, _network.GetNodeDemand(node)) * 100f:0}% спроса"));
        _rightContent.AddChild(BoundFactRow("Транзит", () => defense.Isolated ? "заблокирован" : (defense.Sandboxed ? "ограничен · исходящий риск ×0,25" : "разрешён")));
        // The cost is read once. The disable lambda compares the live budget against this captured
        // value, so a budget change toggles the button, but a cost change only shows after a
        // rebuild.
        long protectCost = _network.GetDefenseProtectionCost(node.SettlementIndex);
        var protectButton = new Button { Text = defense.Protected ? "ЗАЩИТНЫЙ КОНТУР УСТАНОВЛЕН" : $"ЗАЩИТИТЬ УЗЕЛ · {NetworkSimulation.FormatNumber(protectCost)} ₽" };
        UiKit.SkinButton(protectButton, !defense.Protected);
        BindButtonState(protectButton, () => defense.Protected || _network.Budget < protectCost);
        // These handlers, like those for sandbox, isolate, recovery and return, call methods that
        // take no index. They act on _network's current selection rather than on node.
        protectButton.Pressed += () => _network.ProtectSelectedNode();
        _rightContent.AddChild(protectButton);

        // The 0.5 cutoff matches the lowest "ПОДОЗРЕНИЕ" status. A node that is not isolated and
        // above it gets sandbox and isolate buttons. An isolated node above it gets recovery. An
        // isolated node below it gets a return button. A node that is not isolated and below it
        // gets no extra buttons.
        if (!defense.Isolated && defense.Compromise >= 0.5f)
        {
            var sandbox = new Button { Text = defense.Sandboxed ? "ПЕСОЧНИЦА РАБОТАЕТ · ИДЁТ АНАЛИЗ" : "ПЕСОЧНИЦА · СОХРАНИТЬ ЧАСТЬ ПОТОКА" };
            UiKit.SkinButton(sandbox, !defense.Sandboxed);
            sandbox.TooltipText = "Узел сохранит 48–62% ёмкости, исходящая передача снизится на 75%, а центр начнёт собирать анализ.";
            // Sandbox is disabled once active. Isolate has no state binding, so it stays pressable
            // while this branch is shown.
            BindButtonState(sandbox, () => defense.Sandboxed);
            sandbox.Pressed += () => _network.SandboxSelectedNode();
            _rightContent.AddChild(sandbox);
            var isolate = new Button { Text = defense.Sandboxed ? "УСИЛИТЬ ДО ПОЛНОЙ ИЗОЛЯЦИИ" : "ПОЛНАЯ ИЗОЛЯЦИЯ · НУЛЕВОЙ РИСК" };
            UiKit.SkinButton(isolate, false, true);
            isolate.TooltipText = "Полностью остановит распространение, но весь поток узла уйдёт в обход или будет потерян; сбор анализа прекратится.";
            isolate.Pressed += () => _network.IsolateSelectedNode();
            _rightContent.AddChild(isolate);
        }
        else if (defense.Isolated && defense.Compromise >= 0.5f)
        {
            // The recovery cost is captured like protectCost. The third lambda rebuilds the same
            // text as the initial Text, including the remaining hours while cleaning.
            long recoveryCost = _network.GetDefenseRecoveryCost(node.SettlementIndex);
            var recover = new Button { Text = defense.IsRecovering ? $"ОЧИСТКА ИДЁТ · {defense.RecoveryHours:0.0} Ч" : $"НАЧАТЬ ОЧИСТКУ · {NetworkSimulation.FormatNumber(recoveryCost)} ₽" };
            UiKit.SkinButton(recover, !defense.IsRecovering);
            BindButtonState(recover, () => defense.IsRecovering || _network.Budget < recoveryCost, () => defense.IsRecovering ? $"ОЧИСТКА ИДЁТ · {defense.RecoveryHours:0.0} Ч" : $"НАЧАТЬ ОЧИСТКУ · {NetworkSimulation.FormatNumber(recoveryCost)} ₽");
            recover.Pressed += () => _network.BeginSelectedRecovery();
            _rightContent.AddChild(recover);
        }
        else if (defense.Isolated)
        {
            // Reached only when the node is isolated and compromise has fallen below 0.5, so
            // returning it needs no cost check.
            var restore = new Button { Text = "ВЕРНУТЬ ЧИСТЫЙ УЗЕЛ В СЕТЬ" };
            UiKit.SkinButton(restore, true);
            restore.Pressed += () => _network.ReturnSelectedNodeToService();
            _rightContent.AddChild(restore);
        }
    }

    /// <summary>
    /// Selects the settlement in the simulation, centres the map on it, switches the drawer to the
    /// Defense tab and opens it. MarkDirty comes last, after the selection and tab are set.
    /// </summary>
    private void FocusDefenseNode(int index)
    {
        _network.SelectSettlement(index);
        _map.FocusOnSettlement(index);
        _activeTab = PanelTab.Defense;
        SetRightDrawerOpen(true);
        MarkDirty();
    }

    /// <summary>
    /// The checks run in priority order, so the first match wins. Recovering outranks isolated,
    /// which outranks sandboxed, and these outrank any compromise level. Compromise 70 gives
    /// "КРИТИЧЕСКИЙ", 10 gives "ЗАРАЖЁН" and 3 gives "ПОДОЗРЕНИЕ". "ЗАЩИЩЁН" appears only below
    /// 0.5.
    /// </summary>
    private static string GetDefenseNodeStatus(DefenseNodeState state)
    {
        if (state.IsRecovering)
        {
            return "ОЧИСТКА";
        }

        if (state.Isolated)
        {
            return "ИЗОЛИРОВАН";
        }

        if (state.Sandboxed)
        {
            return "ПЕСОЧНИЦА";
        }

        if (state.Compromise >= 65f)
        {
            return "КРИТИЧЕСКИЙ";
        }

        if (state.Compromise >= 5f)
        {
            return "ЗАРАЖЁН";
        }

        if (state.Compromise >= 0.5f)
        {
            return "ПОДОЗРЕНИЕ";
        }

        return state.Protected ? "ЗАЩИЩЁН" : "ЧИСТ";
    }

    /// <summary>
    /// This uses coarser bands than the status text. Compromise from 0.5 up to 5 ("ПОДОЗРЕНИЕ")
    /// still gets Green or Blue like a clean node, and every level from 5 up shares Threat.
    /// </summary>
    private static Color GetDefenseNodeColor(DefenseNodeState state)
    {
        if (state.IsRecovering || state.Isolated)
        {
            return UiKit.Amber;
        }

        if (state.Sandboxed)
        {
            return UiKit.Cyan;
        }

        if (state.Compromise >= 5f)
        {
            return UiKit.Threat;
        }

        return state.Protected ? UiKit.Blue : UiKit.Green;
    }

    /// <summary>
    /// Rebuilds the pipeline tab from scratch. An uncommissioned network gets only the setup card
    /// and returns early. Otherwise the panel shows the mandate, funding, the optional
    /// auto-dispatcher, throughput stats, the bottleneck, flow rules, stage cards and finally the
    /// mandate card.
    /// </summary>
    private void BuildPipelinePanel()
    {
        IncrementalSimulation pipeline = _network.Pipeline;
        bool commissioned = _network.IsCommissioned;
        if (!commissioned)
        {
            _rightContent.AddChild(UiKit.Caps("ВВОД В ЭКСПЛУАТАЦИЮ", 11, UiKit.Cyan));
            var setup = new VBoxContainer();
            setup.AddThemeConstantOverride("separation", 7);
            setup.AddChild(UiKit.Label("Один пилотный узел · почти нулевой старт", 19, UiKit.Text));
            Label setupDescription = UiKit.Label(_network.CommissioningActionDescription, 12, UiKit.Muted);
            setupDescription.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            setup.AddChild(setupDescription);
            setup.AddChild(BoundLabel(() => _network.CommissioningProgressText, 12, UiKit.Cyan));
            // The initial disabled flag comes from CanRunCommissioningStep at build time. The
            // callback runs one step, marks the panel dirty and passes the step's result back to
            // ActionButton.
            Control setupButton = ActionButton(_network.CommissioningActionTitle, "Шаг вводной настройки", !_network.CanRunCommissioningStep, true, () =>
            {
                bool result = _network.RunCommissioningStep();
                MarkDirty();
                return result;
            });
            // ActionButton returns a Control, so the live disable binding is attached only when
            // that control is actually a Button.
            if (setupButton is Button typedSetupButton)
            {
                BindButtonState(typedSetupButton, () => !_network.CanRunCommissioningStep);
            }

            setup.AddChild(setupButton);
            _rightContent.AddChild(UiKit.Card(setup, UiKit.Cyan, 9f));
            return;
        }

        _rightContent.AddChild(UiKit.Caps("АВТОМАТИЧЕСКИЙ КОНВЕЙЕР", 11, UiKit.Cyan));
        var mandateCard = new VBoxContainer();
        mandateCard.AddThemeConstantOverride("separation", 4);
        var mandateRow = new HBoxContainer();
        var mandateTitle = UiKit.Label(pipeline.MandateName.ToUpperInvariant(), 18);
        mandateTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        mandateRow.AddChild(mandateTitle);
        // MandateLevel is shown plus one, so level 0 reads "МАСШТАБ 1".
        mandateRow.AddChild(Tag($"МАСШТАБ {pipeline.MandateLevel + 1}", UiKit.Cyan));
        mandateCard.AddChild(mandateRow);
        mandateCard.AddChild(BoundFactRow("Скорость сети", () => NetworkSimulation.FormatBitRateFromPacketsPerHour(_network.PacketRate)));
        mandateCard.AddChild(BoundFactRow("Пакетный поток", () => NetworkSimulation.FormatFlow(_network.PacketRate) + "/ч"));
        _rightContent.AddChild(UiKit.Card(mandateCard, UiKit.Cyan, 9f));
        var funding = new VBoxContainer();
        funding.AddThemeConstantOverride("separation", 4);
        funding.AddChild(UiKit.Caps("АВТОМАТИЧЕСКОЕ ФИНАНСИРОВАНИЕ", 9, UiKit.Amber));
        Label fundingNote = UiKit.Label("Рабочие узлы и подключённые пункты увеличивают контракт.", 11, UiKit.Muted);
        fundingNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        funding.AddChild(fundingNote);
        funding.AddChild(BoundFactRow("Масштаб сети", () => "+" + NetworkSimulation.FormatNumber((long)Math.Round(_network.NetworkScaleFundingPerHour)) + " ₽/ч"));
        funding.AddChild(BoundFactRow("Контракт всего", () => "+" + NetworkSimulation.FormatNumber((long)Math.Round(_network.ServiceFundingPerHour)) + " ₽/ч"));
        // Small remainders count as finished. 0.4 shows "завершена", while 0.6 rounds to 1 and
        // shows "+1 ₽/ч".
        funding.AddChild(BoundFactRow("Пилотная субсидия", () => _network.PilotSubsidyPerHour <= 0.5 ? "завершена" : "+" + NetworkSimulation.FormatNumber((long)Math.Round(_network.PilotSubsidyPerHour)) + " ₽/ч"));
        funding.AddChild(BoundFactRow("Начисление всего", () => "+" + NetworkSimulation.FormatNumber((long)Math.Round(_network.GrossFundingPerHour)) + " ₽/ч"));
        // Shows the multiplier as a percent bonus; 1.125 gives (1.125 - 1) * 100 = "+12.5%".
        funding.AddChild(BoundFactRow("Рейтинг смены", () => $"{NetworkSimulation.FormatNumber(_network.BroadcastAudience)} · +{(_network.RatingFundingMultiplier - 1.0) * 100.0:0.0}%"));
        funding.AddChild(BoundFactRow("В кошелёк", () => "+" + NetworkSimulation.FormatNumber((long)Math.Round(_network.NetFundingPerHour)) + " ₽/ч"));
        // Green or Red is chosen from net funding at build time, while the rows inside stay bound.
        _rightContent.AddChild(UiKit.Card(funding, _network.NetFundingPerHour >= 0 ? UiKit.Green : UiKit.Red, 8f));
        if (_network.OnboardingComplete)
        {
            _rightContent.AddChild(BuildAutoDispatcherCard());
        }
        var stats = new GridContainer { Columns = 2 };
        stats.AddThemeConstantOverride("h_separation", 7);
        stats.AddThemeConstantOverride("v_separation", 7);
        stats.AddChild(BoundStatCard("ВХОД / Ч", () => NetworkSimulation.FormatFlow(pipeline.CurrentInputRate), UiKit.Blue));
        stats.AddChild(BoundStatCard("ПРОВЕРЕНО / Ч", () => NetworkSimulation.FormatFlow(pipeline.CurrentOutputRate), UiKit.Green));
        stats.AddChild(BoundStatCard("ОБЩАЯ ОЧЕРЕДЬ", () => NetworkSimulation.FormatFlow(pipeline.TotalQueue), UiKit.Amber));
        stats.AddChild(BoundStatCard("ЗАДЕРЖКА", () => FormatHours(pipeline.TotalLatencyHours), UiKit.Cyan));
        _rightContent.AddChild(stats);
        var pressure = new VBoxContainer();
        pressure.AddThemeConstantOverride("separation", 3);
        var pressureTitle = new HBoxContainer();
        pressureTitle.AddChild(UiKit.Caps("МОЩНОСТЬ ПОТОКА", 9, UiKit.Amber));
        pressureTitle.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        // Pressure is a fraction scaled to percent; 0.87 shows "87% нагрузки". Bottleneck is
        // re-read on each refresh, so the figure follows whichever stage is currently slowest.
        pressureTitle.AddChild(BoundTag(() => $"{pipeline.GetPressure(pipeline.Bottleneck) * 100.0:0}% нагрузки", UiKit.Amber));
        pressure.AddChild(pressureTitle);
        pressure.AddChild(BoundLabel(() => IncrementalSimulation.GetStageName(pipeline.Bottleneck.Kind), 15, UiKit.Text));
        // The stage name and this note also re-read Bottleneck, so queue and wait always describe
        // the same current stage.
        Label bottleneckNote = BoundLabel(() =>
        {
            PipelineStageState stage = pipeline.Bottleneck;
            return $"Очередь {NetworkSimulation.FormatFlow(stage.Queue)} · ожидание {FormatHours(pipeline.GetWaitingHours(stage))}. Расширьте эту стадию первой.";
        }, 11, UiKit.Muted);
        bottleneckNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        pressure.AddChild(bottleneckNote);
        _rightContent.AddChild(UiKit.Card(pressure, UiKit.Amber, 8f));
        if (_network.OnboardingComplete)
        {
            _rightContent.AddChild(UiKit.Caps("ПРАВИЛА ПОТОКА", 10, UiKit.Muted));
            _rightContent.AddChild(BuildPolicySelector());
            _rightContent.AddChild(BuildDisciplineSelector());
        }
        else
        {
            _rightContent.AddChild(UiKit.Label($"Вводное развитие: {_network.OnboardingStep}/5. Правила потока откроются после трёх узлов и улучшения питателя.", 11, UiKit.Amber));
        }

        _rightContent.AddChild(UiKit.Separator());
        // This is true only on onboarding step 0. The header text and explanation then change, and
        // only one stage card is shown.
        bool firstTutorialUpgrade = !_network.OnboardingComplete && _network.OnboardingStep == 0;
        _rightContent.AddChild(UiKit.Caps(firstTutorialUpgrade ? "ПЕРВОЕ УВЕЛИЧЕНИЕ МОЩНОСТИ" : "СЕМЬ СТАДИЙ · РАБОТАЮТ АВТОМАТИЧЕСКИ", 10, UiKit.Muted));
        if (!firstTutorialUpgrade)
        {
            Label explanation = UiKit.Label("Сигнал проходит все стадии по очереди. Итоговую скорость всегда ограничивает одна самая медленная стадия - она подсвечена жёлтым. Остальные уже имеют запас.", 10, UiKit.Muted);
            explanation.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rightContent.AddChild(explanation);
        }

        PipelineNetworkContext context = GetPipelineUiContext();
        // The tutorial list holds the bottleneck stage as it was at build time, so its card stays
        // on that stage until the panel is rebuilt.
        List<PipelineStageState> visibleStages = firstTutorialUpgrade ? [pipeline.Bottleneck] : pipeline.Stages;
        foreach (PipelineStageState stage in visibleStages)
        {
            _rightContent.AddChild(BuildPipelineStageCard(stage, context));
        }

        _rightContent.AddChild(UiKit.Separator());
        BuildMandateCard();
    }

    /// <summary>
    /// Builds the auto-dispatcher card. Its tag, toggle text and border color reflect
    /// AutoExpansionEnabled at build time. The description depends on whether auto-deployment is
    /// unlocked and whether FederalOrchestrator has been researched.
    /// </summary>
    private Control BuildAutoDispatcherCard()
    {
        IncrementalSimulation pipeline = _network.Pipeline;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        var header = new HBoxContainer();
        Label title = UiKit.Label("АВТОДИСПЕТЧЕР", 14);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(title);
        header.AddChild(Tag(_network.AutoExpansionEnabled ? "РАБОТАЕТ" : "ПАУЗА", _network.AutoExpansionEnabled ? UiKit.Green : UiKit.Muted));
        box.AddChild(header);
        bool deploymentUnlocked = _network.AutoDeploymentUnlocked;
        bool hasOrchestrator = pipeline.HasResearch(ResearchTech.FederalOrchestrator);
        // The orchestrator research takes precedence. With it, the list adds rings. Without it,
        // deployment unlocked adds new nodes, and otherwise the list covers repair, nodes, lines
        // and stages.
        string activities = hasOrchestrator ? "ремонт · мощность · новые узлы · кольца" : (deploymentUnlocked ? "ремонт · мощность · новые узлы" : "ремонт · узлы · линии · стадии");
        Label info = UiKit.Label(deploymentUnlocked
            ? $"Обслуживание раз в сутки: {activities}. Новый отросток - каждые {_network.AutoDeploymentIntervalHours:0} игровых ч; улучшения автороста сокращают интервал."
            : ("Раз в сутки: " + activities + ". Новые пункты - только вручную до исследования «Авторазвёртывание узлов»."),
            10, UiKit.Muted);
        info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(info);
        var toggle = new Button { Text = _network.AutoExpansionEnabled ? "Приостановить вложения" : "Включить автоматические вложения", TooltipText = "Останавливает только автоматические покупки. Симуляция и финансирование продолжат работать." };
        UiKit.SkinButton(toggle, !_network.AutoExpansionEnabled, false, true);
        // The handler reads the flag when pressed and writes its inverse, so a stale label cannot
        // make it set the wrong value.
        toggle.Pressed += () => _network.SetAutoExpansion(!_network.AutoExpansionEnabled);
        box.AddChild(toggle);
        return UiKit.Card(box, _network.AutoExpansionEnabled ? UiKit.Green : UiKit.Border, 8f);
    }

    /// <summary>
    /// Adds one button per PolicyProfile value. The highlighted button and the note below show the
    /// policy active at build time.
    /// </summary>
    private Control BuildPolicySelector()
    {
        IncrementalSimulation pipeline = _network.Pipeline;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        box.AddChild(UiKit.Caps("ПОЛИТИКА", 9, UiKit.Muted));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        foreach (PolicyProfile policy in Enum.GetValues<PolicyProfile>())
        {
            bool active = pipeline.Policy == policy;
            var button = new Button { Text = IncrementalSimulation.GetPolicyName(policy), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true, TooltipText = IncrementalSimulation.GetPolicyDescription(policy) };
            UiKit.SkinButton(button, active, false, true);
            // The copy gives each handler its own profile value for SetPipelinePolicy.
            PolicyProfile captured = policy;
            button.Pressed += () => _network.SetPipelinePolicy(captured);
            row.AddChild(button);
        }

        box.AddChild(row);
        Label note = UiKit.Label(IncrementalSimulation.GetPolicyDescription(pipeline.Policy), 10, UiKit.Muted);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(note);
        return box;
    }

    /// <summary>
    /// Works like BuildPolicySelector, with one button per QueueDiscipline value, but adds no
    /// description note below the row.
    /// </summary>
    private Control BuildDisciplineSelector()
    {
        IncrementalSimulation pipeline = _network.Pipeline;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        box.AddChild(UiKit.Caps("ДИСПЕТЧЕРИЗАЦИЯ", 9, UiKit.Muted));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        foreach (QueueDiscipline discipline in Enum.GetValues<QueueDiscipline>())
        {
            bool active = pipeline.Discipline == discipline;
            var button = new Button { Text = IncrementalSimulation.GetDisciplineName(discipline), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, ClipText = true, TooltipText = IncrementalSimulation.GetDisciplineDescription(discipline) };
            UiKit.SkinButton(button, active, false, true);
            QueueDiscipline captured = discipline;
            button.Pressed += () => _network.SetQueueDiscipline(captured);
            row.AddChild(button);
        }

        box.AddChild(row);
        return box;
    }
}
