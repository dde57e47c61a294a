/*
 * Builds and refreshes the GameRoot HUD: a hidden notice panel, the top-bar readouts, the
 * objective card, the speed and tab buttons, and the right-hand drawer with its defense panel.
 * RefreshAll reads the network simulation on each call and returns early until _map exists. While
 * the drawer is open, it hashes every value the drawer's layout depends on and compares the result
 * with the stored signature. A change rebuilds the drawer through RebuildRightPanel; otherwise
 * only the stored metric refreshers run again. The panel builders pass closures to the
 * BoundStatCard, BoundFactRow, BoundScoreRow and BindButtonState helpers, so text that changes
 * every tick updates without a rebuild, while colors and skins are fixed when the controls are
 * built.
 */
using System;
using Godot;
using System.Linq;

namespace AnonymousNet
{
    public partial class GameRoot : Node
    {
        /// <summary>
        /// Creates the notice panel once, hidden, and adds it to _hud, so _hud must already exist.
        /// It is anchored at the left center and ignores the mouse, so clicks pass through to the
        /// controls beneath it. ZIndex 80 draws it above siblings with lower Z values.
        /// </summary>
        void BuildToast()
        {
            // The panel starts at top + NoticeGap, and its bottom adds NoticeHeight to that, so
            // its height is exactly NoticeHeight and its width is exactly NoticeWidth.
            const float top = 79f;
            _toast = new PanelContainer();
            _toast.Visible = false;
            _toast.ZIndex = 80;
            _toast.MouseFilter = Control.MouseFilterEnum.Ignore;
            _toast.SetAnchorsPreset(Control.LayoutPreset.CenterLeft);
            _toast.OffsetLeft = UiLayout.ScreenMargin; _toast.OffsetTop = top + UiLayout.NoticeGap;
            _toast.OffsetRight = UiLayout.ScreenMargin + UiLayout.NoticeWidth; _toast.OffsetBottom = top + UiLayout.NoticeGap + UiLayout.NoticeHeight;
            _toast.AddThemeStyleboxOverride("panel", UiKit.Box(new Color(UiKit.Surface, 0.97f), new Color(UiKit.Cyan, 0.64f), 7, 1, 11));

            var column = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            column.Alignment = BoxContainer.AlignmentMode.Center;
            column.AddThemeConstantOverride("separation", 3);
            // Both labels start empty. The title is limited to one line and the body wraps at word
            // boundaries for up to two lines, and text that overflows either one is cut with an
            // ellipsis.
            _toastTitle = UiKit.Label(string.Empty, 13, UiKit.Text);
            _toastTitle.MaxLinesVisible = 1;
            _toastTitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            _toastBody = UiKit.Label(string.Empty, 10, UiKit.Muted);
            _toastBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _toastBody.MaxLinesVisible = 2;
            _toastBody.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            column.AddChild(_toastTitle);
            column.AddChild(_toastBody);
            _toast.AddChild(column);
            _hud.AddChild(_toast);
        }

        /// <summary>
        /// Both the plain and the exclusive fullscreen modes count as fullscreen and switch back to
        /// Windowed. Any other window mode switches to plain Fullscreen.
        /// </summary>
        static void ToggleFullscreen()
        {
            var mode = DisplayServer.WindowGetMode();
            var isFullscreen = mode == DisplayServer.WindowMode.Fullscreen || mode == DisplayServer.WindowMode.ExclusiveFullscreen;
            DisplayServer.WindowSetMode(isFullscreen ? DisplayServer.WindowMode.Windowed : DisplayServer.WindowMode.Fullscreen);
        }

