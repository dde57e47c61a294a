/*
 * Loads the geographic database, creates the network simulation on it, routes the simulation's
 * update, notice and story events to UI handlers, builds the interface and shows the start screen.
 * In debug builds, `--qa-autostart` skips the start screen. It starts an unsaved game at speed 8,
 * then uses further flags to choose the selection, map focus and side tab. A smoke flag instead
 * runs a check routine and quits with its exit code. The static helpers drive a simulation through
 * the scripted opening and a reserve-route fixture, throwing `InvalidOperationException` whenever
 * an expected outcome is not met.
 */
using Godot;
using System;
using System.Linq;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    private const string DefaultPortraitPath = "res://assets/characters/anon.png";
    private const string ConfidentPortraitPath = "res://assets/characters/anon2.png";
    private GeoDatabase _database;
    private NetworkSimulation _network;
    private NetworkMapView _map;
    private Control _hud;
    private Control _rightDock;
    private PanelContainer _rightDrawer;
    private VBoxContainer _rightContent;
    private ScrollContainer _rightScroll;
    private Label _drawerTitle;
    private Label _timeLabel;
    private Label _budgetLabel;
    private Label _rateLabel;
    private Label _coverageLabel;
    private Label _uptimeLabel;
    private Button _repairAlertButton;
    private Button _scaleAlertButton;
    private Button _loadAlertButton;
    private Label _objectiveTitle;
    private Label _objectiveDescription;
    private Label _objectiveProgress;
    private Label _objectiveReward;
    private ProgressBar _objectiveBar;
    private Button _objectiveAction;
    private Control _objectivePanel;
    private Control _objectiveExpandedContent;
    private Button _objectiveCollapseButton;
    private bool _objectiveCollapsed;
    private Label _zoomLabel;
    private Control _searchPanel;
    private LineEdit _search;
    private PanelContainer _toast;
    private Label _toastTitle;
    private Label _toastBody;
    private Control _modal;
    private Tween _toastTween;
    private const float ObjectiveFocusZoom = 100f;
    private const float SearchFocusZoom = 12f;
    private bool _started;
    private bool _qaMode;
    private bool _drawerOpen;
    private bool _searchVisible;
    private bool _victoryModalShown;
    private bool _victoryDialogueActive;
    private bool _victoryMenuActive;
    private bool _introActive;
    private bool _introTyping;
    private bool _mainMenuOpen;
    private int _introBeatIndex;
    private Label _introText;
    private Label _introContinueIndicator;
    private TextureRect _introPortrait;
    private Tween _introTextTween;
    private Tween _introIndicatorTween;
    private bool _characterDialogueActive;
    private Action _characterDialogueAdvance;
    private double _refreshCooldown;

    public override void _Ready()
    {
        GetWindow().Title = "Anonymous//Net";
        GetWindow().MinSize = new Vector2I(1440, 810);
        // The database must be loaded before the simulation is constructed, since the simulation
        // is built from it.
        _database = new GeoDatabase();
        _database.Load();
        _network = new NetworkSimulation(_database);
        // Handlers are attached before any game is started, so events raised by the QA start below
        // already reach the UI.
        _network.Updated += MarkDirty;
        _network.NoticeRaised += ShowToast;
        _network.StoryDialogueRaised += ShowStoryDialogue;
        BuildInterface();
        RefreshAll();
        ShowStartScreen();
        var commandLineArguments = OS.GetCmdlineUserArgs();
        // QA automation is possible only in debug builds, and each flag must match a user argument
        // exactly (ordinal, whole string).
        if (OS.IsDebugBuild() && commandLineArguments.Contains("--qa-autostart", StringComparer.Ordinal))
        {
            _qaMode = true;
            // Persistence is turned off before `StartNew`, so the whole QA session runs with it
            // disabled.
            _network.PersistenceEnabled = false;
            _network.StartNew();
            _network.SetSpeed(8);
            _started = true;
            // Dismisses the start screen opened just above, because the QA run begins play
            // immediately.
            CloseModal();
            if (commandLineArguments.Contains("--qa-defense", StringComparer.Ordinal))
            {
                _network.DefenseEnabled = true;
                // The defense exercise needs the opening finished first. Twelve one-second
                // advances then let compromise build up before a target is picked.
                CompleteOpeningForSmoke(_network);
                _network.StartDefenseExercise();
                for (var index = 0; index < 12; index++) _network.Advance(1.0);
                // Picks the defense node with the highest `Compromise`. If the defense has no
                // nodes, it falls back to the current selection.
                var targetIndex = _network.Defense.Nodes.Values.OrderByDescending(value => value.Compromise)
                    .Select(value => value.SettlementIndex).FirstOrDefault(_network.SelectedIndex);
                _network.SelectSettlement(targetIndex);
                _map.FocusOnSettlement(targetIndex, 6f);
                _activeTab = PanelTab.Defense;
            }
            else if (commandLineArguments.Contains("--qa-development", StringComparer.Ordinal))
                _activeTab = PanelTab.Development;
            else if (commandLineArguments.Contains("--qa-journal", StringComparer.Ordinal))
                _activeTab = PanelTab.Events;
            else if (commandLineArguments.Contains("--qa-network", StringComparer.Ordinal))
            {
                // Selects the busiest route by utilization. With no routes, `route` is null and
                // nothing is selected.
                var route = _network.Routes.OrderByDescending(value => value.Utilization).FirstOrDefault();
                if (route != null) _network.SelectRoute(route.Id);
                _activeTab = PanelTab.Node;
            }
            else if (commandLineArguments.Contains("--qa-map-south", StringComparer.Ordinal))
            {
                // Chooses the settlement with the largest `Position.Y` among those with at least
                // 10,000 people. `First` throws if none qualify.
                var southernIndex = Enumerable.Range(0, _database.Count)
                    .Where(index => _database.Settlements[index].Population >= 10000)
                    .OrderByDescending(index => _database.Settlements[index].Position.Y).First();
                _network.SelectSettlement(southernIndex);
                _map.FocusOnSettlement(southernIndex, 6f);
            }
            else if (commandLineArguments.Contains("--qa-map-bottom-edge", StringComparer.Ordinal))
            {
                var southernIndex = Enumerable.Range(0, _database.Count)
                    .Where(index => _database.Settlements[index].Population >= 10000)
                    .OrderByDescending(index => _database.Settlements[index].Position.Y).First();
                _network.SelectSettlement(southernIndex);
                // The focus is deferred so `_map.Size` is read later rather than during `_Ready`.
                // The point is centred horizontally, 34 pixels above the map's bottom edge.
                Callable.From(() => _map.FocusOnSettlement(
                    southernIndex, 6f, new Vector2(_map.Size.X * 0.5f, _map.Size.Y - 34f))).CallDeferred();
            }
            else if (commandLineArguments.Contains("--qa-route-plan", StringComparer.Ordinal))
            {
                // Route planning is entered between the two ends of the first existing route. The
                // second selection then acts as the planned route's endpoint.
                var route = _network.Routes.FirstOrDefault();
                if (route != null)
                {
                    _network.SelectSettlement(route.FromIndex);
                    _network.BeginRoutePlanning();
                    _network.SelectSettlement(route.ToIndex);
                }
                _activeTab = PanelTab.Node;
            }
            // The drawer opens only for flags that target a side tab. The map-focus flags leave it
            // closed.
            if (commandLineArguments.Contains("--qa-defense", StringComparer.Ordinal) ||
                commandLineArguments.Contains("--qa-development", StringComparer.Ordinal) ||
                commandLineArguments.Contains("--qa-journal", StringComparer.Ordinal) ||
                commandLineArguments.Contains("--qa-network", StringComparer.Ordinal) ||
                commandLineArguments.Contains("--qa-route-plan", StringComparer.Ordinal))
                SetRightDrawerOpen(true);
            // Smoke flags are tested in the order save, defense, route, and only the first present
            // one runs. Collection and finalizers are forced before `Quit` passes on the routine's
            // exit code.
            if (commandLineArguments.Contains("--qa-save-smoke", StringComparer.Ordinal))
            {
                var routeSaveExitCode = RunRouteSaveSmoke();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GetTree().Quit(routeSaveExitCode);
                return;
            }
            if (commandLineArguments.Contains("--qa-defense-smoke", StringComparer.Ordinal))
            {
                var defenseExitCode = RunDefenseSmoke();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GetTree().Quit(defenseExitCode);
                return;
            }
            if (commandLineArguments.Contains("--qa-route-smoke", StringComparer.Ordinal))
            {
                var smokeExitCode = RunRouteSmoke();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GetTree().Quit(smokeExitCode);
                return;
            }
            _rightSignature = int.MinValue;
            RefreshAll();
            // For example, `--qa-scroll=400` scrolls the right panel to 400 and `--qa-scroll=-5`
            // is clamped to 0. An unparseable value is ignored.
            var qaScroll = commandLineArguments.FirstOrDefault(value => value.StartsWith("--qa-scroll=", StringComparison.Ordinal));
            if (qaScroll != null && int.TryParse(qaScroll["--qa-scroll=".Length..], out var desiredScroll))
                Callable.From<int>(() => _rightScroll.ScrollVertical = Math.Max(0, desiredScroll)).CallDeferred();
        }
    }

    /// <summary>
    /// Alternates between running a commissioning step when one is allowed and advancing one second
    /// otherwise. The post-increment caps this at 2,000 passes, then it throws if commissioning is
    /// still incomplete.
    /// </summary>
    private static void RunCommissioningForSmoke(NetworkSimulation simulation)
    {
        var iterations = 0;
        while (!simulation.IsCommissioned && iterations++ < 2000)
        {
            if (simulation.CanRunCommissioningStep) simulation.RunCommissioningStep();
            else simulation.Advance(1.0);
        }
        if (!simulation.IsCommissioned)
            throw new InvalidOperationException("commissioning did not complete");
    }

    private static void CompleteOpeningForSmoke(NetworkSimulation simulation)
    {
        RunCommissioningForSmoke(simulation);
        // Commissioning must leave the budget exactly 10,000 above `InitialBudget` and unlock a
        // maximum speed of 3.
        if (simulation.Budget != NetworkSimulation.InitialBudget + 10000 || simulation.MaximumSpeed != 3)
            throw new InvalidOperationException("commissioning reward or speed unlock is incorrect");
        var afterCommissioning = simulation.Budget;
        // A second commissioning step must report false and leave the budget untouched, proving
        // the reward is paid only once.
        if (simulation.RunCommissioningStep() || simulation.Budget != afterCommissioning)
            throw new InvalidOperationException("commissioning reward can be repeated");
        // Waits up to 2,000 simulated seconds to afford the current bottleneck stage's upgrade
        // before buying it.
        for (var wait = 0; wait < 2000 && simulation.Budget < simulation.Pipeline.GetStageUpgradeCost(simulation.Pipeline.Bottleneck.Kind); wait++)
            simulation.Advance(1.0);
        if (!simulation.BuyPipelineStage(simulation.Pipeline.Bottleneck.Kind))
            throw new InvalidOperationException("opening bottleneck upgrade failed");
        // Repeatedly connects the cheapest suggested settlement until three nodes exist. Passing
        // `int.MaxValue` asks for every suggestion, and -1 marks an empty list.
        while (simulation.Nodes.Count < 3)
        {
            var target = simulation.GetSuggestedExpansionIndices(int.MaxValue)
                .OrderBy(simulation.GetConnectionCost).FirstOrDefault(-1);
            if (target < 0) throw new InvalidOperationException("no settlement candidate for opening");
            simulation.SelectSettlement(target);
            if (!simulation.ConnectSelected())
                throw new InvalidOperationException("opening settlement connection failed");
            // When a connection leaves onboarding at step 2, the cheapest-to-upgrade route is
            // upgraded so onboarding can move on.
            if (simulation.OnboardingStep == 2)
            {
                var route = simulation.Routes.OrderBy(simulation.GetRouteUpgradeCost).First();
                simulation.SelectRoute(route.Id);
                if (!simulation.UpgradeSelectedRoute())
                    throw new InvalidOperationException("opening feeder upgrade failed");
            }
        }
        if (simulation.OnboardingStep < 4)
            throw new InvalidOperationException("opening did not unlock route planning");
        if (!simulation.OnboardingComplete)
        {
            // Searches every unlinked node pair once (`to > from` skips mirrored pairs) and every
            // route kind for the lowest build cost. `long.MaxValue` stays in place when no
            // candidate exists.
            var bestCost = long.MaxValue;
            var bestRoute = (From: 0, To: 0, Kind: RouteKind.FiberMainline, Cost: 0L);
            var indices = simulation.Nodes.Keys.ToArray();
            foreach (var from in indices)
            {
                foreach (var to in indices.Where(value => value > from))
                {
                    if (simulation.HasRouteBetween(from, to)) continue;
                    foreach (var kind in Enum.GetValues<RouteKind>())
                    {
                        if (simulation.HasRouteKind(from, to, kind)) continue;
                        var cost = simulation.GetRouteBuildCost(from, to, kind);
                        if (cost < bestCost) { bestCost = cost; bestRoute = (from, to, kind, cost); }
                    }
                }
            }
            if (bestCost == long.MaxValue || bestCost > simulation.Budget)
                throw new InvalidOperationException("no affordable first ring");
            // Builds the cheapest candidate through the same select, plan, select sequence the
            // player uses.
            simulation.SelectSettlement(bestRoute.From);
            simulation.BeginRoutePlanning();
            simulation.SelectSettlement(bestRoute.To);
            if (!simulation.BuildPlannedRoute(bestRoute.Kind))
                throw new InvalidOperationException("first ring build failed");
        }
        // The opening counts as done only with onboarding complete, at least one redundant path
        // and maximum speed raised to 8.
        if (!simulation.OnboardingComplete || simulation.RedundancyCount < 1)
            throw new InvalidOperationException("opening onboarding did not complete");
        if (simulation.MaximumSpeed != 8)
            throw new InvalidOperationException("opening did not unlock maximum speed");
    }

    /// <summary>
    /// Tries the four techs in this order and skips any already owned or not yet researchable. Each
    /// `CanResearch` check sees the purchases made earlier in the loop, and a skipped tech raises
    /// no error.
    /// </summary>
    private static void BuyAutodeploymentResearchForSmoke(NetworkSimulation simulation)
    {
        foreach (var tech in new[]
        {
            ResearchTech.ElectronicRegistry, ResearchTech.LegalTemplates,
            ResearchTech.OperatorGateway, ResearchTech.RegionalAutodeploy
        })
            if (!simulation.Pipeline.HasResearch(tech) && simulation.Pipeline.CanResearch(tech))
                simulation.BuyResearch(tech);
    }

    /// <summary>
    /// Builds a three-node ring fixture and checks that an overloaded primary route spills traffic
    /// onto its reserve path. It returns both flow rates.
    /// </summary>
    private static (float PrimaryRate, float BackupRate) VerifyReserveSpillover(GeoDatabase database)
    {
        var moscow = database.FindByName("Москва").FirstOrDefault(-1);
        var tver = database.FindByName("Тверь").FirstOrDefault(-1);
        var klin = database.FindByName("Клин").FirstOrDefault(-1);
        // The three settlements must all be found and distinct, because a name lookup could
        // resolve two names to the same index.
        if (moscow < 0 || tver < 0 || klin < 0 || moscow == tver || moscow == klin || tver == klin)
            throw new InvalidOperationException("reserve spillover fixture settlements are unavailable");

        var simulation = new NetworkSimulation(database) { PersistenceEnabled = false };
        // A fresh, non-persisting simulation is emptied so only the fixture's three nodes and
        // three routes take part.
        simulation.Nodes.Clear();
        simulation.Routes.Clear();
        simulation.Nodes[moscow] = new InstalledNode { SettlementIndex = moscow };
        simulation.Nodes[tver] = new InstalledNode { SettlementIndex = tver };
        simulation.Nodes[klin] = new InstalledNode { SettlementIndex = klin };
        // The primary route is a level-1 fiber line at condition 38. This low condition is the
        // setting the saturation check below relies on.
        var primary = new NetworkRoute
        {
            Id = 101, FromIndex = moscow, ToIndex = tver,
            Kind = RouteKind.FiberMainline, Level = 1, Condition = 38f
        };
        var backup = new NetworkRoute
        {
            Id = 102, FromIndex = tver, ToIndex = klin, Kind = RouteKind.SatelliteReserve
        };
        simulation.Routes.Add(primary);
        simulation.Routes.Add(backup);
        simulation.Routes.Add(new NetworkRoute
        {
            Id = 103, FromIndex = klin, ToIndex = moscow, Kind = RouteKind.FiberMainline
        });
        // A single 0.2-second step is enough for the checks below.
        simulation.Advance(0.2);
        // Demand at the primary route's far node must exceed its capacity by over 2%. For example,
        // with a capacity of 100, demand must exceed 102.
        if (simulation.GetNodeDemand(simulation.Nodes[tver]) <= primary.Capacity * 1.02f)
            throw new InvalidOperationException("reserve spillover fixture did not saturate the primary route");
        // Both routes must carry more than 1 unit of flow, showing the traffic was shared rather
        // than all left on the primary.
        if (primary.FlowRate <= 1f || backup.FlowRate <= 1f)
            throw new InvalidOperationException("saturated primary route did not share traffic with its reserve path");
        // After spillover, the primary may run at most 12% over its capacity.
        if (primary.Utilization > 1.12f)
            throw new InvalidOperationException("reserve spillover left the primary route materially overloaded");
        return (primary.FlowRate, backup.FlowRate);
    }
}
