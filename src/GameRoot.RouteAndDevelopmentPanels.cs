/*
 * Builds the right-hand panels for a selected network route and for the development screen, adding
 * Godot controls to _rightContent in display order. Values passed as plain text or colors are read
 * once at build time. Values passed through Bound* helpers and BindButtonState are delegates, so
 * those rows, tags and button states can follow later changes in the simulation. Every button only
 * calls a method on _network, such as repair, research, upgrade or audit; the panel does not
 * change game state itself. BuildDevelopmentPanel places the card from BuildAutoGrowthBranch
 * directly under the validated-data card.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace AnonymousNet;

public partial class GameRoot
{
    /// <summary>
    /// Maps a route to a status label and color, checking cases in a fixed order so the first match
    /// wins. For example, a redundant route at utilization 1.2 reports overloaded rather than
    /// reserve ready. At utilization 0.9 it reports high load. At 0.5 with flow 0.8 it reports
    /// reserve ready if redundant and waiting for flow otherwise.
    /// </summary>
    private (string Text, Color Color) GetRouteStatus(NetworkRoute route)
    {
        // A route counts as closed if its own flag is off, its condition is zero or lower, or
        // either endpoint is offline; an endpoint missing from Nodes yields null and falls to
        // false through the ?? operator.
        var online = route.Online && route.Condition > 0f
            && (_network.Nodes.GetValueOrDefault(route.FromIndex)?.Online ?? false)
            && (_network.Nodes.GetValueOrDefault(route.ToIndex)?.Online ?? false);
        if (!online)
            return ("ЗАКРЫТА", UiKit.Red);
        if (route.Utilization >= 1f)
            return ("ПЕРЕГРУЖЕНА", UiKit.Red);
        if (route.Utilization >= 0.82f)
            return ("ВЫСОКАЯ НАГРУЗКА", UiKit.Amber);
        // This check must stay before the flow check, so that an idle redundant line shows as
        // standby instead of as waiting.
        if (_network.IsRouteRedundant(route) && route.FlowRate <= 1f)
            return ("РЕЗЕРВ ГОТОВ", UiKit.Blue);
        if (route.FlowRate > 1f)
            return ("НЕСЁТ ПОТОК", UiKit.Green);
        return ("ОЖИДАЕТ ПОТОКА", UiKit.Muted);
    }

    private void BuildRoutePanel(NetworkRoute route)
    {
        // Uses the same closed test as GetRouteStatus, evaluated once; the card border color and
        // the impact note below depend on it and keep their build-time state.
        var online = route.Online && route.Condition > 0f
            && (_network.Nodes.GetValueOrDefault(route.FromIndex)?.Online ?? false)
            && (_network.Nodes.GetValueOrDefault(route.ToIndex)?.Online ?? false);
        _rightContent.AddChild(UiKit.Caps("ДИСПЕТЧЕРСКАЯ ЛИНИИ", 11, UiKit.Cyan));
        var title = UiKit.Label(_network.GetRouteName(route), 22);
        title.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _rightContent.AddChild(title);
        var tags = new HFlowContainer();
        tags.AddThemeConstantOverride("separation", 5);
        tags.AddChild(Tag(_network.GetRouteRoleName(route), UiKit.Blue));
        tags.AddChild(Tag($"ур. {route.Level}", UiKit.Cyan));
        // The status tag gets a delegate rather than a fixed value, so its text and color can
        // follow the route after the panel is built.
        tags.AddChild(BoundStatusTag(() => GetRouteStatus(route)));
        _rightContent.AddChild(tags);
        var roleHelp = UiKit.Label(_network.GetRouteRoleDescription(route), 12, UiKit.Muted);
        roleHelp.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _rightContent.AddChild(roleHelp);

        var facts = new VBoxContainer();
        facts.AddThemeConstantOverride("separation", 5);
        // The endpoint names are static and resolved through DatabaseName, which shows a dash for
        // an index outside the settlement list.
        facts.AddChild(FactRow("Отправление", DatabaseName(route.FromIndex)));
        facts.AddChild(FactRow("Назначение", DatabaseName(route.ToIndex)));
        facts.AddChild(BoundFactRow("Поток", () => NetworkSimulation.FormatRate(route.FlowRate)));
        facts.AddChild(BoundFactRow("Ёмкость", () => NetworkSimulation.FormatRate(route.Capacity)));
        facts.AddChild(BoundFactRow("Задержка", () => $"{route.Latency:0.0} мс"));
        facts.AddChild(FactRow("Базовый износ", $"{NetworkSimulation.RouteKindBaseWear(route.Kind):0.00}%/сут"));
        facts.AddChild(BoundFactRow("Резерв сети", () => $"{_network.RedundancyCount} колец"));
        _rightContent.AddChild(UiKit.Card(facts, online ? UiKit.Cyan : UiKit.Red, 9));
        // Only the value is a delegate here; the Heat color argument is computed once. Utilization
        // 0.5 shows as 50.
        _rightContent.AddChild(BoundScoreRow(() => "Загрузка линии", () => route.Utilization * 100f, UiKit.Heat(route.Utilization)));
        // Condition is treated as a 0 to 100 scale: a condition of 80 gives a heat of 1 - 0.8 =
        // 0.2.
        _rightContent.AddChild(BoundScoreRow(() => "Состояние", () => route.Condition, UiKit.Heat(1f - route.Condition / 100f)));

        if (!online)
        {
            var impact = UiKit.Label("Последствие уже действует: линия исключена из графа, пакеты идут по кольцу или узлы за ней теряют доставку. Это видно по потоку, потерям и журналу.", 12, UiKit.Red);
            impact.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rightContent.AddChild(UiKit.Card(impact, UiKit.Red, 8));
        }

        // The cost shown in the caption is taken at build time. The disabled check below
        // recomputes it, so affordability follows the budget while the caption stays fixed.
        var upgradeCost = _network.GetRouteUpgradeCost(route);
        var upgrade = ActionButton(
            $"Увеличить мощность сети до уровня {route.Level + 1}",
            $"+75% ёмкости · {NetworkSimulation.FormatNumber(upgradeCost)} ₽",
            _network.Budget < upgradeCost,
            true,
            () => _network.UpgradeSelectedRoute());
        // ActionButton returns a Control, so state is bound only when it really is a Button.
        if (upgrade is Button upgradeButton)
            BindButtonState(upgradeButton, () => _network.Budget < _network.GetRouteUpgradeCost(route));
        _rightContent.AddChild(upgrade);

        // The repair action has three modes. A line that is online with condition at 99 or above
        // is serviced and disabled. If emergency restore is available, the action is free and
        // stays enabled even with no budget. Otherwise it costs repairCost. For example, with a
        // budget of 500, a cost of 800 and no emergency option, the button is disabled.
        var repairCost = _network.GetRouteRepairCost(route);
        var canEmergency = _network.CanEmergencyRestoreSelectedRoute;
        var repair = ActionButton(
            route.Online && route.Condition >= 99f ? "Линия обслужена" : canEmergency ? "Аварийно открыть ход" : "Отправить ремонтную бригаду",
            route.Online && route.Condition >= 99f ? "состояние в норме" : canEmergency ? "0 ₽ · временно восстановить связь на 25%" : NetworkSimulation.FormatNumber(repairCost) + " ₽ · открыть ход",
            (route.Online && route.Condition >= 99f) || (_network.Budget < repairCost && !canEmergency),
            canEmergency,
            () => _network.RepairSelectedRoute());
        // The rebinding repeats the same three-way logic for both the disabled flag and the
        // two-line caption, so the button changes mode after repair or when emergency availability
        // changes. These expressions must stay in step with the initial ones above.
        if (repair is Button repairButton)
            BindButtonState(repairButton, () =>
            {
                var cost = _network.GetRouteRepairCost(route);
                var emergency = _network.CanEmergencyRestoreSelectedRoute;
                return (route.Online && route.Condition >= 99f) || (_network.Budget < cost && !emergency);
            }, () =>
            {
                var cost = _network.GetRouteRepairCost(route);
                var emergency = _network.CanEmergencyRestoreSelectedRoute;
                var title = route.Online && route.Condition >= 99f ? "Линия обслужена" : emergency ? "Аварийно открыть ход" : "Отправить ремонтную бригаду";
                var detail = route.Online && route.Condition >= 99f ? "состояние в норме" : emergency ? "0 ₽ · временно восстановить связь на 25%" : NetworkSimulation.FormatNumber(cost) + " ₽ · открыть ход";
                return $"{title}\n{detail}";
            });
        _rightContent.AddChild(repair);

        _rightContent.AddChild(UiKit.Separator());
        var inspect = new HBoxContainer();
        inspect.AddThemeConstantOverride("separation", 5);
        // Builds one navigation button per route endpoint, pairing each settlement index with its
        // caption.
        foreach (var (settlement, text) in new[] { (route.FromIndex, "К узлу отправления"), (route.ToIndex, "К узлу назначения") })
        {
            var button = new Button { Text = text, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            UiKit.SkinButton(button, false, false, true);
            var captured = settlement;
            // The handler selects the captured settlement and pans the map to it; it uses the
            // index, not a settlement object.
            button.Pressed += () => { _network.SelectSettlement(captured); _map.PanToSettlement(captured); };
            inspect.AddChild(button);
        }
        _rightContent.AddChild(inspect);
    }

    /// <summary>
    /// Guards against any index outside the range from 0 to _database.Count minus 1, for example
    /// -1, by returning "-".
    /// </summary>
    private string DatabaseName(int index) => index >= 0 && index < _database.Count ? _database.Settlements[index].Name : "-";

    /// <summary>
    /// Fills the development tab: validated data, auto-growth, research, the standards audit and
    /// infrastructure upgrades.
    /// </summary>
    private void BuildDevelopmentPanel()
    {
        // Until onboarding is complete, only a locked notice with the current step out of 5 is
        // shown, and the method returns before anything else is built.
        if (!_network.OnboardingComplete)
        {
            _rightContent.AddChild(UiKit.Caps("РАЗВИТИЕ ЗАКРЫТО", 11, UiKit.Amber));
            _rightContent.AddChild(UiKit.Label($"Завершите вводное развитие ({_network.OnboardingStep}/5), чтобы открыть исследования и инфраструктуру.", 12, UiKit.Muted));
            return;
        }
        var pipeline = _network.Pipeline;
        _rightContent.AddChild(UiKit.Caps("ПРОВЕРЕННЫЕ ДАННЫЕ", 11, UiKit.Cyan));
        var data = new VBoxContainer();
        data.AddThemeConstantOverride("separation", 3);
        // The validated data amount is bound, so it keeps counting while the panel is open.
        data.AddChild(BoundLabel(() => NetworkSimulation.FormatFlow(pipeline.ValidatedData, ""), 25, UiKit.Green));
        var dataHelp = UiKit.Label("Создаются только завершённой независимой проверкой. Расходуются на исследования и новые уровни автоматизации.", 11, UiKit.Muted);
        dataHelp.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        data.AddChild(dataHelp);
        _rightContent.AddChild(UiKit.Card(data, UiKit.Green, 9));
        _rightContent.AddChild(BuildAutoGrowthBranch());

        _rightContent.AddChild(UiKit.Caps("ИССЛЕДОВАНИЯ", 10, UiKit.Muted));
        // One card per ResearchTech value, in enum declaration order.
        foreach (ResearchTech tech in Enum.GetValues<ResearchTech>())
        {
            var owned = pipeline.HasResearch(tech);
            var cost = pipeline.GetResearchCost(tech);
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 4);
            var row = new HBoxContainer();
            var name = UiKit.Label(IncrementalSimulation.GetResearchName(tech), 14, owned ? UiKit.Green : UiKit.Text);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            row.AddChild(name);
            row.AddChild(Tag(owned ? "ГОТОВО" : NetworkSimulation.FormatFlow(cost, ""), owned ? UiKit.Green : UiKit.Cyan));
            box.AddChild(row);
            var description = UiKit.Label(IncrementalSimulation.GetResearchDescription(tech), 10, UiKit.Muted);
            description.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            box.AddChild(description);
            // The button is disabled when the tech is owned or CanResearch refuses it; the
            // highlighted skin is used only when it can be bought right now.
            var researchButton = new Button { Text = owned ? "Исследование внедрено" : "Исследовать · " + NetworkSimulation.FormatFlow(cost, "") + " данных", Disabled = owned || !pipeline.CanResearch(tech) };
            UiKit.SkinButton(researchButton, !owned && pipeline.CanResearch(tech), false, true);
            var captured = tech;
            researchButton.Pressed += () => _network.BuyResearch(captured);
            // Only the disabled flag is rebound. The name color, the tag, the caption and the card
            // border keep their build-time state until the panel is rebuilt.
            BindButtonState(researchButton, () => pipeline.HasResearch(captured) || !pipeline.CanResearch(captured));
            box.AddChild(researchButton);
            _rightContent.AddChild(UiKit.Card(box, owned ? UiKit.Green : UiKit.Border, 8));
        }

        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps("АУДИТ И НОВАЯ РЕДАКЦИЯ", 10, UiKit.Muted));
        var audit = new VBoxContainer();
        audit.AddThemeConstantOverride("separation", 4);
        // The standards count is static, while the reward shown next to it is a delegate and
        // follows the pipeline.
        audit.AddChild(FactRow("Постоянные стандарты", pipeline.Standards.ToString()));
        audit.AddChild(BoundFactRow("Награда сейчас", () => $"+{pipeline.GetAuditGain()} стандартов"));
        var auditHelp = UiKit.Label("Поздняя перезагрузка конвейера: стадии и исследования начинаются заново, карта сохраняется, каждый стандарт навсегда даёт +15% мощности.", 11, UiKit.Muted);
        auditHelp.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        audit.AddChild(auditHelp);
        var auditButton = new Button { Text = pipeline.CanAudit ? "Принять новую редакцию" : "Аудит пока не подтверждён", Disabled = !pipeline.CanAudit };
        UiKit.SkinButton(auditButton, pipeline.CanAudit, false, false);
        auditButton.Pressed += () => _network.PerformStandardsAudit();
        // Both the disabled flag and the caption follow CanAudit. The skin and the amber border
        // are chosen once.
        BindButtonState(auditButton, () => !pipeline.CanAudit, () => pipeline.CanAudit ? "Принять новую редакцию" : "Аудит пока не подтверждён");
        audit.AddChild(auditButton);
        _rightContent.AddChild(UiKit.Card(audit, pipeline.CanAudit ? UiKit.Amber : UiKit.Border, 8));

        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps("ИНФРАСТРУКТУРА СЕТИ", 10, UiKit.Muted));
        // One card per NetworkUpgrade value. The level tag and the cost in the caption are static;
        // the disabled check fetches a fresh cost each time.
        foreach (NetworkUpgrade upgrade in Enum.GetValues<NetworkUpgrade>())
        {
            var level = _network.GetUpgradeLevel(upgrade);
            var cost = _network.GetUpgradeCost(upgrade);
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 3);
            var row = new HBoxContainer();
            var name = UiKit.Label(NetworkSimulation.GetUpgradeName(upgrade), 13);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(name);
            row.AddChild(Tag($"ур. {level}", level > 0 ? UiKit.Cyan : UiKit.Muted));
            box.AddChild(row);
            var upgradeDescription = UiKit.Label(NetworkSimulation.GetUpgradeDescription(upgrade), 10, UiKit.Muted);
            upgradeDescription.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            box.AddChild(upgradeDescription);
            var upgradeButton = new Button { Text = "Улучшить · " + NetworkSimulation.FormatNumber(cost) + " ₽", Disabled = _network.Budget < cost };
            UiKit.SkinButton(upgradeButton, false, false, true);
            var captured = upgrade;
            upgradeButton.Pressed += () => _network.BuyUpgrade(captured);
            BindButtonState(upgradeButton, () => _network.Budget < _network.GetUpgradeCost(captured));
            box.AddChild(upgradeButton);
            _rightContent.AddChild(UiKit.Card(box, level > 0 ? UiKit.Cyan : UiKit.Border, 7));
        }
    }

    /// <summary>
    /// Returns the auto-growth card. unlocked and maxed are read once, and they decide the title
    /// color, the help text, the skin, the initial caption and whether the progress row and rush
    /// button exist.
    /// </summary>
    private Control BuildAutoGrowthBranch()
    {
        var pipeline = _network.Pipeline;
        var unlocked = _network.AutoDeploymentUnlocked;
        var maxed = _network.AutoDeploymentLevel >= NetworkSimulation.MaximumAutoDeploymentLevel;
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        var row = new HBoxContainer();
        var name = UiKit.Label("АВТОРОСТ", 15, unlocked ? UiKit.Green : UiKit.Text);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(name);
        row.AddChild(Tag(unlocked ? $"УР. {_network.AutoDeploymentLevel}/5" : "ЗАКРЫТО", unlocked ? UiKit.Green : UiKit.Muted));
        box.AddChild(row);
        var levels = new HBoxContainer();
        levels.AddThemeConstantOverride("separation", 5);
        // Draws one pip per level from 1 to the maximum, filled up to the current level. For
        // example, at level 2 of 5 it shows ●●○○○.
        for (var level = 1; level <= NetworkSimulation.MaximumAutoDeploymentLevel; level++)
        {
            var cell = UiKit.Caps(level <= _network.AutoDeploymentLevel ? "●" : "○", 12, level <= _network.AutoDeploymentLevel ? UiKit.Green : UiKit.Border);
            cell.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            cell.HorizontalAlignment = HorizontalAlignment.Center;
            levels.AddChild(cell);
        }
        box.AddChild(levels);
        var help = UiKit.Label(unlocked ? $"Следующий импульс бесплатно вырастит до {NetworkSimulation.FormatNumber(_network.NextAutoDeploymentWaveSize)} настоящих узлов и линий от ближайшего фронта. Интервал: {_network.AutoDeploymentIntervalHours:0} игровых ч." : "Откройте исследование «Авторазвёртывание узлов». Затем эту ветку можно ускорять отдельно, как обычное улучшение инкременталки.", 10, UiKit.Muted);
        help.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(help);
        // Progress is scaled by 100, so 0.37 is drawn as 37. The label switches between a
        // countdown and a paused message according to AutoExpansionEnabled.
        if (unlocked)
            box.AddChild(BoundScoreRow(() => _network.AutoExpansionEnabled ? $"Следующий отросток через {_network.AutoDeploymentRemainingHours:0.0} ч" : "Авторост на паузе", () => (float)(_network.AutoDeploymentProgress * 100d), UiKit.Green));

        var cost = _network.GetAutoDeploymentUpgradeCost();
        // The button is disabled when growth is locked, at the maximum level, or short of data.
        // The 0.0001 tolerance lets a balance that falls short only by rounding count as enough:
        // data of 49.99995 against a cost of 50 gives 50.00005, which is not below 50, so the
        // button is enabled.
        var button = new Button
        {
            Text = !unlocked ? "Нужно исследование ниже" : maxed ? "Максимальная скорость роста" : $"Ускорить до ур. {_network.AutoDeploymentLevel + 1} · {NetworkSimulation.FormatFlow(cost, "")} данных",
            Disabled = !unlocked || maxed || pipeline.ValidatedData + 0.0001 < cost
        };
        UiKit.SkinButton(button, unlocked && !maxed, false, true);
        button.Pressed += () => _network.UpgradeAutoDeployment();
        // The rebinding reads everything fresh from _network, and the nested conditional caption
        // mirrors the initial one: locked, then upgrade, then maxed.
        BindButtonState(button, () =>
        {
            var currentCost = _network.GetAutoDeploymentUpgradeCost();
            return !_network.AutoDeploymentUnlocked || _network.AutoDeploymentLevel >= NetworkSimulation.MaximumAutoDeploymentLevel || pipeline.ValidatedData + 0.0001 < currentCost;
        }, () => _network.AutoDeploymentUnlocked ? _network.AutoDeploymentLevel < NetworkSimulation.MaximumAutoDeploymentLevel ? $"Ускорить до ур. {_network.AutoDeploymentLevel + 1} · {NetworkSimulation.FormatFlow(_network.GetAutoDeploymentUpgradeCost(), "")} данных" : "Максимальная скорость роста" : "Нужно исследование ниже");
        box.AddChild(button);
        // The rush button is created only while some database settlements still lack a node. Its
        // binding also disables and retitles it once the network is complete, because the card is
        // not rebuilt when that happens.
        if (unlocked && _network.Nodes.Count < _database.Count)
        {
            var rushCost = _network.GetAutoDeploymentRushCost();
            var rushButton = new Button { Text = "Импульс сейчас · " + NetworkSimulation.FormatNumber(rushCost) + " ₽", Disabled = _network.Budget < rushCost, TooltipText = "Сразу выращивает следующую волну узлов и линий. Постоянный таймер не ускоряет." };
            UiKit.SkinButton(rushButton, false, false, true);
            rushButton.Pressed += () => _network.RushAutoDeployment();
            BindButtonState(rushButton, () => _network.Budget < _network.GetAutoDeploymentRushCost() || _network.Nodes.Count >= _database.Count, () => _network.Nodes.Count >= _database.Count ? "Вся сеть уже построена" : "Импульс сейчас · " + NetworkSimulation.FormatNumber(_network.GetAutoDeploymentRushCost()) + " ₽");
            box.AddChild(rushButton);
        }
        // The card border is green only if growth was unlocked when the card was built.
        return UiKit.Card(box, unlocked ? UiKit.Green : UiKit.Border, 8);
    }
}