        void RefreshAll()
        {
            if (_map == null) return;
            // The hour is fractional, and its remainder becomes minutes: Hour 13.75 shows as
            // 13:45. The day is padded to two digits.
            _timeLabel.Text = $"д.{_network.Day:00} · {(int)_network.Hour:00}:{(int)((_network.Hour % 1f) * 60):00}";
            double budgetFlow = _network.NetFundingPerHour;
            // The sign is chosen separately and the magnitude is the rounded absolute value, so a
            // flow of -1234.6 prints the minus character followed by FormatNumber(1235). A flow of
            // exactly zero shows "+".
            string flowSign = budgetFlow >= 0 ? "+" : "−";
            _budgetLabel.Text = $"{NetworkSimulation.FormatNumber(_network.Budget)} ₽ · {flowSign}{NetworkSimulation.FormatNumber((long)Math.Round(Math.Abs(budgetFlow)))}/ч";
            // The rate reads zero until the network is commissioned, whatever PacketRate holds.
            float displayedPacketRate = _network.IsCommissioned ? _network.PacketRate : 0;
            _rateLabel.Text = NetworkSimulation.FormatBitRateFromPacketsPerHour(displayedPacketRate);
            _coverageLabel.Text = $"{_network.Coverage:0.0}%";
            _uptimeLabel.Text = $"{_network.Uptime:0.0}%";

            var objective = _network.CurrentObjective;
            // Stage precedence: before commissioning, the commissioning step out of 3; after it
            // but before onboarding ends, the onboarding step out of 5; after that, the won label
            // or the final-goal label.
            string objectivePrefix = !_network.IsCommissioned
                ? $"ЗАПУСК {_network.CommissioningStep}/3"
                : !_network.OnboardingComplete
                    ? $"РАЗВИТИЕ {_network.OnboardingStep}/5"
                    : _network.HasWon ? "ФИНАЛ" : "КОНЕЧНАЯ ЦЕЛЬ";
            _objectiveTitle.Text = objectivePrefix + " · " + objective.Title;
            _objectiveDescription.Text = objective.Description;
            _objectiveDescription.TooltipText = objective.Description;
            _objectiveProgress.Text = objective.ProgressText;
            // The Target <= 0 guard avoids dividing by zero. Progress 30 of Target 120 gives 25,
            // and progress beyond the target is clamped to 100.
            _objectiveBar.Value = objective.Target <= 0 ? 0 : Mathf.Clamp(objective.Progress / objective.Target * 100.0, 0, 100);
            // The first line is the won label, else the positive reward in rubles, else the
            // auto-growth label once onboarding is complete, else the launch-stage label. The
            // audience rating always follows on a second line.
            _objectiveReward.Text = (_network.HasWon ? "СЕТЬ ГОТОВА" : objective.Reward > 0 ? "+" + NetworkSimulation.FormatNumber(objective.Reward) + " ₽" : _network.OnboardingComplete ? "АВТОРОСТ" : "пусковой этап") + "\nрейтинг " + NetworkSimulation.FormatNumber(_network.BroadcastAudience);
            // The first label is used during commissioning, at onboarding step 0 and for the
            // SupportedNodes and PhysicalHop objective kinds. Every other objective gets the
            // second label.
            _objectiveAction.Text = !_network.IsCommissioned || (!_network.OnboardingComplete && _network.OnboardingStep == 0) || objective.Kind == NetworkObjectiveKind.SupportedNodes || objective.Kind == NetworkObjectiveKind.PhysicalHop ? "ОТКРЫТЬ" : "ПОКАЗАТЬ";

            // Coverage turns green at 99.5 or above; below that it is colored by Heat of the
            // coverage fraction.
            _coverageLabel.AddThemeColorOverride("font_color", _network.Coverage >= 99.5f ? UiKit.Green : UiKit.Heat(Mathf.Clamp(_network.Coverage / 100f, 0, 1)));
            // Uptime turns green at 97 or above. Below that, the deficit is divided by 25: uptime
            // 85 gives Heat(0.6), and any uptime of 75 or less saturates at Heat(1).
            _uptimeLabel.AddThemeColorOverride("font_color", _network.Uptime >= 97 ? UiKit.Green : UiKit.Heat(Mathf.Clamp((100f - _network.Uptime) / 25, 0, 1)));

            RefreshAlertButtons();
            // Speeds above MaximumSpeed are disabled. The highlight and stylebox are reapplied to
            // every button on each refresh, so the selection follows _network.Speed without any
            // separate click handling here.
            foreach (var pair in _speedButtons)
            {
                int step = pair.Key;
                Button button = pair.Value;
                bool selected = _network.Speed == step;
                button.Disabled = step > _network.MaximumSpeed;
                button.AddThemeColorOverride("font_color", selected ? UiKit.Cyan : UiKit.Text);
                button.AddThemeStyleboxOverride("normal", UiKit.Box(selected ? new Color("#17343c") : UiKit.SurfaceRaised, selected ? UiKit.Cyan : UiKit.Border, 5, 1, 7));
            }
            foreach (var pair in _tabButtons)
            {
                PanelTab tab = pair.Key;
                Button button = pair.Value;
                bool selected = _activeTab == tab;
                // Only the Development tab is ever disabled, until onboarding completes. Other
                // tabs keep whatever tooltip they already have, and Development gets its own
                // tooltip once enabled.
                button.Disabled = tab == PanelTab.Development && !_network.OnboardingComplete;
                button.TooltipText = button.Disabled ? "Откроется после завершения вводного развития"
                    : tab == PanelTab.Development ? "Исследования и инфраструктура · повторный клик сворачивает" : button.TooltipText;
                button.AddThemeColorOverride("font_color", selected ? UiKit.Cyan : UiKit.Muted);
                button.AddThemeStyleboxOverride("normal", UiKit.Box(selected ? new Color("#142c34") : UiKit.Surface, selected ? UiKit.Cyan : UiKit.Border, 5, 1, 7));
            }
            _drawerTitle.Text = GetPanelTitle(_activeTab);

            // The map's selection is copied from the simulation on every refresh, whether or not
            // the drawer is open.
            _map.SelectedIndex = _network.SelectedIndex;
            _map.SelectedRouteId = _network.SelectedRouteId;
            if (_drawerOpen)
            {
                // The drawer is rebuilt only when the signature changes. The metric refreshers
                // then run on every call, including straight after a rebuild, so new controls get
                // current values at once.
                int newSignature = GetRightPanelSignature();
                if (newSignature != _rightSignature)
                {
                    RebuildRightPanel();
                    _rightSignature = newSignature;
                }
                RefreshRightPanelMetrics();
            }
        }

