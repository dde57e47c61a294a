/*
 * Builds and drives the heads-up layer of GameRoot: the alert buttons, the search bar, the
 * collapsible objective strip and the right dock with its tab rail and drawer. RefreshAlertButtons
 * turns counts over _network's nodes and routes into button visibility and tooltips, and the Focus
 * methods use the same thresholds to pick one object to show. Each focus path selects the object,
 * centers the map, sets _activeTab, opens the drawer and shows a toast, then calls MarkDirty. The
 * objective panel's size decides where the toast sits, so ApplyObjectiveLayout moves both
 * together.
 */
using Godot;
using System;
using System.Linq;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    /// <summary>
    /// Builds a hidden 46×46 alert button whose glyph, border and hover fill take the given tone;
    /// the normal style is the surface at 0.96 alpha with the tone's border at 0.88, and hover
    /// fills with the tone at 0.18. It stays hidden until RefreshAlertButtons makes it visible.
    /// </summary>
    private static Button BuildAlertButton(string glyph, Color tone, Action pressed)
    {
        Button button = new()
        {
            Text = glyph,
            MouseFilter = Control.MouseFilterEnum.Stop,
            Visible = false
        };
        UiKit.SkinButton(button, false, false, true);
        button.CustomMinimumSize = new Vector2(46, 46);
        button.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        button.ClipText = false;
        button.AddThemeFontSizeOverride("font_size", 20);
        button.AddThemeColorOverride("font_color", tone);
        button.AddThemeColorOverride("font_hover_color", UiKit.Text);
        button.AddThemeStyleboxOverride("normal", UiKit.Box(new Color(UiKit.Surface, 0.96f), new Color(tone, 0.88f), 5, 1, 6));
        button.AddThemeStyleboxOverride("hover", UiKit.Box(new Color(tone, 0.18f), tone, 5, 1, 6));
        button.Pressed += pressed;
        return button;
    }

    /// <summary>
    /// Recomputes all three alert buttons from current network state; each button's tooltip is
    /// cleared whenever the button is hidden.
    /// </summary>
    private void RefreshAlertButtons()
    {
        // A node or route needs repair when it is offline or its condition is below 70.
        // FocusRepairAlert uses the same test, so every object counted here can also be picked as
        // a target. Example: two offline nodes plus one online route at condition 65 gives 3
        // objects.
        int damaged = _network.Nodes.Values.Count(node =>
            !node.Online || node.Condition < 70f);
        int damagedRoutes = _network.Routes.Count(route =>
            !route.Online || route.Condition < 70f);
        int repairNeeded = damaged + damagedRoutes;
        _repairAlertButton.Visible = repairNeeded > 0;
        _repairAlertButton.TooltipText = repairNeeded > 0
            ? $"Требуется ремонт: {repairNeeded} объектов · ЛКМ показать"
            : string.Empty;
        // The scale button only mirrors CanAdvanceMandate; pressing it opens the Pipeline tab
        // through OpenAvailableScale.
        _scaleAlertButton.Visible = _network.CanAdvanceMandate;
        _scaleAlertButton.TooltipText = _network.CanAdvanceMandate
            ? "Доступен следующий масштаб · ЛКМ открыть"
            : string.Empty;
        // Load counts only operational objects at or above 0.82, so an offline route at 0.9
        // utilization does not raise the load alert. This matches the filter in FocusLoadAlert.
        int loadedRoutes = _network.Routes.Count(route =>
            _network.IsRouteOperational(route) && route.Utilization >= 0.82f);
        int loadedNodes = _network.Nodes.Values.Count(node =>
            _network.IsNodeOperational(node.SettlementIndex) && node.Load >= 0.82f);
        int highLoad = loadedRoutes + loadedNodes;
        _loadAlertButton.Visible = highLoad > 0;
        _loadAlertButton.TooltipText = highLoad > 0
            ? $"Высокая нагрузка: {highLoad} объектов · ЛКМ показать"
            : string.Empty;
    }

    /// <summary>
    /// Shows the worst damaged object. Routes are checked first, and a damaged node is focused only
    /// when no route qualifies.
    /// </summary>
    private void FocusRepairAlert()
    {
        // OrderBy on the bool puts offline (false) before online (true), and ties go to the lowest
        // condition. Example: an online route at 40 and an offline route at 90 leads to the
        // offline one.
        var damagedRoute = _network.Routes
            .Where(value => !value.Online || value.Condition < 70f)
            .OrderBy(value => value.Online)
            .ThenBy(value => value.Condition)
            .FirstOrDefault();
        if (damagedRoute is not null)
        {
            FocusAlertRoute(damagedRoute, "Требуется ремонт");
            return;
        }
        var damagedNode = _network.Nodes.Values
            .Where(value => !value.Online || value.Condition < 70f)
            .OrderBy(value => value.Online)
            .ThenBy(value => value.Condition)
            .FirstOrDefault();
        // When neither a route nor a node qualifies, nothing happens and no toast appears.
        if (damagedNode is not null)
            FocusAlertNode(damagedNode.SettlementIndex, "Требуется ремонт");
    }

    /// <summary>
    /// Shows the most loaded operational route at or above 0.82 utilization, and falls back to the
    /// most loaded operational node only when no route qualifies.
    /// </summary>
    private void FocusLoadAlert()
    {
        var loadedRoute = _network.Routes
            .Where(_network.IsRouteOperational)
            .Where(value => value.Utilization >= 0.82f)
            .OrderByDescending(value => value.Utilization)
            .FirstOrDefault();
        if (loadedRoute is not null)
        {
            FocusAlertRoute(loadedRoute, "Высокая нагрузка");
            return;
        }
        var loadedNode = _network.Nodes.Values
            .Where(value => _network.IsNodeOperational(value.SettlementIndex) && value.Load >= 0.82f)
            .OrderByDescending(value => value.Load)
            .FirstOrDefault();
        if (loadedNode is not null)
            FocusAlertNode(loadedNode.SettlementIndex, "Высокая нагрузка");
    }

    /// <summary>
    /// Selects the route and centers the map on its ToIndex settlement, not on the start of the
    /// route.
    /// </summary>
    private void FocusAlertRoute(NetworkRoute route, string title)
    {
        _network.SelectRoute(route.Id);
        _map.FocusOnSettlement(route.ToIndex, ObjectiveFocusZoom);
        // _activeTab must be set before SetRightDrawerOpen, because that method reads _activeTab
        // to set the drawer title.
        _activeTab = PanelTab.Node;
        // The second argument is true, so the drawer content is invalidated and rebuilt for the
        // new selection.
        SetRightDrawerOpen(true, true);
        ShowToast(title, _network.GetRouteName(route));
        MarkDirty();
    }

    /// <summary>
    /// Node version of FocusAlertRoute: selects and centers on the settlement and labels the toast
    /// with DatabaseName.
    /// </summary>
    private void FocusAlertNode(int settlementIndex, string title)
    {
        _network.SelectSettlement(settlementIndex);
        _map.FocusOnSettlement(settlementIndex, ObjectiveFocusZoom);
        _activeTab = PanelTab.Node;
        SetRightDrawerOpen(true, true);
        ShowToast(title, DatabaseName(settlementIndex));
        MarkDirty();
    }

    /// <summary>
    /// Switches the drawer to the Pipeline tab, where the toast says the advance button sits at the
    /// bottom of the «Поток» panel.
    /// </summary>
    private void OpenAvailableScale()
    {
        _activeTab = PanelTab.Pipeline;
        SetRightDrawerOpen(true, true);
        ShowToast("Доступен новый масштаб", "Кнопка перехода находится внизу панели «Поток».");
        MarkDirty();
    }

    // ──────────────────────────────────────────────────────────────
    // Search
    // ──────────────────────────────────────────────────────────────
    private Control BuildSearchBar()
    {
        HBoxContainer row = new()
        {
            CustomMinimumSize = new Vector2(0, 44)
        };
        row.AddThemeConstantOverride("separation", 7);

        // The tooltip's place count is formatted from _database.Count once, when the bar is built.
        _search = new LineEdit
        {
            PlaceholderText = "Найти населённый пункт…",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            ClearButtonEnabled = true,
            CustomMinimumSize = new Vector2(360, 40),
            TooltipText = "Поиск по " + NetworkSimulation.FormatNumber(_database.Count) + " пунктам с известным населением · клавиша F"
        };
        _search.AddThemeStyleboxOverride("normal",
            UiKit.Box(UiKit.Background, new Color(UiKit.Border, 0.65f), 7, 1, 11));
        _search.AddThemeStyleboxOverride("focus",
            UiKit.Box(UiKit.SurfaceRaised, UiKit.Cyan, 8, 1, 12));
        _search.AddThemeColorOverride("font_color", UiKit.Text);
        _search.AddThemeColorOverride("font_placeholder_color", UiKit.Muted);
        _search.AddThemeFontSizeOverride("font_size", 15);
        // Pressing Enter runs the same search as the «Найти» button. The submitted string is
        // discarded, so the search works the same from either path.
        _search.TextSubmitted += _ => RunSearch();
        row.AddChild(_search);

        Button find = new()
        {
            Text = "Найти"
        };
        UiKit.SkinButton(find);
        find.CustomMinimumSize = new Vector2(82, 40);
        find.Pressed += RunSearch;
        row.AddChild(find);

        Button all = new()
        {
            Text = "Вся карта"
        };
        UiKit.SkinButton(all);
        all.CustomMinimumSize = new Vector2(100, 40);
        // Binding the method group reads _map here, so _map must already be assigned before
        // BuildSearchBar runs.
        all.Pressed += _map.ResetView;
        row.AddChild(all);

        // The card's default panel style is replaced with a translucent surface and a softer
        // border.
        Control card = UiKit.Card(row, null, 6);
        card.AddThemeStyleboxOverride("panel",
            UiKit.Box(new Color(UiKit.Surface, 0.94f), new Color(UiKit.Border, 0.75f), 8, 1, 6));
        return card;
    }

    // ──────────────────────────────────────────────────────────────
    // Objective strip
    // ──────────────────────────────────────────────────────────────
    private Control BuildObjectiveStrip()
    {
        // Builds the objective card as a header (title plus collapse button) over a body
        // (description, progress label and bar, reward, and action button). The text fields start
        // empty and are filled elsewhere.
        VBoxContainer column = new();
        column.AddThemeConstantOverride("separation", 7);

        HBoxContainer header = new() { CustomMinimumSize = new Vector2(0, 34) };
        header.AddThemeConstantOverride("separation", 8);
        _objectiveTitle = UiKit.Caps("", 10, UiKit.Cyan);
        _objectiveTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _objectiveTitle.VerticalAlignment = VerticalAlignment.Center;
        _objectiveTitle.MaxLinesVisible = 1;
        // The title is one line and truncates with an ellipsis, so long objective names never push
        // the collapse button out of the header.
        _objectiveTitle.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        header.AddChild(_objectiveTitle);

        _objectiveCollapseButton = new Button
        {
            Text = "‹",
            TooltipText = "Свернуть задание"
        };
        UiKit.SkinButton(_objectiveCollapseButton);
        _objectiveCollapseButton.CustomMinimumSize = new Vector2(34, 34);
        _objectiveCollapseButton.AddThemeFontSizeOverride("font_size", 16);
        _objectiveCollapseButton.Pressed += ToggleObjectiveCollapsed;
        header.AddChild(_objectiveCollapseButton);
        column.AddChild(header);

        VBoxContainer row = new()
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 7);

        _objectiveDescription = UiKit.Label("", 11, UiKit.Muted);
        _objectiveDescription.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The description wraps on word boundaries, then truncates after four lines. Its 64-pixel
        // minimum keeps the card height steady between short and long texts.
        _objectiveDescription.MaxLinesVisible = 4;
        _objectiveDescription.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _objectiveDescription.CustomMinimumSize = new Vector2(0, 64);
        _objectiveDescription.VerticalAlignment = VerticalAlignment.Top;
        row.AddChild(_objectiveDescription);

        HBoxContainer controls = new()
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 56)
        };
        controls.AddThemeConstantOverride("separation", 12);

        VBoxContainer progressBox = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(190, 0),
            Alignment = BoxContainer.AlignmentMode.Center
        };
        progressBox.AddThemeConstantOverride("separation", 2);
        _objectiveProgress = UiKit.Label("", 12, UiKit.Text);
        _objectiveProgress.HorizontalAlignment = HorizontalAlignment.Left;
        _objectiveBar = MetricBar(0, UiKit.Cyan);
        _objectiveBar.CustomMinimumSize = new Vector2(0, 7);
        progressBox.AddChild(_objectiveProgress);
        progressBox.AddChild(_objectiveBar);
        controls.AddChild(progressBox);

        VBoxContainer actionStack = new()
        {
            CustomMinimumSize = new Vector2(112, 0),
            Alignment = BoxContainer.AlignmentMode.Center
        };
        actionStack.AddThemeConstantOverride("separation", 3);
        _objectiveReward = UiKit.Label("", 11, UiKit.Amber);
        _objectiveReward.HorizontalAlignment = HorizontalAlignment.Right;
        _objectiveReward.CustomMinimumSize = new Vector2(112, 0);
        _objectiveReward.VerticalAlignment = VerticalAlignment.Center;
        actionStack.AddChild(_objectiveReward);
        _objectiveAction = new Button
        {
            Text = "ПОКАЗАТЬ",
            TooltipText = "Показать следующий полезный объект на карте",
            CustomMinimumSize = new Vector2(112, 28)
        };
        UiKit.SkinButton(_objectiveAction, false, false, true);
        _objectiveAction.AddThemeFontSizeOverride("font_size", 9);
        // ПОКАЗАТЬ hands off to FocusCurrentObjective to center the map on the next useful object.
        _objectiveAction.Pressed += FocusCurrentObjective;
        actionStack.AddChild(_objectiveAction);
        controls.AddChild(actionStack);
        row.AddChild(controls);
        column.AddChild(row);
        // Only the body is stored here, so collapsing hides it while the header row with the
        // collapse button stays on screen.
        _objectiveExpandedContent = row;

        Control card = UiKit.Card(column, new Color(UiKit.Cyan, 0.68f), 9);
        card.AddThemeStyleboxOverride("panel", UiKit.Box(
            new Color(UiKit.Surface, 0.94f),
            new Color(UiKit.Cyan, 0.68f), 8, 1, 9));
        return card;
    }

    /// <summary>
    /// Flips the collapsed state, which hides both the body and the title. The collapse button
    /// widens from 34 to 112 and shows «ЗАДАНИЕ ›», so in collapsed form the card is just that
    /// button. ApplyObjectiveLayout then resizes the panel to match.
    /// </summary>
    private void ToggleObjectiveCollapsed()
    {
        _objectiveCollapsed = !_objectiveCollapsed;
        _objectiveExpandedContent.Visible = !_objectiveCollapsed;
        _objectiveTitle.Visible = !_objectiveCollapsed;
        _objectiveCollapseButton.Text = _objectiveCollapsed ? "ЗАДАНИЕ ›" : "‹";
        _objectiveCollapseButton.TooltipText = _objectiveCollapsed
            ? "Развернуть задание"
            : "Свернуть задание";
        _objectiveCollapseButton.CustomMinimumSize = new Vector2(
            _objectiveCollapsed ? 112 : 34, 34);
        ApplyObjectiveLayout();
    }

    /// <summary>
    /// Keeps the objective panel vertically centered on TutorialCenterOffsetY, whatever its height.
    /// For example, with a center of 300 and a height of 200, top is 200 and bottom is 400.
    /// </summary>
    private void ApplyObjectiveLayout()
    {
        float width = _objectiveCollapsed ? UiLayout.TutorialCollapsedWidth : UiLayout.TutorialWidth;
        float height = _objectiveCollapsed ? UiLayout.TutorialCollapsedHeight : UiLayout.TutorialHeight;
        float top = UiLayout.TutorialCenterOffsetY - height / 2f;
        float bottom = UiLayout.TutorialCenterOffsetY + height / 2f;
        _objectivePanel.OffsetLeft = UiLayout.TutorialLeft;
        _objectivePanel.OffsetTop = top;
        _objectivePanel.OffsetRight = UiLayout.TutorialLeft + width;
        _objectivePanel.OffsetBottom = bottom;

        // The panel offsets are set even before the toast exists, so _objectivePanel must already
        // be built when this runs.
        if (_toast is null)
            return;
        _toast.OffsetLeft = UiLayout.ScreenMargin;
        // The toast is anchored to the panel's bottom plus NoticeGap, so collapsing the objective
        // moves the toast up with it.
        _toast.OffsetTop = bottom + UiLayout.NoticeGap;
        _toast.OffsetRight = UiLayout.ScreenMargin + UiLayout.NoticeWidth;
        _toast.OffsetBottom = bottom + UiLayout.NoticeGap + UiLayout.NoticeHeight;
    }

    // ──────────────────────────────────────────────────────────────
    // Right drawer
    // ──────────────────────────────────────────────────────────────
    private Control BuildRightDock()
    {
        // The dock root ignores the mouse, so clicks on its empty area reach the map. Only the
        // drawer and the tab rail stop input.
        Control dock = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore
        };

        // The drawer clips its contents and draws at ZIndex 1, below the tab rail's ZIndex 2, so
        // the rail stays on top where they meet.
        _rightDrawer = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            ClipContents = true,
            CustomMinimumSize = Vector2.Zero,
            GrowHorizontal = Control.GrowDirection.Begin,
            ZIndex = 1
        };
        _rightDrawer.SetAnchorsPreset(Control.LayoutPreset.RightWide);
        // Offsets are measured back from the right edge, placing the drawer to the left of the
        // rail with a gap between. For example, with a rail of 72, a gap of 8 and a width of 400,
        // left is -480 and right is -80.
        _rightDrawer.OffsetLeft = -(UiLayout.RightTabRailWidth + UiLayout.RightDrawerGap + UiLayout.RightDrawerWidth);
        _rightDrawer.OffsetRight = -(UiLayout.RightTabRailWidth + UiLayout.RightDrawerGap);
        _rightDrawer.OffsetTop = 0;
        _rightDrawer.OffsetBottom = 0;
        _rightDrawer.AddThemeStyleboxOverride("panel", UiKit.Box(
            new Color(UiKit.Surface, 0.97f), new Color(UiKit.Border, 0.82f), 9, 1, 14));

        VBoxContainer drawerMargin = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        drawerMargin.AddThemeConstantOverride("separation", 10);

        HBoxContainer titleRow = new()
        {
            CustomMinimumSize = new Vector2(0, 38)
        };
        titleRow.AddThemeConstantOverride("separation", 8);
        _drawerTitle = UiKit.Caps("КОНВЕЙЕР", 11, UiKit.Cyan);
        _drawerTitle.VerticalAlignment = VerticalAlignment.Center;
        titleRow.AddChild(_drawerTitle);
        titleRow.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        Button closeButton = new()
        {
            Text = "›",
            TooltipText = "Свернуть панель · Tab"
        };
        UiKit.SkinButton(closeButton);
        closeButton.CustomMinimumSize = new Vector2(38, 38);
        closeButton.ClipText = false;
        closeButton.AddThemeFontSizeOverride("font_size", 20);
        // Closing uses the default refresh, so the content signature is invalidated even when the
        // drawer hides.
        closeButton.Pressed += () => SetRightDrawerOpen(false);
        titleRow.AddChild(closeButton);
        drawerMargin.AddChild(titleRow);
        drawerMargin.AddChild(UiKit.Separator());

        // Horizontal scrolling is disabled, so the content is limited to the drawer's width; the
        // vertical bar is always shown.
        _rightScroll = new ScrollContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.ShowAlways
        };
        _rightScroll.AddThemeStyleboxOverride("panel", UiKit.Box(
            Colors.Transparent, Colors.Transparent, 0, 0, 0));
        // _rightContent is the container that the drawer's tab content is placed into.
        _rightContent = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = Vector2.Zero
        };
        _rightContent.AddThemeConstantOverride("separation", 12);
        _rightScroll.AddChild(_rightContent);
        drawerMargin.AddChild(_rightScroll);

        _rightDrawer.AddChild(drawerMargin);
        dock.AddChild(_rightDrawer);

        VBoxContainer strip = new()
        {
            CustomMinimumSize = new Vector2(72, 0),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        strip.AddThemeConstantOverride("separation", 7);

        (PanelTab tab, string text, string tip)[] entries =
        {
            (PanelTab.Pipeline, "ПОТОК", "Автоматический конвейер"),
            (PanelTab.Node, "СЕТЬ", "Узлы, линии и маршруты"),
            (PanelTab.Maintenance, "СЕРВИС", "Массовый ремонт и снятие перегрузок"),
            (PanelTab.Development, "РОСТ", "Исследования и инфраструктура"),
            (PanelTab.Events, "ЖУРНАЛ", "События и последствия")
        };
        // One rail button per entry, recorded in _tabButtons by tab. Defense has a title in
        // GetPanelTitle but no button in this list.
        foreach ((PanelTab tab, string text, string tip) in entries)
        {
            Button stripButton = new()
            {
                Text = text,
                TooltipText = tip + " · повторный клик сворачивает",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(68, 48)
            };
            UiKit.SkinButton(stripButton);
            stripButton.AddThemeFontSizeOverride("font_size", 11);
            PanelTab captured = tab;
            stripButton.Pressed += () =>
            {
                // Development stays locked until onboarding is complete. The press only shows a
                // toast, and neither the active tab nor the drawer changes.
                if (captured == PanelTab.Development && !_network.OnboardingComplete)
                {
                    ShowToast("Развитие закрыто", "Сначала завершите пять шагов вводного развития.");
                    return;
                }
                // Pressing the tab that is already open closes the drawer; any other press
                // switches to that tab and opens the drawer.
                if (_activeTab == captured && _drawerOpen)
                    SetRightDrawerOpen(false);
                else
                {
                    _activeTab = captured;
                    SetRightDrawerOpen(true);
                    MarkDirty();
                }
            };
            _tabButtons[tab] = stripButton;
            strip.AddChild(stripButton);
        }
        // The expanding spacer at the end keeps the tab buttons packed at the top of the rail.
        strip.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        Control tabs = UiKit.Card(strip, null, 6);
        tabs.MouseFilter = Control.MouseFilterEnum.Stop;
        tabs.ZIndex = 2;
        tabs.SetAnchorsPreset(Control.LayoutPreset.RightWide);
        // The rail fills the rightmost RightTabRailWidth pixels at full height, which is the space
        // the drawer offsets leave free.
        tabs.OffsetLeft = -UiLayout.RightTabRailWidth;
        tabs.OffsetRight = 0;
        tabs.OffsetTop = 0;
        tabs.OffsetBottom = 0;
        tabs.AddThemeStyleboxOverride("panel", UiKit.Box(
            Colors.Transparent, Colors.Transparent, 0, 0, 0));
        dock.AddChild(tabs);

        return dock;
    }

    /// <summary>
    /// Does nothing until both the dock and the drawer exist. The title is updated from _activeTab
    /// on both open and close.
    /// </summary>
    private void SetRightDrawerOpen(bool open, bool refresh = true)
    {
        if (_rightDock is null || _rightDrawer is null)
            return;
        _drawerOpen = open;
        _rightDrawer.Visible = open;
        if (_drawerTitle is not null)
            _drawerTitle.Text = GetPanelTitle(_activeTab);
        if (!refresh)
            return;
        // Setting _rightSignature to int.MinValue discards the stored signature for the drawer
        // content, and MarkDirty schedules the refresh. Passing refresh as false changes only
        // visibility and the title.
        _rightSignature = int.MinValue;
        MarkDirty();
    }

    /// <summary>
    /// Does nothing until the search panel exists. Hiding the panel also releases focus, so a
    /// hidden LineEdit does not keep taking keystrokes.
    /// </summary>
    private void SetSearchVisible(bool visible, bool focus = false)
    {
        if (_searchPanel is null)
            return;
        _searchVisible = visible;
        _searchPanel.Visible = visible;
        if (!visible)
        {
            _search.ReleaseFocus();
            return;
        }
        if (focus)
            Callable.From(_search.GrabFocus).CallDeferred();
    }

    /// <summary>
    /// Maps each tab to its drawer heading. Any tab not listed falls back to «ПАНЕЛЬ».
    /// </summary>
    private static string GetPanelTitle(PanelTab tab) => tab switch
    {
        PanelTab.Defense => "ЦЕНТР СЕТЕВОЙ ОБОРОНЫ",
        PanelTab.Pipeline => "КОНВЕЙЕР ПОТОКА",
        PanelTab.Node => "ДИСПЕТЧЕРСКАЯ СЕТИ",
        PanelTab.Maintenance => "СЕРВИС СЕТИ",
        PanelTab.Development => "РАЗВИТИЕ КОНТУРА",
        PanelTab.Events => "ЖУРНАЛ СОБЫТИЙ",
        _ => "ПАНЕЛЬ"
    };
}
