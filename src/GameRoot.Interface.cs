/*
 * Runs a save-file smoke test, drives the per-frame simulation loop and keyboard shortcuts, and
 * builds the map and HUD controls. The smoke test starts a fresh `NetworkSimulation`, changes it,
 * saves and reloads it, then rewrites the saved JSON into fixtures to check mandate unlocking,
 * free emergency repair, and loading of v7, v6 and v5 saves. `_Process` and `_UnhandledKeyInput`
 * share the `_network`, `_map`, `_modal` and `_started` fields with the controls built in
 * `BuildInterface`. Refreshes are batched through `_uiDirty` and a cooldown instead of running on
 * every change.
 */
using System;
using System.Linq;
using Godot;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    /// <summary>
    /// Returns 0 on pass and 1 on fail, and logs the result either way. Every failed check throws,
    /// and the single catch turns any exception into the failure code, including exceptions from
    /// `First`, `GetProperty` or file I/O.
    /// </summary>
    private int RunRouteSaveSmoke()
    {
        // The `N` GUID format gives 32 hex digits with no hyphens, so each run gets its own file
        // name in the temp folder.
        string path = System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),
            $"contour_route_smoke_{Guid.NewGuid():N}.json");
        // These companion paths are never read here. They are listed only so the finally block
        // deletes them if they exist beside the save.
        string backupPath = path + ".bak";
        string tempPath = path + ".tmp";
        try
        {
            // Checks the exact cold-start state before anything else: one node, no routes, budget
            // 67, not commissioned and onboarding step 0.
            var network = new NetworkSimulation(_database, path);
            if (network.Nodes.Count != 1 || network.Routes.Count != 0 ||
                network.Budget != 67 || network.IsCommissioned || network.OnboardingStep != 0)
                throw new InvalidOperationException("new game is not a true one-node cold start");
            CompleteOpeningForSmoke(network);
            // Picks the route with the lowest upgrade cost. `OrderBy` is stable, so ties keep list
            // order, and `First` throws if the opening created no routes.
            var expectedRoute = network.Routes.OrderBy(network.GetRouteUpgradeCost).First();
            network.SelectRoute(expectedRoute.Id);
            if (!network.UpgradeSelectedRoute())
                throw new InvalidOperationException("route upgrade failed before save");
            // Takes the route back from the current selection after the upgrade, so the later
            // comparisons use whatever the simulation now reports as selected.
            expectedRoute = network.SelectedRoute ??
                throw new InvalidOperationException("route selection missing before save");
            // A fractional, non-default condition shows whether the float survives the round trip.
            // The reload check allows a 0.01 difference.
            expectedRoute.Condition = 73.5f;
            int renamedIndex = network.SelectedIndex;
            // The rename is later checked through `_database` rather than through the reloaded
            // simulation, because every simulation built here shares the same `_database`
            // instance.
            if (!network.RenameSettlement(renamedIndex, "Пиксельск"))
                throw new InvalidOperationException("settlement rename failed before save");
            network.Save();
            // This baseline JSON is parsed again for each fixture below, so edits made for one
            // scenario never carry into the next.
            string json = System.IO.File.ReadAllText(path);
            using (var roundTripDoc = System.Text.Json.JsonDocument.Parse(json))
            {
                // `GetProperty` throws when a key is missing, so a missing `Version` or `Routes`
                // key also ends up as a failure.
                int saveVersion = roundTripDoc.RootElement.GetProperty("Version").GetInt32();
                int saveRouteCount = roundTripDoc.RootElement.GetProperty("Routes").GetArrayLength();
                bool hasMandateClock = roundTripDoc.RootElement.TryGetProperty("MandateStableHours",
                    out _);
                bool hasDefense = roundTripDoc.RootElement.TryGetProperty("Defense", out _);
                bool hasNames = roundTripDoc.RootElement.TryGetProperty("CustomSettlementNames",
                    out var savedNames) && savedNames.EnumerateObject().Any();
                // The version must be exactly 8, and the custom names object must hold at least
                // one entry for the rename to count as saved.
                if (saveVersion != 8 ||
                    saveRouteCount != network.Routes.Count || !hasMandateClock ||
                    !hasDefense || !hasNames)
                    throw new InvalidOperationException(
                        "v8 JSON did not contain routes, defense and custom names");
            }
            // A second simulation on the same path checks what `Load` rebuilds from disk alone,
            // apart from the shared `_database`.
            var reloaded = new NetworkSimulation(_database, path);
            if (!reloaded.Load())
                throw new InvalidOperationException("v8 route save was rejected");
            var restored = reloaded.Routes.FirstOrDefault(
                route => route.Id == expectedRoute.Id) ??
                throw new InvalidOperationException("selected route ID was not restored");
            // Compares route count, selected ID, kind, level, condition within 0.01, and the
            // renamed settlement as read from the shared database.
            if (reloaded.Routes.Count != network.Routes.Count ||
                reloaded.SelectedRouteId != expectedRoute.Id ||
                restored.Kind != expectedRoute.Kind ||
                restored.Level != expectedRoute.Level ||
                Math.Abs(restored.Condition - expectedRoute.Condition) > 0.01f ||
                _database.Settlements[renamedIndex].Name != "Пиксельск")
                throw new InvalidOperationException("route or custom name changed during v8 round-trip");
            // Checks that objective and onboarding progress reload unchanged. The stable-hours
            // clock is a double, compared within 0.001.
            if (reloaded.CompletedObjectives != network.CompletedObjectives ||
                reloaded.CurrentObjective.Kind != network.CurrentObjective.Kind ||
                reloaded.ConnectedSettlementCount != network.ConnectedSettlementCount ||
                reloaded.CommissioningStep != network.CommissioningStep ||
                reloaded.OnboardingStep != network.OnboardingStep ||
                Math.Abs(reloaded.MandateStableHours - network.MandateStableHours) > 0.001)
                throw new InvalidOperationException("objective director changed during v8 round-trip");

            // Mandate fixture: blanks `LastSavedUtc`, zeroes the stable clock and onboarding step,
            // sets `RevisionVerified` to 2500 and sets every stage's `Quality` to 80. The test
            // expects `AdvanceMandate` to succeed at once, reach level 1 and leave the clock at
            // about zero.
            var unlockRoot = System.Text.Json.Nodes.JsonNode.Parse(
                json)?.AsObject() ??
                throw new InvalidOperationException("could not create mandate fixture");
            unlockRoot["LastSavedUtc"] = "";
            unlockRoot["MandateStableHours"] = 0d;
            unlockRoot["OnboardingStep"] = 0;
            var unlockPipeline = unlockRoot["Pipeline"]?.AsObject() ??
                throw new InvalidOperationException("mandate fixture has no pipeline");
            unlockPipeline["RevisionVerified"] = 2500d;
            var unlockStages = unlockPipeline["Stages"]?.AsArray() ??
                throw new InvalidOperationException("mandate fixture has no stages");
            // Null entries in the stages array are skipped rather than dereferenced.
            foreach (var stage in unlockStages)
                if (stage != null)
                    stage.AsObject()["Quality"] = 80d;
            // Overwrites the real save path, so the next `Load` reads this fixture instead of the
            // baseline.
            System.IO.File.WriteAllText(path, unlockRoot.ToJsonString());
            var unlocked = new NetworkSimulation(_database, path);
            if (!unlocked.Load() || !unlocked.CanAdvanceMandate ||
                !unlocked.AdvanceMandate() || unlocked.Pipeline.MandateLevel != 1 ||
                unlocked.MandateStableHours > 0.001)
                throw new InvalidOperationException(
                    "mandate did not unlock immediately after its visible requirements");

            var recoveryRoot = System.Text.Json.Nodes.JsonNode.Parse(
                json)?.AsObject() ??
                throw new InvalidOperationException("could not create emergency fixture");
            // Emergency fixture: no money, and the first routes (up to two) go offline at
            // condition 20. `Math.Min` keeps the loop in range if fewer than two routes exist.
            recoveryRoot["Budget"] = 0;
            var recoveryRoutes = recoveryRoot["Routes"]?.AsArray() ??
                throw new InvalidOperationException("emergency fixture has no routes");
            for (int index = 0; index < Math.Min(2, recoveryRoutes.Count); index++)
            {
                var route = recoveryRoutes[index]?.AsObject() ??
                    throw new InvalidOperationException("invalid emergency route fixture");
                route["Online"] = false;
                route["Condition"] = 20f;
            }
            System.IO.File.WriteAllText(path, recoveryRoot.ToJsonString());
            var recoverable = new NetworkSimulation(_database, path);
            if (!recoverable.Load())
                throw new InvalidOperationException("emergency recovery fixture was rejected");
            // `First` throws if loading brought every route back online, which also fails the
            // test.
            var damaged = recoverable.Routes.First(
                route => !route.Online);
            recoverable.SelectRoute(damaged.Id);
            // The repair must succeed with a budget of 0 and leave it at 0. The route must come
            // back online with its condition raised to at least 25.
            if (!recoverable.CanEmergencyRestoreSelectedRoute ||
                !recoverable.RepairSelectedRoute() || !damaged.Online ||
                damaged.Condition < 25f || recoverable.Budget != 0)
                throw new InvalidOperationException("free fragmented-network recovery failed");

            // v7 fixture: version set to 7 and the names and story keys removed. After loading,
            // the shared database name must no longer be the custom one, so an absent names block
            // must reset earlier renames.
            var versionSevenRoot = System.Text.Json.Nodes.JsonNode.Parse(
                json)?.AsObject() ??
                throw new InvalidOperationException("could not create v7 fixture");
            versionSevenRoot["Version"] = 7;
            versionSevenRoot.Remove("CustomSettlementNames");
            versionSevenRoot.Remove("MoscowStoryShown");
            System.IO.File.WriteAllText(path, versionSevenRoot.ToJsonString());
            var versionSevenSave = new NetworkSimulation(_database, path);
            if (!versionSevenSave.Load() || _database.Settlements[renamedIndex].Name ==
                "Пиксельск")
                throw new InvalidOperationException(
                    "v7 save migration did not reset absent custom names");

            // v6 fixture differs from v8 only by its version number. Loading must still produce
            // one defense entry per node and no active incident, so the stored `Defense` data is
            // not simply taken over.
            var legacyRoot = System.Text.Json.Nodes.JsonNode.Parse(
                json)?.AsObject() ??
                throw new InvalidOperationException("could not create v6 fixture");
            legacyRoot["Version"] = 6;
            System.IO.File.WriteAllText(path, legacyRoot.ToJsonString());
            var versionSixSave = new NetworkSimulation(_database, path);
            if (!versionSixSave.Load() ||
                versionSixSave.Defense.Nodes.Count != versionSixSave.Nodes.Count ||
                versionSixSave.Defense.HasActiveIncident)
                throw new InvalidOperationException("v6 defense migration did not start clean");
            // v5 fixture: expects the loaded save to count as commissioned and onboarded. `Zip`
            // pairs routes by index, and each migrated route's level must be strictly higher than
            // the original's, so route order must survive loading.
            var versionFiveRoot = System.Text.Json.Nodes.JsonNode.Parse(
                json)?.AsObject() ??
                throw new InvalidOperationException("could not create v5 fixture");
            versionFiveRoot["Version"] = 5;
            System.IO.File.WriteAllText(path, versionFiveRoot.ToJsonString());
            var migratedSave = new NetworkSimulation(_database, path);
            if (!migratedSave.Load() ||
                !migratedSave.IsCommissioned ||
                !migratedSave.OnboardingComplete ||
                migratedSave.Routes.Count != network.Routes.Count ||
                migratedSave.Routes.Zip(network.Routes).Any(
                    pair => pair.First.Level <= pair.Second.Level))
                throw new InvalidOperationException("v5 balance migration did not preserve the old network");
            // Prints one summary line naming every scenario that passed.
            GD.Print("[route-save-smoke] PASS version=8 routes=" +
                $"{reloaded.Routes.Count} selected={reloaded.SelectedRouteId} " +
                $"objective={reloaded.CurrentObjective.Kind} rename=ok " +
                "instant-mandate=ok emergency-recovery=ok v7-migration=ok " +
                "v6-defense-migration=ok v5-balance-migration=ok");
            return 0;
        }
        catch (Exception ex)
        {
            GD.PushError($"[route-save-smoke] FAIL: {ex.Message}");
            return 1;
        }
        finally
        {
            // Runs on both pass and fail, so no fixture files are left in the temp folder.
            foreach (string candidate in new[] { path, backupPath, tempPath })
                if (System.IO.File.Exists(candidate))
                    System.IO.File.Delete(candidate);
        }
    }


    /// <summary>
    /// While a game is running and no modal is open, pans the map, advances the simulation by the
    /// frame time and opens the victory screen once, guarded by `_victoryModalShown`. A modal
    /// freezes all three.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_started && _modal == null)
        {
            _map.PanWithKeyboard(delta);
            _network.Advance(delta);
            if (_network.HasWon && !_victoryModalShown)
                ShowVictoryScreen();
        }

        // The cooldown counts down every frame, even while nothing is dirty, so it goes negative.
        // A UI that has waited long enough then refreshes on the very next frame. At 60 fps (about
        // 16.7 ms per frame), steady changes trigger a refresh about every 8 frames, since 0.12 /
        // 0.0167 ≈ 7.2.
        _refreshCooldown -= delta;
        if (_uiDirty && _refreshCooldown <= 0)
        {
            RefreshAll();
            _uiDirty = false;
            _refreshCooldown = 0.12;
        }
    }

    /// <summary>
    /// Saves on exit only for a started, non-QA session. The null check covers leaving before the
    /// simulation exists.
    /// </summary>
    public override void _ExitTree()
    {
        if (_started && !_qaMode && _network != null)
            _network.Save();
    }

    /// <summary>
    /// Keys are handled in a fixed order of priority: F11 always works, then the intro takes every
    /// key, then character dialogue, then the Escape chain, and only then the gameplay shortcuts.
    /// </summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Key releases and auto-repeat are ignored, so holding a key does not keep toggling pause
        // or the drawer.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo)
            return;
        if (key.Keycode == Key.F11)
        {
            ToggleFullscreen();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_introActive)
        {
            if (key.Keycode is Key.Space or Key.Enter)
                HandleOpeningAdvanceInput();
            // Every key is consumed while the intro plays, even keys that do not advance it, so
            // gameplay shortcuts cannot fire behind it.
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_characterDialogueActive)
        {
            if (key.Keycode is Key.Space or Key.Escape or Key.Enter)
                _characterDialogueAdvance?.Invoke();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Escape closes only the topmost open layer. The main menu and victory menu swallow it,
        // victory dialogue jumps to the victory menu, then come the modal, search, drawer and
        // finally the pause screen.
        if (key.Keycode == Key.Escape)
        {
            if (_mainMenuOpen)
                GetViewport().SetInputAsHandled();
            else if (_victoryDialogueActive)
                ShowVictoryMenu();
            else if (_victoryMenuActive)
                GetViewport().SetInputAsHandled();
            else if (_modal != null)
                CloseModal();
            else if (_searchVisible)
                SetSearchVisible(false);
            else if (_drawerOpen)
                SetRightDrawerOpen(false);
            else if (_started)
                ShowPauseScreen();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Gameplay shortcuts need a started game with no modal. They are returned without being
        // marked handled, so other nodes can still receive them.
        if (!_started || _modal != null)
            return;
        switch (key.Keycode)
        {
            // Toggles between pause and ×1. From ×3 or ×8 this pauses, because the speed is not 0.
            case Key.Space:
                _network.SetSpeed(_network.Speed == 0 ? 1 : 0);
                break;
            case Key.Key1:
                _network.SetSpeed(0);
                break;
            case Key.Key2:
                _network.SetSpeed(1);
                break;
            case Key.Key3:
                // Speeds above `MaximumSpeed` are ignored, but the key is still marked handled
                // because the case breaks rather than returns.
                if (_network.MaximumSpeed >= 3)
                    _network.SetSpeed(3);
                break;
            case Key.Key4:
                if (_network.MaximumSpeed >= 8)
                    _network.SetSpeed(8);
                break;
            case Key.F:
                SetSearchVisible(true, focus: true);
                break;
            case Key.Tab:
                SetRightDrawerOpen(!_drawerOpen);
                break;
            // Unlisted keys return before `SetInputAsHandled`, leaving them for other handlers.
            default:
                return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Controls are added from back to front: background, map, then a HUD layer. The HUD has Z
    /// index 20 and ignores the mouse itself, so clicks on its empty areas reach the map while its
    /// child panels stay interactive.
    /// </summary>
    private void BuildInterface()
    {
        var background = new ColorRect { Color = UiKit.Background };
        UiKit.FullRect(background);
        AddChild(background);

        _map = new NetworkMapView
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        UiKit.FullRect(_map);
        _map.Bind(_database, _network);
        // Both map selections switch to the Node tab and open the drawer so the selection's
        // details show at once.
        _map.SettlementSelected += index =>
        {
            _network.SelectSettlement(index);
            _activeTab = PanelTab.Node;
            SetRightDrawerOpen(true);
            MarkDirty();
        };
        _map.RouteSelected += routeId =>
        {
            _network.SelectRoute(routeId);
            _activeTab = PanelTab.Node;
            SetRightDrawerOpen(true);
            MarkDirty();
        };
        AddChild(_map);

        _hud = new Control { ZIndex = 20, MouseFilter = Control.MouseFilterEnum.Ignore };
        UiKit.FullRect(_hud);
        AddChild(_hud);

        var topBar = BuildTopBar();
        // Anchored across the top with side margins, and 70 px tall (offsets 14 to 84).
        topBar.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        topBar.OffsetLeft = UiLayout.ScreenMargin;
        topBar.OffsetTop = 14;
        topBar.OffsetRight = -UiLayout.ScreenMargin;
        topBar.OffsetBottom = 84;
        _hud.AddChild(topBar);

        _searchPanel = BuildSearchBar();
        _searchPanel.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        _searchPanel.Position = new Vector2(20, 96);
        _searchPanel.Size = new Vector2(620, 58);
        _searchPanel.Visible = false;
        _hud.AddChild(_searchPanel);

        _objectivePanel = BuildObjectiveStrip();
        _objectivePanel.SetAnchorsPreset(Control.LayoutPreset.CenterLeft);
        _hud.AddChild(_objectivePanel);

        var alertStrip = BuildAlertStrip();
        alertStrip.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        alertStrip.Position = new Vector2(-500, 98);
        alertStrip.Size = new Vector2(150, 48);
        _hud.AddChild(alertStrip);

        var mapTools = BuildMapTools();
        mapTools.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        mapTools.Position = new Vector2(20, 168);
        mapTools.Size = new Vector2(58, 246);
        _hud.AddChild(mapTools);

        // The dock fills the screen below y = 96, inside the margins. It is built open and then
        // closed right away, so the game starts with the drawer hidden.
        _rightDock = BuildRightDock();
        _rightDock.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _rightDock.OffsetLeft = 0;
        _rightDock.OffsetTop = 96;
        _rightDock.OffsetRight = -UiLayout.ScreenMargin;
        _rightDock.OffsetBottom = -UiLayout.ScreenMargin;
        _hud.AddChild(_rightDock);
        SetRightDrawerOpen(false);

        BuildToast();
        ApplyObjectiveLayout();
    }

    /// <summary>
    /// Builds the title and clock, four stat chips with their value labels kept for later
    /// refreshes, a spacer, and the speed buttons, all inside one card.
    /// </summary>
    private Control BuildTopBar()
    {
        var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, 52) };
        row.AddThemeConstantOverride("separation", 8);

        var title = new VBoxContainer { CustomMinimumSize = new Vector2(245, 0) };
        title.AddThemeConstantOverride("separation", 0);
        title.AddChild(UiKit.Label("Двачнет", 21, UiKit.Text));
        _timeLabel = UiKit.Caps(string.Empty, 9, UiKit.Cyan);
        title.AddChild(_timeLabel);
        row.AddChild(title);

        _budgetLabel = UiKit.Label(string.Empty, 14, UiKit.Amber);
        _rateLabel = UiKit.Label(string.Empty, 14, UiKit.Cyan);
        _coverageLabel = UiKit.Label(string.Empty, 14, UiKit.Green);
        _uptimeLabel = UiKit.Label(string.Empty, 14, UiKit.Blue);
        row.AddChild(Chip("БЮДЖЕТ / БАЛАНС", _budgetLabel, 205));
        var flowChip = Chip("ПОТОК", _rateLabel, 140);
        flowChip.TooltipText =
            "Расчётная магистральная скорость: одна игровая пакетная единица " +
            "объединяет 100 000 физических пакетов по 1 200 байт. Подробный поток " +
            "показан в панели «Поток».";
        row.AddChild(flowChip);
        var coverageChip = Chip("СВЯЗАНО", _coverageLabel, 105);
        coverageChip.TooltipText = "Доля населённых пунктов, у которых уже есть " +
            "настоящий узел и видимая линия.";
        row.AddChild(coverageChip);
        var uptimeChip = Chip("РАБОТА СЕТИ", _uptimeLabel, 115);
        uptimeChip.TooltipText =
            "Процент времени, когда сеть реально доставляет пакеты. База - 99,75%; " +
            "показатель снижают потери, сломанные или отрезанные узлы. Полное " +
            "покрытие само по себе не гарантирует исправную сеть.";
        row.AddChild(uptimeChip);
        var spacer = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddChild(spacer);

        var speed = new HBoxContainer();
        speed.AddThemeConstantOverride("separation", 5);
        // Each speed button is stored in `_speedButtons` under its speed value. The tooltip
        // numbers match the 1–4 hotkeys in `_UnhandledKeyInput`: pause is 1, ×1 is 2, ×3 is 3 and
        // ×8 is 4.
        foreach ((int value, string text) in new[] {
            (0, "Ⅱ"), (1, "×1"), (3, "×3"), (8, "×8") })
        {
            var button = new Button
            {
                Text = text,
                TooltipText = value == 0
                    ? "Пауза · 1"
                    : $"Скорость ×{value} · {value switch { 1 => 2, 3 => 3, _ => 4 }}",
                Disabled = value > _network.MaximumSpeed
            };
            UiKit.SkinButton(button, accent: false, danger: false, compact: true);
            button.CustomMinimumSize = new Vector2(44, 40);
            int captured = value;
            button.Pressed += () => _network.SetSpeed(captured);
            _speedButtons[value] = button;
            speed.AddChild(button);
        }
        row.AddChild(speed);
        var panel = UiKit.Card(row, padding: 8);
        panel.AddThemeStyleboxOverride("panel", UiKit.Box(new Color(UiKit.Surface, 0.95f),
            new Color(UiKit.Border, 0.78f), 8, 1, 8));
        return panel;
    }

    /// <summary>
    /// Zooming in and out use 1.35 and its reciprocal, so one step in and one step out return to
    /// the same zoom.
    /// </summary>
    private Control BuildMapTools()
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 5);
        foreach ((string icon, string tooltip, Action action) in new (string, string, Action)[] {
            ("⌕", "Поиск населённого пункта · F", () => SetSearchVisible(!_searchVisible, true)),
            ("+", "Приблизить карту", () => _map.ZoomBy(1.35f)),
            ("−", "Отдалить карту", () => _map.ZoomBy(1f / 1.35f)),
            ("◎", "Показать всю страну", _map.ResetView)
        })
        {
            var button = new Button { Text = icon, TooltipText = tooltip,
                CustomMinimumSize = new Vector2(44, 44) };
            UiKit.SkinButton(button, false, false, true);
            // The search and reset-view glyphs use a smaller font (18) than the plus and minus
            // signs (22).
            button.AddThemeFontSizeOverride("font_size", icon == "◎" || icon == "⌕" ? 18 : 22);
            button.Pressed += action;
            column.AddChild(button);
        }

        _zoomLabel = UiKit.Caps(FormatMapZoom(_map.Zoom), 9, UiKit.Cyan);
        _zoomLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _zoomLabel.CustomMinimumSize = new Vector2(44, 20);
        _zoomLabel.TooltipText = $"Текущий масштаб · максимум ×{NetworkMapView.MaximumZoom:0}";
        column.AddChild(_zoomLabel);
        // The label starts from the current zoom and then follows `ZoomChanged`, so it stays in
        // sync however the zoom changes.
        _map.ZoomChanged += zoom => _zoomLabel.Text = FormatMapZoom(zoom);

        var panel = UiKit.Card(column, padding: 6);
        panel.AddThemeStyleboxOverride("panel", UiKit.Box(new Color(UiKit.Surface, 0.94f),
            new Color(UiKit.Border, 0.75f), 8, 1, 6));
        return panel;
    }

    /// <summary>
    /// Builds three alert buttons in a row — repair, available scale-up and load — each kept in a
    /// field and wired to its own focus or open action.
    /// </summary>
    private Control BuildAlertStrip()
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 5);
        _repairAlertButton = BuildAlertButton("!", UiKit.Red, () => FocusRepairAlert());
        _scaleAlertButton = BuildAlertButton("↑", UiKit.Green, () => OpenAvailableScale());
        _loadAlertButton = BuildAlertButton("▲", UiKit.Amber, () => FocusLoadAlert());
        row.AddChild(_repairAlertButton);
        row.AddChild(_scaleAlertButton);
        row.AddChild(_loadAlertButton);
        return row;
    }
}