        /// <summary>
        /// Rebuilding the tab that was last rendered keeps its scroll position; switching tabs
        /// starts at the top. The refreshers are cleared before the children are removed, so no
        /// closure from the old layout survives into the new one.
        /// </summary>
        void RebuildRightPanel()
        {
            int previousScroll = _lastRenderedTab == _activeTab ? _rightScroll.ScrollVertical : 0;
            _rightMetricRefreshers.Clear();
            ClearChildren(_rightContent);
            // A tab value with no case leaves the drawer empty.
            switch (_activeTab)
            {
                case PanelTab.Defense: BuildDefensePanel(); break;
                case PanelTab.Pipeline: BuildPipelinePanel(); break;
                case PanelTab.Node: BuildNodePanel(); break;
                case PanelTab.Maintenance: BuildMaintenancePanel(); break;
                case PanelTab.Development: BuildDevelopmentPanel(); break;
                case PanelTab.Events: BuildEventsPanel(); break;
            }
            _lastRenderedTab = _activeTab;
            // The scroll restore is deferred so it applies after the rebuilt content has been laid
            // out, not to the empty container.
            Callable.From(() => _rightScroll.ScrollVertical = previousScroll).CallDeferred();
        }

        void RefreshRightPanelMetrics()
        {
            foreach (Action refresh in _rightMetricRefreshers) refresh();
        }

