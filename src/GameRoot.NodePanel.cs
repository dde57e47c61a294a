/*
 * Builds the right-hand panel for the current selection by appending controls to _rightContent and
 * wiring each press to a method on _network, so every action goes through the simulation rather
 * than changing UI state directly. BuildNodePanel is the entry point: a selected route is handed
 * to BuildRoutePanel, an unconnected settlement gets an expansion offer, and a connected node gets
 * the route planner, live metrics, equipment actions, removal and its list of lines. Many buttons
 * get a Disabled and Text value at build time and also lambdas passed to BindButtonState that
 * re-read _network, so they can follow budget and selection later. _removeNodeArmedIndex is shared
 * state that makes node removal take two presses.
 */
using Godot;
using System;
using System.Linq;
using SizeFlags = Godot.Control.SizeFlags;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    /// <summary>
    /// Shows one card per RestrictionMeasure except None, each assessed against the selected case
    /// by regulation.AssessMeasure. The measure equal to selected.SelectedMeasure is drawn in cyan,
    /// tagged and has its button disabled, so a press can only switch to a different measure.
    /// </summary>
    private void BuildMeasureChoices(RegulatorySimulation regulation, RegulatoryCase selected)
    {
        var title = UiKit.Label("Сравните точность, технический охват и побочный эффект. Широкая мера не всегда эффективнее адресной.", 11, UiKit.Muted);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _rightContent.AddChild(title);
        // Enum.GetValues returns values in declaration order, so the cards follow the enum's
        // order.
        foreach (RestrictionMeasure id in Enum.GetValues<RestrictionMeasure>())
        {
            if (id == RestrictionMeasure.None)
            {
                continue;
            }
            var assessment = regulation.AssessMeasure(selected, id);
            bool active = selected.SelectedMeasure == id;
            var row = new VBoxContainer();
            row.AddThemeConstantOverride("separation", 4);
            var header = new HBoxContainer();
            var name = UiKit.Label(RegulatoryDisplay.GetMeasureName(id), 13, active ? UiKit.Cyan : UiKit.Text);
            name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            header.AddChild(name);
            if (active)
            {
                header.AddChild(Tag("выбрано", UiKit.Cyan));
            }
            row.AddChild(header);
            // P0 shows a fraction as a whole percent (0.875 becomes 88), P1 keeps one decimal for
            // the collateral risk (0.034 becomes 3.4), and 0.# drops a zero fraction from the
            // hours (2.0 shows as 2, 1.5 as 1.5).
            row.AddChild(FactRow("Оценка", $"точность {assessment.Precision:P0} · охват {assessment.Coverage:P0} · риск {assessment.Collateral:P1} · {assessment.PropagationHours:0.#} ч"));
            var note = UiKit.Label(assessment.Note, 10, UiKit.Muted);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            row.AddChild(note);
            var button = new Button { Text = active ? "Выбрано" : "Выбрать" };
            button.Disabled = active;
            UiKit.SkinButton(button, active, false, true);
            // captured holds this iteration's measure, so each button's handler selects its own
            // measure.
            var captured = id;
            // The choice goes through RunRegulatoryAction as a lambda over the simulation instead
            // of being set on selected directly.
            button.Pressed += () => _network.RunRegulatoryAction(value => value.SelectMeasure(captured));
            row.AddChild(button);
            _rightContent.AddChild(UiKit.Card(row, active ? UiKit.Cyan : UiKit.Border, 8));
        }
    }
    /// <summary>
    /// Builds a generic two-line button: title and subtitle are joined by a newline, and the
    /// minimum height of 50 leaves room for both lines. The action is passed unchanged to
    /// RunRegulatoryAction on each press.
    /// </summary>
    private Control RegulatoryAction(string title, string subtitle, bool accent, Func<RegulatorySimulation,bool> action, bool disabled = false)
    {
        var button = new Button { Text = title + "\n" + subtitle };
        button.Disabled = disabled;
        button.CustomMinimumSize = new Vector2(0, 50);
        UiKit.SkinButton(button, accent, false, false);
        button.AddThemeFontSizeOverride("font_size", 12);
        button.Pressed += () => _network.RunRegulatoryAction(action);
        return button;
    }

    /// <summary>
    /// Maps each case stage to a short label. Any value not listed here falls through to "-".
    /// </summary>
    private static string ShortStageName(RegulatoryCaseStage stage) => stage switch
    {
        RegulatoryCaseStage.Intake => "приём",
        RegulatoryCaseStage.Clarification => "уточнение",
        RegulatoryCaseStage.LegalReview => "право",
        RegulatoryCaseStage.TechnicalAnalysis => "анализ",
        RegulatoryCaseStage.DecisionReady => "решение",
        RegulatoryCaseStage.Deployment => "операторы",
        RegulatoryCaseStage.Verification => "контроль",
        RegulatoryCaseStage.Remediation => "исправление",
        RegulatoryCaseStage.Closed => "закрыто",
        _ => "-"
    };

    private void BuildNodePanel()
    {
        // A selected route takes priority over a selected settlement, and the node panel is not
        // built at all in that case.
        if (_network.SelectedRoute is not null)
        {
            BuildRoutePanel(_network.SelectedRoute);
            return;
        }
        // A negative SelectedIndex means nothing is selected, so nothing is added.
        if (_network.SelectedIndex < 0) return;
        GeoSettlement settlement = _network.SelectedSettlement;
        InstalledNode? node = _network.SelectedNode;

        _rightContent.AddChild(UiKit.Caps("ВЫБРАННЫЙ НАСЕЛЁННЫЙ ПУНКТ", 11, UiKit.Cyan));
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 8);
        var title = UiKit.Label(settlement.Name, 23);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        var renameButton = new Button
        {
            Text = "✎",
            TooltipText = "Переименовать этот населённый пункт"
        };
        UiKit.SkinButton(renameButton, false, false, true);
        renameButton.CustomMinimumSize = new Vector2(38f, 38f);
        renameButton.ClipText = false;
        renameButton.AddThemeFontSizeOverride("font_size", 20);
        // The index is copied now, so the rename dialog targets the settlement shown here even if
        // the selection changes before the press.
        int renameIndex = _network.SelectedIndex;
        renameButton.Pressed += () => ShowRenameSettlement(renameIndex);
        header.AddChild(renameButton);
        _rightContent.AddChild(header);

        var tags = new HFlowContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        tags.AddThemeConstantOverride("separation", 5);
        tags.AddChild(Tag(GeoDatabase.KindName(settlement.Kind), KindColor(settlement.Kind)));
        tags.AddChild(Tag($"слой {settlement.Tier}", UiKit.Blue));
        // Picks the status tag. With no node it shows whether the point is on the expansion
        // frontier. With a node, isolation wins over online/offline, so an online but isolated
        // node shows the amber isolated tag.
        bool isolated = node is not null && _network.Defense.IsIsolated(node.SettlementIndex);
        bool isAvailableFrontier = node is null && _network.IsOnExpansionFrontier(_network.SelectedIndex);
        tags.AddChild(Tag(
            node is null
                ? (isAvailableFrontier ? "доступный фронтир" : "вне фронта")
                : (isolated ? "изолирован" : node.Online ? "online" : "offline"),
            node is null ? (isAvailableFrontier ? UiKit.Amber : UiKit.Muted) : (isolated ? UiKit.Amber : node.Online ? UiKit.Green : UiKit.Red)));
        _rightContent.AddChild(tags);

        var card = new VBoxContainer();
        card.AddThemeConstantOverride("separation", 5);
        card.AddChild(FactRow("Население", GeoDatabase.FormatPopulation(settlement.Population)));
        card.AddChild(FactRow("Тип", GeoDatabase.KindName(settlement.Kind)));
        card.AddChild(FactRow("GeoNames ID", settlement.Id.ToString()));
        // Counts routes touching the selected settlement at either end. It is 0 when there is no
        // node. The redundancy figure beside it is the network-wide _network.RedundancyCount, not
        // a per-node value.
        int routeCount = node == null ? 0 : _network.Routes.Count(route => route.FromIndex == _network.SelectedIndex || route.ToIndex == _network.SelectedIndex);
        card.AddChild(FactRow("Маршруты", node == null ? "ожидает фронта" : $"{routeCount} лин. · {_network.RedundancyCount} резерв."));
        _rightContent.AddChild(UiKit.Card(card, node is null ? UiKit.Border : UiKit.Cyan, 9));

        if (node is null)
        {
            long cost = _network.GetConnectionCost(_network.SelectedIndex);
            int parentIndex = _network.GetExpansionParentIndex(_network.SelectedIndex);
            // GetExpansionParentIndex returns a negative value when no connected neighbour can
            // reach this point. canReach then selects both the guidance text and the button label.
            bool canReach = parentIndex >= 0;
            string parentName = canReach ? DatabaseName(parentIndex) : string.Empty;
            var guidance = UiKit.Label(
                canReach ? $"Соседняя связь ведёт от узла «{parentName}». После подключения этот пункт откроет следующий пояс ближайших соседей." : "Этот пункт пока не соседствует с вашей сетью. Подключайте янтарные точки по видимым линиям, пока ветвь не дойдёт сюда.",
                13,
                UiKit.Muted);
            guidance.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rightContent.AddChild(guidance);
            var activate = new Button { Text = canReach ? "Вырастить узел · " + NetworkSimulation.FormatNumber(cost) + " ₽" : "ФРОНТ ЕЩЁ НЕ ДОШЁЛ" };
            // The initial state checks canReach, while the bound predicate checks
            // IsOnExpansionFrontier. Both also require Budget to be at least the cost, so a budget
            // exactly equal to the cost still enables the button.
            activate.Disabled = !canReach || _network.Budget < cost;
            UiKit.SkinButton(activate, true);
            activate.Pressed += () => _network.ConnectSelected();
            BindButtonState(
                activate,
                () => !_network.IsOnExpansionFrontier(_network.SelectedIndex) || _network.Budget < _network.GetConnectionCost(_network.SelectedIndex),
                () => _network.IsOnExpansionFrontier(_network.SelectedIndex)
                    ? "Вырастить узел · " + NetworkSimulation.FormatNumber(_network.GetConnectionCost(_network.SelectedIndex)) + " ₽"
                    : "ФРОНТ ЕЩЁ НЕ ДОШЁЛ");
            _rightContent.AddChild(activate);
            var hint = UiKit.Label("Подключать можно точки, соединённые линией с вашей сетью. Каждый новый узел открывает следующие соседние связи; через карту перепрыгнуть нельзя.", 11, UiKit.Muted);
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rightContent.AddChild(hint);
            // Returning here keeps the node-only sections from being built for a settlement that
            // has no node.
            return;
        }

        BuildRoutePlanner(node);

        // Load is a fraction scaled to percent, while Condition is already 0–100. The heat input
        // is therefore 1 - Condition/100, so condition 25 gives heat 0.75. The heat colours are
        // computed once at build time, and only the values come from the bound lambdas.
        _rightContent.AddChild(BoundScoreRow(() => "Нагрузка", () => node.Load * 100f, UiKit.Heat(node.Load)));
        _rightContent.AddChild(BoundScoreRow(() => "Состояние", () => node.Condition, UiKit.Heat(1f - node.Condition / 100f)));
        _rightContent.AddChild(BoundFactRow("Пропускная способность", () => NetworkSimulation.FormatRate(_network.GetNodeCapacity(node))));
        _rightContent.AddChild(BoundFactRow("Входящий спрос", () => NetworkSimulation.FormatRate(_network.GetNodeDemand(node))));
        _rightContent.AddChild(UiKit.Separator());

        _rightContent.AddChild(UiKit.Caps("ОБОРУДОВАНИЕ УЗЛА", 11, UiKit.Muted));
        long upgradeCost = _network.GetNodeUpgradeCost(node);
        // The budget check passed here is evaluated once. The line below rebinds it live when
        // ActionButton returns a Button.
        var upgrade = ActionButton($"Расширить канал до ур.{node.Level + 1}", "+82% ёмкости · " + NetworkSimulation.FormatNumber(upgradeCost) + " ₽", _network.Budget < upgradeCost, true, _network.UpgradeSelectedNode);
        // ActionButton returns a Control, so the live binding is attached only when the result is
        // actually a Button.
        if (upgrade is Button upgradeButton) BindButtonState(upgradeButton, () => _network.Budget < _network.GetNodeUpgradeCost(node));
        _rightContent.AddChild(upgrade);
        long relayCost = _network.GetRelayCost(_network.SelectedIndex);
        var relay = ActionButton(node.Relay ? "Региональный коллектор установлен" : "Установить региональный коллектор", node.Relay ? "выборка малых пунктов активна" : "+локальная наблюдаемость · " + NetworkSimulation.FormatNumber(relayCost) + " ₽", node.Relay || _network.Budget < relayCost, false, _network.InstallRelay);
        if (relay is Button relayButton) BindButtonState(relayButton, () => node.Relay || _network.Budget < _network.GetRelayCost(node.SettlementIndex));
        _rightContent.AddChild(relay);
        long cacheCost = _network.GetCacheCost(_network.SelectedIndex);
        var cache = ActionButton(node.EdgeCache ? "Кэш измерений установлен" : "Установить кэш измерений", node.EdgeCache ? "локальная телеметрия обработана" : "−18% дальнего трафика · " + NetworkSimulation.FormatNumber(cacheCost) + " ₽", node.EdgeCache || _network.Budget < cacheCost, false, _network.InstallEdgeCache);
        if (cache is Button cacheButton) BindButtonState(cacheButton, () => node.EdgeCache || _network.Budget < _network.GetCacheCost(node.SettlementIndex));
        _rightContent.AddChild(cache);
        long repairCost = _network.GetRepairCost(node);
        // Repair counts as unnecessary only when the node is online and at least 99 condition. An
        // offline node at full condition still offers repair.
        var repair = ActionButton(
            node.Online && node.Condition >= 99f ? "Обслуживание не требуется" : "Ремонтировать узел",
            node.Online && node.Condition >= 99f ? "состояние в норме" : NetworkSimulation.FormatNumber(repairCost) + " ₽",
            (node.Online && node.Condition >= 99f) || _network.Budget < repairCost,
            false,
            _network.RepairSelected);
        if (repair is Button repairButton)
        {
            BindButtonState(
                repairButton,
                () => (node.Online && node.Condition >= 99f) || _network.Budget < _network.GetRepairCost(node),
                () => node.Online && node.Condition >= 99f
                    ? "Обслуживание не требуется\nсостояние в норме"
                    : "Ремонтировать узел\n" + NetworkSimulation.FormatNumber(_network.GetRepairCost(node)) + " ₽");
        }
        _rightContent.AddChild(repair);
        _rightContent.AddChild(UiKit.Separator());
        long removalRefund = _network.GetNodeRemovalRefund(node.SettlementIndex);
        int removalRoutes = _network.Routes.Count(route => route.FromIndex == node.SettlementIndex || route.ToIndex == node.SettlementIndex);
        bool removeArmed = _removeNodeArmedIndex == node.SettlementIndex;
        var remove = new Button
        {
            Text = removeArmed
                ? "ПОДТВЕРДИТЬ ДЕМОНТАЖ · +" + NetworkSimulation.FormatNumber(removalRefund) + " ₽"
                : "Снять узел · +" + NetworkSimulation.FormatNumber(removalRefund) + " ₽",
            TooltipText = $"Будут удалены узел и {removalRoutes} связанных линий. Вернётся 30% оборудования и 12% стоимости линий."
        };
        // Removal is disabled while this is the only node, so the network cannot be emptied from
        // here.
        remove.Disabled = _network.Nodes.Count <= 1;
        remove.CustomMinimumSize = new Vector2(0f, 46f);
        UiKit.SkinButton(remove, false, removeArmed, true);
        // The first press arms removal for this node, shows a toast and calls MarkDirty so the
        // panel can redraw with the confirm label. A second press on the same node clears the
        // armed index and removes the node. Arming another node simply replaces the armed index.
        remove.Pressed += () => { if (_removeNodeArmedIndex != node.SettlementIndex) { _removeNodeArmedIndex = node.SettlementIndex; ShowToast("Подтвердите демонтаж", $"{settlement.Name}: исчезнут {removalRoutes} линий, возврат {NetworkSimulation.FormatNumber(removalRefund)} ₽. Нажмите кнопку ещё раз."); MarkDirty(); } else { _removeNodeArmedIndex = -1; _network.RemoveSelectedNode(); } };
        _rightContent.AddChild(remove);

        // Lines are sorted by the name of the far end, culture-aware and ignoring case. Ties, such
        // as two lines to the same town, are ordered by Id so the list order stays stable.
        var selectedRoutes = _network.Routes
            .Where(route => route.FromIndex == _network.SelectedIndex || route.ToIndex == _network.SelectedIndex)
            .OrderBy(route => DatabaseName(route.FromIndex == _network.SelectedIndex ? route.ToIndex : route.FromIndex), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(route => route.Id)
            .ToList();
        // Without lines, the separator and the schedule header are skipped.
        if (selectedRoutes.Count == 0)
        {
            return;
        }
        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps("РАСПИСАНИЕ ЛИНИЙ", 11, UiKit.Muted));
        foreach (NetworkRoute route in selectedRoutes)
        {
            int otherIndex = route.FromIndex == _network.SelectedIndex ? route.ToIndex : route.FromIndex;
            // Text starts empty and is supplied by the text lambda given to BindButtonState below.
            var button = new Button { Text = "", CustomMinimumSize = new Vector2(0, 48) };
            // The highlight is fixed at build time: at 92% utilization or above, or when the line
            // is offline.
            UiKit.SkinButton(button, route.Utilization >= 0.92f || !route.Online, false, true);
            // The disabled predicate is always false, so every line stays clickable. The text
            // lambda re-reads utilization, flow and online state for the captured route.
            BindButtonState(
                button,
                () => false,
                () => $"{DatabaseName(otherIndex)}  ·  {NetworkSimulation.RouteKindShortName(route.Kind)}\n{(route.Online ? $"{route.Utilization * 100f:0}% · {NetworkSimulation.FormatRate(route.FlowRate)}" : "ХОД ЗАКРЫТ · ТРЕБУЕТСЯ РЕМОНТ")}");
            // The press selects the line by its id, which BuildNodePanel sends to BuildRoutePanel.
            long routeId = route.Id;
            button.Pressed += () => _network.SelectRoute(routeId);
            _rightContent.AddChild(button);
        }
    }
    /// <summary>
    /// Builds the bulk-operations card with repair-all and overload buttons. Neither button sets a
    /// label itself; both rely on the lambdas passed to BindButtonState. The card border turns
    /// amber if the network is overloaded when it is built.
    /// </summary>
    private void BuildNetworkQolCard()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        var header = new HBoxContainer();
        header.AddChild(UiKit.Caps("МАССОВЫЕ ОПЕРАЦИИ", 10, UiKit.Cyan));
        header.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        header.AddChild(Tag("QoL", UiKit.Blue));
        box.AddChild(header);

        var maintain = new Button { ClipText = true, CustomMinimumSize = new Vector2(0, 42) };
        UiKit.SkinButton(maintain, false, false, true);
        BindButtonState(
            maintain,
            () => _network.RepairableInfrastructureCount == 0 || _network.Budget < _network.GetRepairAllCost(),
            () => _network.RepairableInfrastructureCount > 0
                ? $"Починить всё · {_network.RepairableInfrastructureCount} объектов\n{NetworkSimulation.FormatNumber(_network.GetRepairAllCost())} ₽"
                : "Починить всё\nинфраструктура исправна");
        maintain.Pressed += () => _network.RepairAllInfrastructure();
        box.AddChild(maintain);

        var optimize = new Button { ClipText = true, CustomMinimumSize = new Vector2(0, 46) };
        UiKit.SkinButton(optimize, true, false, true);
        BindButtonState(
            optimize,
            () => !_network.HasNetworkOverload,
            () => _network.HasNetworkOverload
                ? $"Снять перегрузки\nпик {_network.MaximumRouteUtilization * 100f:0}% · резерв сохраняется"
                : "Снять перегрузки\nзапас мощности достаточен");
        optimize.TooltipText = "Автоматически расширяет только узлы и линии с загрузкой от 82%, пока не достигнут безопасный уровень или денежный резерв.";
        optimize.Pressed += () => _network.OptimizeNetworkOverloads();
        box.AddChild(optimize);

        _rightContent.AddChild(UiKit.Card(box, _network.HasNetworkOverload ? UiKit.Amber : UiKit.Border, 8));
    }
    /// <summary>
    /// Currently only delegates to the bulk-operations card.
    /// </summary>
    private void BuildMaintenancePanel()
    {
        BuildNetworkQolCard();
    }
    /// <summary>
    /// Has three states. Below onboarding step 4 it shows a locked notice. With no anchor
    /// (RouteAnchorIndex negative) it shows a start button. With an anchor set it shows the
    /// planning card with a build or hint, plus cancel.
    /// </summary>
    private void BuildRoutePlanner(InstalledNode node)
    {
        if (_network.OnboardingStep < 4)
        {
            var locked = UiKit.Label("Первые два питателя подключаются автоматически. Кольца и инструменты маршрутов откроются после трёх узлов и улучшения питателя.", 11, UiKit.Amber);
            locked.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            locked.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _rightContent.AddChild(UiKit.Card(locked, UiKit.Border, 8));
            return;
        }
        if (_network.RouteAnchorIndex < 0)
        {
            var begin = new Button
            {
                Text = "Проложить новую линию отсюда\nвыберите второй узел на карте"
            };
            // Planning can only start from an online node.
            begin.Disabled = !node.Online;
            begin.CustomMinimumSize = new Vector2(0, 51);
            UiKit.SkinButton(begin, true);
            begin.Pressed += _network.BeginRoutePlanning;
            _rightContent.AddChild(begin);
            return;
        }
        int anchor = _network.RouteAnchorIndex;
        string anchorName = DatabaseName(anchor);
        var panel = new VBoxContainer();
        panel.AddThemeConstantOverride("separation", 5);
        panel.AddChild(UiKit.Caps("ПРОЕКТ НОВОГО ХОДА", 10, UiKit.Green));
        // While the anchor itself is still selected, the prompt asks for a second node; otherwise
        // it shows anchor → selection.
        var prompt = UiKit.Label(_network.SelectedIndex == anchor ? anchorName + " → выберите второй подключённый узел" : anchorName + " → " + _network.SelectedSettlement.Name, 15, UiKit.Text);
        prompt.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        panel.AddChild(prompt);
        // The build preview appears only when the simulation reports the planned route as
        // buildable.
        if (_network.CanBuildPlannedRoute)
        {
            long cost = _network.GetRouteBuildCost(anchor, _network.SelectedIndex, RouteKind.FiberMainline);
            float latency = _network.GetRouteLatency(anchor, _network.SelectedIndex, RouteKind.FiberMainline);
            // A temporary route at level 1, online and condition 100 is created only to ask
            // GetRouteCapacity for a fresh mainline's nominal capacity.
            float mainlineCapacity = _network.GetRouteCapacity(new NetworkRoute { FromIndex = anchor, ToIndex = _network.SelectedIndex, Kind = RouteKind.FiberMainline, Level = 1, Online = true, Condition = 100f });
            bool alreadyExists = _network.HasRouteBetween(anchor, _network.SelectedIndex);
            var build = new Button
            {
                Text = "ПОСТРОИТЬ СЕТЕВУЮ ЛИНИЮ\n"
                    + $"{NetworkSimulation.FormatRate(mainlineCapacity)} · {latency:0.0} мс\n"
                    + (alreadyExists ? "Ветка уже существует" : NetworkSimulation.FormatNumber(cost) + " ₽")
                    + " · роль определится автоматически"
            };
            // Disabled if a line already joins the two ends or the budget is short. The bound
            // predicate repeats both checks live. Only FiberMainline is priced and built here.
            build.Disabled = alreadyExists || _network.Budget < cost;
            build.CustomMinimumSize = new Vector2(0, 78);
            UiKit.SkinButton(build, true, false, true);
            build.AddThemeFontSizeOverride("font_size", 11);
            build.Pressed += () => _network.BuildPlannedRoute(RouteKind.FiberMainline);
            BindButtonState(
                build,
                () => _network.HasRouteBetween(anchor, _network.SelectedIndex)
                    || _network.Budget < _network.GetRouteBuildCost(anchor, _network.SelectedIndex, RouteKind.FiberMainline));
            panel.AddChild(build);
        }
        else if (_network.SelectedIndex != anchor)
        {
            var hint = UiKit.Label("Этот пункт ещё не подключён. Сначала постройте питающий узел или выберите существующий узел сети.", 11, UiKit.Amber);
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            panel.AddChild(hint);
        }
        // Cancel is offered in every planning state, including when the build is unavailable.
        var cancel = new Button { Text = "Отменить проект" };
        UiKit.SkinButton(cancel, false, false, true);
        cancel.Pressed += _network.CancelRoutePlanning;
        panel.AddChild(cancel);
        _rightContent.AddChild(UiKit.Card(panel, UiKit.Green, 8));
    }
}
