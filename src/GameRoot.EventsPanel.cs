/*
 * Builds the content of the right-hand drawer and handles two navigation actions that open it. The
 * panel builders append cards to `_rightContent`: regulatory capacities and network upgrades with
 * purchase buttons, a pipeline status view fed by getter lambdas, and an older status view built
 * from plain values. Every purchase button calls back into `_network`. `FocusCurrentObjective` and
 * `RunSearch` pick a settlement or route on `_map`, set `_activeTab`, and then open the drawer.
 * `_activeTab` is always assigned before `SetRightDrawerOpen(true)` is called.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    private void BuildLegacyDevelopmentPanel()
    {
        // Levels, costs and `_network.Budget` are read once while the cards are built, so each
        // button's text and Disabled state reflect the values at build time.
        RegulatorySimulation regulation = _network.Regulation;
        _rightContent.AddChild(UiKit.Caps("КОМПЕТЕНЦИИ КОНТУРА", 11, UiKit.Cyan));
        var capabilityNote = UiKit.Label("Команда определяет скорость, качество решений и способность проверять последствия. Уровень не заменяет доказательства.", 12, UiKit.Muted);
        capabilityNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _rightContent.AddChild(capabilityNote);
        // `Enum.GetValues` yields one card per `RegulatoryCapacity` member, in declaration order.
        foreach (RegulatoryCapacity capacity in Enum.GetValues<RegulatoryCapacity>())
        {
            int level = regulation.GetCapacityLevel(capacity);
            long cost = regulation.GetCapacityUpgradeCost(capacity);
            var section = new VBoxContainer();
            section.AddThemeConstantOverride("separation", 5);
            var row = new HBoxContainer();
            var name = UiKit.Label(RegulatoryDisplay.GetCapacityName(capacity), 14);
            name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(name);
            row.AddChild(Tag($"ур. {level}", UiKit.Cyan));
            section.AddChild(row);
            var detail = UiKit.Label(GetCapacityDescription(capacity), 11, UiKit.Muted);
            detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            section.AddChild(detail);
            // Level 10 acts as a ceiling here: at 10 or above, the button shows the max label and
            // is disabled whatever the budget. Below 10 it is disabled only when the budget is
            // under the cost. For example, a budget of 5000 against a cost of 6000 shows the price
            // on a disabled button.
            var button = new Button { Text = level >= 10 ? "Максимальный уровень" : "Развить · " + NetworkSimulation.FormatNumber(cost) + " ₽", Disabled = level >= 10 || _network.Budget < cost };
            // The `SkinButton` flag is true for levels 0 and 1 alike. The upgrade loop below uses
            // `level == 0` instead.
            UiKit.SkinButton(button, level <= 1);
            // The lambda captures this local copy, so each button buys the capacity it was created
            // for.
            RegulatoryCapacity captured = capacity;
            button.Pressed += () => _network.BuyRegulatoryCapacity(captured);
            section.AddChild(button);
            // The card border turns cyan only from level 2 upward, matching the `level > 1` rule
            // rather than `level > 0`.
            _rightContent.AddChild(UiKit.Card(section, level > 1 ? UiKit.Cyan : UiKit.Border, 8));
        }

        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps("ИНФРАСТРУКТУРА ИЗМЕРЕНИЙ", 11, UiKit.Muted));
        var upgradeNote = UiKit.Label("Эти усиления действуют на телеметрию и транспорт служебных сообщений.", 12, UiKit.Muted);
        upgradeNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _rightContent.AddChild(upgradeNote);
        // Upgrades have no level ceiling in this loop. Their buttons are disabled only by budget.
        foreach (NetworkUpgrade upgrade in Enum.GetValues<NetworkUpgrade>())
        {
            int level = _network.GetUpgradeLevel(upgrade);
            long cost = _network.GetUpgradeCost(upgrade);
            var section = new VBoxContainer();
            section.AddThemeConstantOverride("separation", 5);
            var row = new HBoxContainer();
            row.AddChild(UiKit.Label(NetworkSimulation.GetUpgradeName(upgrade), 16));
            // This empty expand-fill control is a spacer that pushes the level tag to the right
            // edge. The capacity rows instead let the name label expand.
            row.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
            row.AddChild(Tag($"ур. {level}", level > 0 ? UiKit.Cyan : UiKit.Muted));
            section.AddChild(row);
            var detail = UiKit.Label(NetworkSimulation.GetUpgradeDescription(upgrade), 12, UiKit.Muted);
            detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            section.AddChild(detail);
            var button = new Button { Text = "Исследовать · " + NetworkSimulation.FormatNumber(cost) + " ₽", Disabled = _network.Budget < cost };
            UiKit.SkinButton(button, level == 0);
            NetworkUpgrade captured = upgrade;
            button.Pressed += () => _network.BuyUpgrade(captured);
            section.AddChild(button);
            _rightContent.AddChild(UiKit.Card(section, level > 0 ? UiKit.Cyan : UiKit.Border, 9));
        }

        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps("ОПЕРАЦИОННАЯ МОДЕЛЬ", 11, UiKit.Muted));
        // These rule lines are fixed text and do not read any simulation value.
        string[] rules =
        {
            "Пакеты - телеметрия и служебные сообщения, а не источник денег.",
            "Суточный лимит зависит от точности, SLA, побочного эффекта, просрочек и очереди.",
            "Перегруженный узел теряет измерения и снижает наблюдаемость.",
            "Одновременные дела делят специалистов; срочные получают больше рабочей мощности.",
            "Региональные коллекторы расширяют выборку малых городов и сёл.",
            "Кэши измерений снижают дальний трафик; резерв переживает аварии."
        };
        foreach (string rule in rules)
        {
            var label = UiKit.Label("• " + rule, 12, UiKit.Text);
            label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rightContent.AddChild(label);
        }
    }

    /// <summary>
    /// Each of the five named capacities gets its own description. Any other enum value falls
    /// through to the generic sentence.
    /// </summary>
    private static string GetCapacityDescription(RegulatoryCapacity capacity)
    {
        return capacity switch
        {
            RegulatoryCapacity.Legal => "Даёт больше рабочих слотов, повышает уверенность и снижает риск ошибочного вывода.",
            RegulatoryCapacity.Technical => "Даёт больше слотов анализа DNS, HTTP, TLS/ECH, QUIC и маршрутизации.",
            RegulatoryCapacity.OperatorIntegration => "Увеличивает параллельное исполнение и снижает влияние очередей операторов.",
            RegulatoryCapacity.Monitoring => "Распределяет наблюдателей между делами и ускоряет независимую проверку последствий.",
            RegulatoryCapacity.Appeals => "Увеличивает пропускную способность корректирующих решений и восстановления доступа.",
            _ => "Развивает рабочий контур."
        };
    }

    /// <summary>
    /// The rows and stat cards here receive lambdas over `pipeline` and `_network` instead of
    /// computed values, unlike `ScoreRow` and `StatCard` in `BuildLegacyEventsPanel`.
    /// </summary>
    private void BuildEventsPanel()
    {
        IncrementalSimulation pipeline = _network.Pipeline;
        _rightContent.AddChild(UiKit.Caps("СОСТОЯНИЕ КОНВЕЙЕРА", 11, UiKit.Cyan));
        _rightContent.AddChild(BoundScoreRow(() => "Правовая точность", () => (float)pipeline.LegalAccuracy, UiKit.Amber));
        _rightContent.AddChild(BoundScoreRow(() => "Техническая точность", () => (float)pipeline.TechnicalAccuracy, UiKit.Cyan));
        _rightContent.AddChild(BoundScoreRow(() => "Соблюдение SLA", () => (float)pipeline.SlaCompliance, UiKit.Green));
        // Collateral is shown inverted as 100 minus the rate. The colour argument is evaluated
        // once at build time, not through a lambda. For example, a rate of 15 gives a bar of 85 in
        // red, because 15 exceeds 12.
        _rightContent.AddChild(BoundScoreRow(() => "Без побочного эффекта", () => (float)(100 - pipeline.CollateralRate), pipeline.CollateralRate > 12 ? UiKit.Red : UiKit.Green));
        var stats = new GridContainer { Columns = 2 };
        stats.AddThemeConstantOverride("h_separation", 7);
        stats.AddThemeConstantOverride("v_separation", 7);
        stats.AddChild(BoundStatCard("СИГНАЛОВ", () => NetworkSimulation.FormatFlow(pipeline.LifetimeSignals), UiKit.Blue));
        stats.AddChild(BoundStatCard("ПРОВЕРЕНО", () => NetworkSimulation.FormatFlow(pipeline.LifetimeVerified), UiKit.Green));
        stats.AddChild(BoundStatCard("ОТФИЛЬТРОВАНО", () => NetworkSimulation.FormatFlow(pipeline.LifetimeDismissed), UiKit.Muted));
        stats.AddChild(BoundStatCard("ИСПРАВЛЕНО", () => NetworkSimulation.FormatFlow(pipeline.LifetimeCorrected), UiKit.Amber));
        stats.AddChild(BoundStatCard("ВАЛИД. ДАННЫЕ", () => NetworkSimulation.FormatFlow(pipeline.ValidatedData), UiKit.Cyan));
        // The value is truncated to `long` before formatting. The green/red colour is fixed from
        // the sign of `NetFundingPerHour` at build time.
        stats.AddChild(BoundStatCard("БАЛАНС / Ч", () => NetworkSimulation.FormatNumber((long)_network.NetFundingPerHour) + " ₽", _network.NetFundingPerHour >= 0 ? UiKit.Green : UiKit.Red));
        stats.AddChild(BoundStatCard("РЕЙТИНГ СМЕНЫ", () => NetworkSimulation.FormatNumber(_network.BroadcastAudience), UiKit.Amber));
        // This card combines two counters into one "completed / redundancy" string.
        stats.AddChild(BoundStatCard("ЦЕЛИ / КОЛЬЦА", () => $"{_network.CompletedObjectives} / {_network.RedundancyCount}", UiKit.Cyan));
        _rightContent.AddChild(stats);
        _rightContent.AddChild(UiKit.Caps("АУДИТ ПОТОКА", 10, UiKit.Muted));
        var facts = new VBoxContainer();
        facts.AddThemeConstantOverride("separation", 4);
        // `FactRow` receives plain strings for the policy, discipline and mandate name. Only the
        // `BoundFactRow` entries below receive lambdas.
        facts.AddChild(FactRow("Политика", IncrementalSimulation.GetPolicyName(pipeline.Policy)));
        facts.AddChild(FactRow("Дисциплина", IncrementalSimulation.GetDisciplineName(pipeline.Discipline)));
        facts.AddChild(FactRow("Масштаб", pipeline.MandateName));
        facts.AddChild(BoundFactRow("Побочный эффект", () => $"{pipeline.CollateralRate:0.00}%"));
        facts.AddChild(BoundFactRow("Телеметрия", () => $"{_network.Uptime:0.0}% · потери {_network.DropPercent:0.00}%"));
        // `MaximumRouteUtilization` is treated as a fraction and scaled by 100. For example, 0.873
        // prints as "87%".
        facts.AddChild(BoundFactRow("Маршруты", () => $"{_network.Routes.Count} лин. · максимум {_network.MaximumRouteUtilization * 100.0f:0}%"));
        _rightContent.AddChild(UiKit.Card(facts, UiKit.Border, 8));
        _rightContent.AddChild(UiKit.Separator());
        // This takes at most the last 16 entries of `Events` and reverses them, so the final entry
        // is shown first. Fewer events produce fewer cards.
        foreach (NetworkEvent eventRecord in _network.Events.TakeLast(16).Reverse())
        {
            var card = new VBoxContainer();
            card.AddThemeConstantOverride("separation", 2);
            // Only the exact strings "good" and "bad" are matched. Any other tone gets the border
            // colour.
            Color tone = eventRecord.Tone switch
            {
                "good" => UiKit.Green,
                "bad" => UiKit.Red,
                _ => UiKit.Border
            };
            card.AddChild(UiKit.Label($"{eventRecord.Title} · д.{eventRecord.Day}", 13, tone));
            var body = UiKit.Label(eventRecord.Body, 11, UiKit.Muted);
            body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            card.AddChild(body);
            // The `with` expression copies the tone colour with alpha 0.45 for a translucent card
            // border, leaving `tone` itself unchanged for the title.
            _rightContent.AddChild(UiKit.Card(card, tone with { A = 0.45f }, 8));
        }
    }

    /// <summary>
    /// Every score, stat and operator fact here is computed once and passed as a plain value.
    /// </summary>
    private void BuildLegacyEventsPanel()
    {
        RegulatorySimulation regulation = _network.Regulation;
        _rightContent.AddChild(UiKit.Caps("КАЧЕСТВО РЕШЕНИЙ", 11, UiKit.Cyan));
        _rightContent.AddChild(ScoreRow("Правовая точность", (float)regulation.LegalAccuracy, UiKit.Amber));
        _rightContent.AddChild(ScoreRow("Техническая точность", (float)regulation.TechnicalAccuracy, UiKit.Cyan));
        _rightContent.AddChild(ScoreRow("Соблюдение сроков", (float)regulation.SlaCompliance, UiKit.Green));
        _rightContent.AddChild(ScoreRow("Исполнение операторами", (float)regulation.OperatorCompliance, UiKit.Blue));
        // The threshold for turning red is 15 here, while `BuildEventsPanel` uses 12.
        _rightContent.AddChild(ScoreRow("Без побочного эффекта", (float)(100 - regulation.CollateralRate), regulation.CollateralRate > 15 ? UiKit.Red : UiKit.Green));
        var stats = new GridContainer { Columns = 2 };
        stats.AddThemeConstantOverride("h_separation", 7);
        stats.AddThemeConstantOverride("v_separation", 7);
        // A mean of zero or less is shown as "no sample" text. Otherwise the "0.#" format drops a
        // trailing zero: 12.34 prints as "12.3" and 12.0 prints as "12".
        stats.AddChild(StatCard("СР. СРОК", regulation.MeanResolutionHours <= 0.0 ? "нет выборки" : $"{regulation.MeanResolutionHours:0.#} ч", UiKit.Cyan));
        stats.AddChild(StatCard("ОЧЕРЕДЬ", regulation.Backlog.ToString(), UiKit.Amber));
        stats.AddChild(StatCard("ТЕЛЕМЕТРИЯ", $"{_network.Uptime:0.0}%", UiKit.Blue));
        // Drop percentages above 5 turn the card red, and exactly 5 stays green.
        stats.AddChild(StatCard("ПОТЕРИ", $"{_network.DropPercent:0.00}%", _network.DropPercent > 5f ? UiKit.Red : UiKit.Green));
        _rightContent.AddChild(stats);
        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps("СИНТЕТИЧЕСКИЕ ОПЕРАТОРЫ", 11, UiKit.Muted));
        foreach (SyntheticOperator op in regulation.Operators)
        {
            var card = new VBoxContainer();
            card.AddThemeConstantOverride("separation", 4);
            var title = new HBoxContainer();
            Label name = UiKit.Label("ОПЕРАТОР СЕТИ", 13, UiKit.Cyan);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            title.AddChild(name);
            // The "P0" format scales a fraction by 100 with no decimals, so a share of 0.35 prints
            // as 35 percent in the current culture's style.
            title.AddChild(Tag($"{op.TrafficShare:P0} потока", UiKit.Blue));
            card.AddChild(title);
            card.AddChild(FactRow("Контур", $"автоматизация {op.Automation:P0} · телеметрия {op.Telemetry:P0}"));
            card.AddChild(FactRow("Исполнение", $"{op.Compliance:P0} · очередь {op.Queue:0.#} · задержка {op.LatencyHours:0.#} ч"));
            _rightContent.AddChild(UiKit.Card(card, UiKit.Border, 8));
        }

        _rightContent.AddChild(UiKit.Separator());
        _rightContent.AddChild(UiKit.Caps("ЖУРНАЛ", 11, UiKit.Muted));
        // This shows the same newest-first journal, capped at 12 entries.
        foreach (NetworkEvent eventRecord in _network.Events.TakeLast(12).Reverse())
        {
            var card = new VBoxContainer();
            card.AddThemeConstantOverride("separation", 2);
            Color tone = eventRecord.Tone switch
            {
                "good" => UiKit.Green,
                "bad" => UiKit.Red,
                _ => UiKit.Border
            };
            card.AddChild(UiKit.Label($"{eventRecord.Title} · д.{eventRecord.Day}", 13, tone));
            var body = UiKit.Label(eventRecord.Body, 11, UiKit.Muted);
            body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            card.AddChild(body);
            _rightContent.AddChild(UiKit.Card(card, tone with { A = 0.45f }, 8));
        }
    }

    /// <summary>
    /// Zooms of 10 or more drop the decimal, and smaller zooms keep one. For example, 12.6 gives
    /// "×13" and 7.5 gives "×7.5".
    /// </summary>
    private static string FormatMapZoom(float zoom)
    {
        return zoom >= 10.0f ? $"×{zoom:0}" : $"×{zoom:0.0}";
    }

    /// <summary>
    /// The checks run in a fixed order, and each successful branch returns early. The order is: a
    /// won game resets the map, then commissioning or build objectives, then expansion, then route
    /// upgrade, then ring closing. If nothing applies, the method falls back to the Pipeline tab.
    /// During onboarding, steps 0, 1/3, 2 and 4 force the corresponding branch regardless of
    /// `objective.Kind`.
    /// </summary>
    private void FocusCurrentObjective()
    {
        // A won game closes the drawer instead of opening it, and it is the only path that does
        // so.
        if (_network.HasWon)
        {
            _map.ResetView();
            SetRightDrawerOpen(false);
            ShowToast("Федеральный контур", "Вся связанная сеть показана на карте.");
            return;
        }

        NetworkObjectiveSnapshot objective = _network.CurrentObjective;
        // Not commissioned, onboarding step 0, or a build-node/backup-server objective all route
        // to the Pipeline tab without touching the map.
        if (!_network.IsCommissioned || (!_network.OnboardingComplete && _network.OnboardingStep == 0) ||
            objective.Kind is NetworkObjectiveKind.BuildActiveNode or NetworkObjectiveKind.BuildBackupServer)
        {
            _activeTab = PanelTab.Pipeline;
            SetRightDrawerOpen(true);
            ShowToast("Цель открыта", "Нужное действие находится в панели «Поток».");
            return;
        }
        // `&&` binds tighter than `||`, so the objective-kind test alone is enough, even once
        // onboarding is complete.
        if (!_network.OnboardingComplete && (_network.OnboardingStep is 1 or 3) ||
            objective.Kind == NetworkObjectiveKind.ExpandNetwork)
        {
            // `FirstOrDefault(-1)` turns an empty suggestion list into -1, which triggers the
            // broader scan below.
            int expansionCandidate = _network.GetSuggestedExpansionIndices(3).FirstOrDefault(-1);
            if (expansionCandidate < 0)
            {
                // The fallback scans every database index that is not yet a node and picks the
                // lowest `GetConnectionCost`. An empty result leaves -1.
                expansionCandidate = Enumerable.Range(0, _database.Count)
                    .Where(index => !_network.Nodes.ContainsKey(index))
                    .OrderBy(_network.GetConnectionCost)
                    .FirstOrDefault(-1);
            }
            // When no candidate exists at all, control falls through to the later checks and may
            // end at the Pipeline fallback.
            if (expansionCandidate >= 0)
            {
                _network.SelectSettlement(expansionCandidate);
                _map.FocusOnSettlement(expansionCandidate, ObjectiveFocusZoom);
                _activeTab = PanelTab.Node;
                SetRightDrawerOpen(true);
                ShowToast("Кандидат показан", $"{DatabaseName(expansionCandidate)} · один из ближайших доступных пунктов.");
                return;
            }
        }
        if ((!_network.OnboardingComplete && _network.OnboardingStep == 2) ||
            objective.Kind == NetworkObjectiveKind.UpgradeRoute)
        {
            // Only online routes qualify. The most utilized route wins, and ties go to the lower
            // level. With no online route the result is null.
            NetworkRoute priorityRoute = _network.Routes.Where(value => value.Online)
                .OrderByDescending(value => value.Utilization)
                .ThenBy(value => value.Level)
                .FirstOrDefault();
            if (priorityRoute != null)
            {
                _network.SelectRoute(priorityRoute.Id);
                // The map centres on the route's `ToIndex` end, not its origin.
                _map.FocusOnSettlement(priorityRoute.ToIndex, ObjectiveFocusZoom);
                _activeTab = PanelTab.Node;
                SetRightDrawerOpen(true);
                ShowToast("Линия показана", "Её можно расширить в диспетчерской справа.");
                return;
            }
        }
        if ((!_network.OnboardingComplete && _network.OnboardingStep == 4) ||
            objective.Kind == NetworkObjectiveKind.CloseRing)
        {
            // The anchor is the existing node touched by the fewest routes, counted online or not,
            // with ties broken by larger population. For example, two nodes with one route each
            // resolve to the more populous one. With no nodes the result is -1.
            int ringAnchor = _network.Nodes.Keys.OrderBy(index => _network.Routes.Count(route => route.FromIndex == index || route.ToIndex == index))
                .ThenByDescending(index => _database.Settlements[index].Population).FirstOrDefault(-1);
            if (ringAnchor >= 0)
            {
                _network.SelectSettlement(ringAnchor);
                _map.FocusOnSettlement(ringAnchor, ObjectiveFocusZoom);
                _activeTab = PanelTab.Node;
                SetRightDrawerOpen(true);
                ShowToast("Начало кольца показано", "Справа нажмите «Проложить новую линию», затем выберите второй узел.");
                return;
            }
        }
        _activeTab = PanelTab.Pipeline;
        SetRightDrawerOpen(true);
    }

    private void RunSearch()
    {
        // An empty match list only shows a hint toast and returns, leaving the search box visible
        // and the drawer untouched.
        List<int> matches = _database.FindByName(_search.Text, 12);
        if (matches.Count == 0)
        {
            ShowToast("Поиск", "Попробуйте другое написание названия.");
            return;
        }
        // The first match is always the one selected. Additional matches are only reported by
        // count in a toast.
        int selected = matches[0];
        _network.SelectSettlement(selected);
        _map.FocusOnSettlement(selected, SearchFocusZoom);
        SetSearchVisible(false);
        if (matches.Count > 1)
        {
            ShowToast("Поиск", $"Показано первое из {matches.Count} совпадений.");
        }
        _activeTab = PanelTab.Node;
        SetRightDrawerOpen(true);
        // `MarkDirty` runs last, after the selection, focus, search visibility and tab have all
        // been updated.
        MarkDirty();
    }
}