        /// <summary>
        /// Mixes in only the values that change which controls the drawer shows, or how they are
        /// colored and enabled. Fast-changing numbers are left to the refreshers. AnalysisProgress
        /// is rounded, so each whole percent of analysis triggers one rebuild rather than one per
        /// tick.
        /// </summary>
        int GetRightPanelSignature()
        {
            unchecked
            {
                var hash = new HashCode();
                hash.Add(_activeTab);
                hash.Add(_network.SelectedIndex);
                hash.Add(_network.SelectedRouteId);
                hash.Add(_network.RouteAnchorIndex);
                hash.Add(_removeNodeArmedIndex);
                hash.Add(_network.Nodes.Count);
                hash.Add(_network.IsCommissioned);
                hash.Add(_network.CommissioningStep);
                hash.Add(_network.OnboardingStep);
                hash.Add(_network.OnboardingComplete);
                hash.Add(_network.MaximumSpeed);
                var selected = _network.SelectedNode;
                if (selected != null)
                {
                    // Node-specific fields are added only while a node is selected.
                    hash.Add(selected.Level);
                    hash.Add(selected.Relay);
                    hash.Add(selected.EdgeCache);
                    hash.Add(selected.Online);
                }
                foreach (NetworkUpgrade upgrade in Enum.GetValues<NetworkUpgrade>()) hash.Add(_network.GetUpgradeLevel(upgrade));
                hash.Add(_network.Routes.Count);
                hash.Add(_network.RedundancyCount);
                hash.Add(_network.FlowRevision);
                // The settlement name is added only for an index inside the database, so a
                // negative index (no selection) is skipped.
                if (_network.SelectedIndex >= 0 && _network.SelectedIndex < _database.Count) hash.Add(_database.Settlements[_network.SelectedIndex].Name);
                hash.Add(_network.Events.Count);
                var pipeline = _network.Pipeline;
                hash.Add(pipeline.MandateLevel);
                hash.Add(pipeline.Standards);
                hash.Add(pipeline.Policy);
                hash.Add(pipeline.Discipline);
                // The bottleneck kind is hashed only during the first onboarding step, so its
                // changes cause no rebuilds afterwards.
                if (!_network.OnboardingComplete && _network.OnboardingStep == 0) hash.Add(pipeline.Bottleneck.Kind);
                // Only whether the next mandate requirement has reached zero is hashed, not its
                // exact value.
                hash.Add(pipeline.NextMandateRequirement <= 0);
                hash.Add(_network.CanAdvanceMandate);
                hash.Add(pipeline.CanAudit);
                hash.Add(_network.AutoExpansionEnabled);
                hash.Add(_network.AutoDeploymentLevel);
                hash.Add(pipeline.ActiveIncident?.Id ?? 0);
                foreach (var stage in pipeline.Stages) { hash.Add(stage.Level); hash.Add(stage.AutomationTier); }
                foreach (var tech in Enum.GetValues<ResearchTech>()) { hash.Add(pipeline.HasResearch(tech)); hash.Add(pipeline.CanResearch(tech)); }
                var defense = _network.Defense;
                hash.Add(defense.Incident?.Id ?? 0);
                hash.Add(defense.Incident?.Phase ?? DefenseIncidentPhase.Standby);
                hash.Add(defense.CompromisedCount);
                hash.Add(defense.CriticalCount);
                hash.Add(defense.IsolatedCount);
                hash.Add(defense.SandboxedCount);
                hash.Add(defense.ProtectedCount);
                hash.Add(defense.RecoveryCount);
                hash.Add(Mathf.RoundToInt(defense.AnalysisProgress));
                hash.Add(defense.Incident?.SignatureDeployed ?? false);
                hash.Add(defense.SignatureLibrary);
                // Entries are sorted by key so the hash does not depend on the dictionary's
                // enumeration order.
                foreach (var entry in defense.Nodes.OrderBy(pair => pair.Key))
                {
                    int nodeIndex = entry.Key;
                    DefenseNodeState state = entry.Value;
                    hash.Add(nodeIndex);
                    hash.Add(state.Protected);
                    hash.Add(state.Sandboxed);
                    hash.Add(state.Isolated);
                    hash.Add(state.IsRecovering);
                    hash.Add(state.AlertStage);
                }
                return hash.ToHashCode();
            }
        }

        /// <summary>
        /// Packages current network figures for the pipeline UI. Passive intake is tied to
        /// commissioning, and incidents are always off in this context.
        /// </summary>
        PipelineNetworkContext GetPipelineUiContext()
        {
            return new PipelineNetworkContext(
                _network.PacketRate,
                _network.OnlineNodeCount,
                _network.Coverage,
                _network.Uptime,
                _network.DropPercent,
                _network.Reputation,
                PassiveIntakeEnabled: _network.IsCommissioned,
                IncidentsEnabled: false);
        }

        /// <summary>
        /// Before onboarding completes, this shows only a readiness card and a button that focuses
        /// the current objective, then returns. Afterwards it builds stat rows, the incident card,
        /// the selected node's section if it has defense state, and up to five nodes that need
        /// attention.
        /// </summary>
        void BuildDefensePanel()
        {
            var defense = _network.Defense;
            _rightContent.AddChild(UiKit.Caps("ОПЕРАТИВНАЯ СМЕНА", 11, UiKit.Threat));
            _rightContent.AddChild(UiKit.Label("КОНТУР / ЦЕНТР ОБОРОНЫ", 22, UiKit.Text));

            if (!_network.OnboardingComplete)
            {
                var gate = new VBoxContainer();
                gate.AddThemeConstantOverride("separation", 7);
                gate.AddChild(UiKit.Label("Сначала нужна настоящая сеть", 17, UiKit.Text));
                var note = UiKit.Label("Центр обороны откроется после трёх узлов и первого резервного кольца. Изоляция без обходного маршрута просто оборвёт поток - поэтому учебный инцидент начнётся только на готовой топологии.", 12, UiKit.Muted);
                note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                gate.AddChild(note);
                gate.AddChild(BoundFactRow("Готовность", () => $"{_network.OnboardingStep}/5 этапов · {_network.Nodes.Count} узл. · {_network.RedundancyCount} колец"));
                _rightContent.AddChild(UiKit.Card(gate, UiKit.Amber));
                var open = new Button { Text = "ПОКАЗАТЬ ТЕКУЩИЙ ЭТАП" };
                UiKit.SkinButton(open, true);
                open.Pressed += FocusCurrentObjective;
                _rightContent.AddChild(open);
                return;
            }

            var metrics = new HBoxContainer();
            metrics.AddThemeConstantOverride("separation", 8);
            // The text is live, but the color is fixed at build time. That still works because
            // CompromisedCount is in the signature, so a change rebuilds the card. Any compromise
            // shows at least 1%, never 0%.
            metrics.AddChild(BoundStatCard("УГРОЗА", () => defense.CompromisedCount == 0 ? "НОРМА" : $"{Mathf.Max(1, defense.ThreatLevel):0}%", defense.CompromisedCount == 0 ? UiKit.Green : UiKit.Threat));
            metrics.AddChild(BoundStatCard("ПОТОК СОХРАНЁН", () => $"{defense.GetRetainedFlowPercent(_network.PacketRate):0}%", UiKit.Cyan));
            _rightContent.AddChild(metrics);

            var nodes = new HBoxContainer();
            nodes.AddThemeConstantOverride("separation", 8);
            nodes.AddChild(BoundStatCard("ОЧАГИ / УЗЛЫ", () => $"{defense.CompromisedCount} / {_network.Nodes.Count}", defense.CompromisedCount > 0 ? UiKit.Threat : UiKit.Green));
            nodes.AddChild(BoundStatCard("ЗАЩИТА / ПЕСОЧ.", () => $"{defense.ProtectedCount} / {defense.SandboxedCount}", UiKit.Blue));
            _rightContent.AddChild(nodes);

            var analysis = new HBoxContainer();
            analysis.AddThemeConstantOverride("separation", 8);
            analysis.AddChild(BoundStatCard("АНАЛИЗ", () => defense.HasActiveIncident ? $"{defense.AnalysisProgress:0}%" : "-", defense.SignatureReady ? UiKit.Green : UiKit.Cyan));
            analysis.AddChild(BoundStatCard("БИБЛИОТЕКА", () => $"{defense.SignatureLibrary} сигн.", UiKit.Amber));
            _rightContent.AddChild(analysis);

            _rightContent.AddChild(UiKit.Separator());
            _rightContent.AddChild(UiKit.Caps("АКТИВНЫЙ ИНЦИДЕНТ", 11, UiKit.Muted));
            BuildDefenseIncidentCard(defense);

            var selected = _network.SelectedNode;
            // GetNodeState can return null, and the node section appears only when both a
            // selection and its state exist.
            var selectedState = selected == null ? null : defense.GetNodeState(selected.SettlementIndex);
            if (selected != null && selectedState != null)
            {
                _rightContent.AddChild(UiKit.Separator());
                BuildSelectedDefenseNode(selected, selectedState);
            }

            // A node qualifies when its compromise is at least 0.5, or it is isolated, or it is
            // recovering. Isolated nodes come first, then the ones with the highest compromise,
            // capped at five.
            var attention = defense.Nodes.Values
                .Where(value => value.Compromise >= 0.5f || value.Isolated || value.IsRecovering)
                .OrderByDescending(value => value.Isolated)
                .ThenByDescending(value => value.Compromise)
                .Take(5)
                .ToList();
            if (attention.Count == 0) return;

            _rightContent.AddChild(UiKit.Separator());
            _rightContent.AddChild(UiKit.Caps("ТРЕБУЮТ ВНИМАНИЯ", 11, UiKit.Muted));
            foreach (var state in attention)
            {
                var settlement = _database.Settlements[state.SettlementIndex];
                var button = new Button
                {
                    Text = $"{settlement.Name}  ·  {GetDefenseNodeStatus(state)}\n{state.Compromise:0}% · нажмите, чтобы показать на карте",
                    CustomMinimumSize = new Vector2(0, 50)
                };
                // The button gets the alert skin when compromise is 65 or more.
                UiKit.SkinButton(button, false, state.Compromise >= 65, true);
                // The settlement index is copied at build time, so the click handler does not read
                // state later.
                int index = state.SettlementIndex;
                button.Pressed += () => FocusDefenseNode(index);
                _rightContent.AddChild(button);
            }
        }

        /// <summary>
        /// Chooses among three layouts by incident phase. The property patterns also match a null
        /// incident, which falls through to the idle layout, as does any phase other than Active or
        /// Contained.
        /// </summary>
        void BuildDefenseIncidentCard(DefenseSimulation defense)
        {
            var incident = defense.Incident;
            var column = new VBoxContainer();
            column.AddThemeConstantOverride("separation", 7);

            if (incident is { Phase: DefenseIncidentPhase.Active })
            {
                var heading = new HBoxContainer();
                heading.AddChild(UiKit.Label(incident.Codename, 18, UiKit.Threat));
                heading.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
                heading.AddChild(Tag(incident.Training ? "УЧЕНИЯ" : "ИНЦИДЕНТ", UiKit.Threat));
                column.AddChild(heading);

                var note = UiKit.Label("Песочница сохраняет часть потока и даёт анализ, но оставляет небольшой риск передачи. Полная изоляция безопаснее, зато не приближает контрсигнатуру.", 11, UiKit.Muted);
                note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                column.AddChild(note);
                // The row's label and value are live closures, but its color reflects
                // SignatureDeployed only as it stood at build time.
                column.AddChild(BoundScoreRow(() => incident.SignatureDeployed ? "Контрсигнатура активна" : "Анализ сигнатуры", () => incident.AnalysisProgress, incident.SignatureDeployed ? UiKit.Green : UiKit.Cyan));
                column.AddChild(BoundScoreRow(() => "Системный риск", () => defense.ThreatLevel, UiKit.Threat));
                column.AddChild(BoundFactRow("Возраст", () => $"{incident.AgeHours:0.0} ч"));
                column.AddChild(BoundFactRow("Средний поток", () => $"{defense.AverageRetainedFlow:0}%"));
                column.AddChild(BoundFactRow("Прогноз премии", () => $"{NetworkSimulation.FormatNumber(defense.GetProjectedReward(_network.PacketRate))} ₽"));
                var signature = new Button();
                // The button stays disabled until a signature is ready, and its label follows the
                // deployment and analysis state. The skin is fixed at build time.
                BindButtonState(signature, () => !defense.SignatureReady, () => incident.SignatureDeployed ? "КОНТРСИГНАТУРА РАБОТАЕТ" : defense.SignatureReady ? "РАЗВЕРНУТЬ КОНТРСИГНАТУРУ" : $"НУЖЕН АНАЛИЗ · {defense.AnalysisProgress:0}/100%");
                UiKit.SkinButton(signature, defense.SignatureReady);
                signature.Pressed += () => _network.DeployDefenseSignature();
                column.AddChild(signature);
            }
            else if (incident is { Phase: DefenseIncidentPhase.Contained })
            {
                column.AddChild(UiKit.Label(incident.Codename + " локализован", 18, UiKit.Green));
                var note = UiKit.Label($"Поток удержан на уровне {defense.GetRetainedFlowPercent(_network.PacketRate):0}%. Чистые изолированные узлы ещё нужно вручную вернуть в сеть.", 12, UiKit.Muted);
                note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                column.AddChild(note);
                column.AddChild(BoundFactRow("Следующая волна", () => $"не раньше чем через {defense.NextIncidentHours:0.0} ч"));
                column.AddChild(BoundFactRow("Локализовано", () => $"{defense.ContainedIncidents} инцид."));
                column.AddChild(BoundFactRow("Итоговая премия", () => NetworkSimulation.FormatNumber(incident.FinalReward) + " ₽"));
            }
            else
            {
                column.AddChild(UiKit.Label("Контур чист", 18, UiKit.Green));
                var note = UiKit.Label("Телеметрия не показывает активного распространения. Можно дождаться плановой волны или запустить контролируемые учения сейчас.", 12, UiKit.Muted);
                note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                column.AddChild(note);
                column.AddChild(BoundFactRow("Плановый скан", () => defense.NextIncidentHours <= 0 ? "готов" : $"через {defense.NextIncidentHours:0.0} ч"));
            }

            // The initial text comes from HasActiveIncident at build time. The button is also
            // disabled while any node is compromised or recovering.
            var exercise = new Button { Text = defense.HasActiveIncident ? "ИНЦИДЕНТ УЖЕ ИДЁТ" : "ЗАПУСТИТЬ УЧЕНИЯ «МЕТЕЛЬ»" };
            UiKit.SkinButton(exercise, !defense.HasActiveIncident);
            BindButtonState(exercise, () => defense.HasActiveIncident || defense.CompromisedCount > 0 || defense.RecoveryCount > 0);
            exercise.Pressed += () => _network.StartDefenseExercise();
            column.AddChild(exercise);

            // The card's accent color is chosen once, from whether an incident was active when the
            // drawer was built.
            _rightContent.AddChild(UiKit.Card(column, defense.HasActiveIncident ? UiKit.Threat : UiKit.Green));
        }
    }
}
