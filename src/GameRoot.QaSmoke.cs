/*
 * Two smoke-test entry points on GameRoot drive the network simulation through scripted scenarios.
 * Each one reports a single PASS line through GD.Print and returns 0, or reports a FAIL through
 * GD.PushError and returns 1. RunRouteSmoke works on the shared _database and _network in a fixed
 * order: connect, upgrade, break and repair, a long trace, play to victory, then paid growth, bulk
 * repair, overload optimization and node removal. Each step relies on the state the previous steps
 * left behind. RunDefenseSmoke builds its own defense-enabled simulation backed by a temporary
 * save file. It walks one incident to containment, checking the save along the way. Every unmet
 * expectation throws InvalidOperationException, and the method's own catch turns it into the
 * failure result.
 */
using System;
using System.IO;
using System.Linq;
using Godot;

namespace AnonymousNet;

public partial class GameRoot : Node
{
    /// <summary>
    /// Mutates the live _network, so the checks must run in this order. Later ones read counts,
    /// budgets and levels produced by earlier ones, and the network is not restored afterwards.
    /// </summary>
    private int RunRouteSmoke()
    {
        // Any exception raised here, including one thrown inside the simulation, reaches the catch
        // below and becomes return code 1.
        try
        {
            // Fails if even one settlement with a population under 1000 reached the database.
            if (_database.Settlements.Any(value => value.Population < 1000))
            {
                throw new InvalidOperationException("population filter admitted a settlement below 1,000 residents");
            }

            // These lookups verify that the required cities are present.
            var requiredCrimeanCities = new[] { "Симферополь", "Севастополь", "Керчь", "Ялта" };
            foreach (var requiredCity in requiredCrimeanCities)
            {
                // FindByName is called with 1 as its second argument, and only an empty result
                // counts as missing.
                if (_database.FindByName(requiredCity, 1).Count == 0)
                {
                    throw new InvalidOperationException($"Crimean city is missing: {requiredCity}");
                }
            }
            // Picks the settlement indices with the smallest and largest Position.X. On ties,
            // OrderBy is stable, so the lowest index wins. An empty database makes First throw,
            // which is reported as a failure.
            int west = Enumerable.Range(0, _database.Count).OrderBy(index => _database.Settlements[index].Position.X).First();
            int east = Enumerable.Range(0, _database.Count)
                .OrderByDescending(index => _database.Settlements[index].Position.X).First();
            // The mainline cost between the two extreme settlements is the reference value. The
            // other two route kinds must return exactly the same number.
            long mainlineCost = _network.GetRouteBuildCost(west, east, RouteKind.FiberMainline);
            if (_network.GetRouteBuildCost(west, east, RouteKind.SatelliteReserve) != mainlineCost ||
                _network.GetRouteBuildCost(west, east, RouteKind.RegionalRelay) != mainlineCost)
            {
                throw new InvalidOperationException("legacy route kinds do not resolve to the unified line cost");
            }
            // Base capacity is compared between mainline and regional relay, and base wear between
            // mainline and satellite reserve. Any difference fails.
            if (NetworkSimulation.RouteKindBaseCapacity(RouteKind.FiberMainline) !=
                    NetworkSimulation.RouteKindBaseCapacity(RouteKind.RegionalRelay) ||
                NetworkSimulation.RouteKindBaseWear(RouteKind.FiberMainline) !=
                    NetworkSimulation.RouteKindBaseWear(RouteKind.SatelliteReserve))
            {
                throw new InvalidOperationException("legacy route kinds do not resolve to unified evolution stats");
            }
            // Both the per-route daily operating cost, queried with 1 as its last argument, and
            // the network-wide hourly operating cost must be exactly zero.
            if (_network.GetRouteDailyOperatingCost(west, east, RouteKind.SatelliteReserve, 1) != 0L ||
                _network.OperatingCostPerHour != 0.0)
            {
                throw new InvalidOperationException("permanent infrastructure expenses were reintroduced");
            }
            // These two rates are not checked here; they only appear in the final PASS line.
            var (spilloverPrimaryRate, spilloverBackupRate) =
                VerifyReserveSpillover(_database);
            CompleteOpeningForSmoke(_network);
            // Read after CompleteOpeningForSmoke, so it measures the network as the opening leaves
            // it.
            float openingPressure = _network.MaximumRouteUtilization;
            // Accepts 0.18 to 0.65 inclusive. For example, 0.70 fails and prints as 70.0%.
            if (openingPressure is < 0.18f or > 0.65f)
            {
                throw new InvalidOperationException(
                    $"opening route pressure is outside the playable band: {openingPressure * 100f:0.0}%");
            }
            // After the opening, the basic dispatcher must be on while node auto-deployment stays
            // locked.
            if (!_network.AutoExpansionEnabled)
            {
                throw new InvalidOperationException("first ring did not enable the basic automatic dispatcher");
            }
            if (_network.AutoDeploymentUnlocked)
            {
                throw new InvalidOperationException("automatic node deployment unlocked before its research");
            }
            if (_network.Routes.Select(route => route.Id).Distinct().Count() != _network.Routes.Count)
            {
                throw new InvalidOperationException("route IDs are not unique");
            }
            // Both the network packet rate and at least one route's flow must be positive.
            if (_network.PacketRate <= 0f || !_network.Routes.Any(route => route.FlowRate > 0f))
            {
                throw new InvalidOperationException("network solver produced no delivered flow");
            }

            double opening = _network.NetFundingPerHour;
            int routeCount = _network.Routes.Count;
            // Asks for every suggestion by passing int.MaxValue, then takes the cheapest to
            // connect. FirstOrDefault(-1) yields -1 when there are none.
            int candidate = _network.GetSuggestedExpansionIndices(int.MaxValue)
                .OrderBy(_network.GetConnectionCost)
                .FirstOrDefault(-1);
            _network.SelectSettlement(candidate);
            // A -1 candidate short-circuits before ConnectSelected runs. Otherwise the connection
            // must succeed and add at least one route.
            if (candidate < 0 || !_network.ConnectSelected() || _network.Routes.Count <= routeCount)
            {
                throw new InvalidOperationException("manual expansion fixture failed");
            }
            // The route at the end of the list is treated as the one just created and must be a
            // fiber mainline.
            if (_network.Routes[^1].Kind != RouteKind.FiberMainline)
            {
                throw new InvalidOperationException("manual node connection did not create a mainline feeder");
            }
            // The net hourly funding must rise strictly above the value recorded before the
            // connection.
            if (_network.NetFundingPerHour <= opening)
            {
                throw new InvalidOperationException(
                    $"useful manual expansion reduced hourly profit: {opening:0.0}->{_network.NetFundingPerHour:0.0}");
            }

            // Targets the route with the lowest upgrade cost, so the shared budget is most likely
            // to afford it.
            NetworkRoute built = _network.Routes.OrderBy(_network.GetRouteUpgradeCost).First();
            _network.SelectRoute(built.Id);
            float capacityBefore = _network.GetRouteCapacity(built);
            // The upgrade must more than add half again. For example, capacity 100 before must end
            // above 150.
            if (!_network.UpgradeSelectedRoute() || _network.GetRouteCapacity(built) <= capacityBefore * 1.5f)
            {
                throw new InvalidOperationException("route upgrade did not raise capacity");
            }

            // Forces the upgraded route down. The short Advance lets the active link graph be
            // rebuilt without it.
            built.Online = false;
            built.Condition = 24f;
            _network.Advance(0.2);
            if (_network.ActiveLinks.Any(link => link.RouteId == built.Id))
            {
                throw new InvalidOperationException("closed route remained in the active graph");
            }
            // Still acts on the route selected for the upgrade. Repair must bring it online with
            // condition at least 99.
            if (!_network.RepairSelectedRoute() || !built.Online || built.Condition < 99f)
            {
                throw new InvalidOperationException("route repair failed");
            }
            _network.Advance(0.2);
            if (!_network.ActiveLinks.Any(link => link.RouteId == built.Id))
            {
                throw new InvalidOperationException("repaired route did not return to the graph");
            }

            // Baselines for the long trace. The node figure sums levels above 1, so a network
            // where every node is at level 1 starts at 0.
            long deliveredBefore = _network.DeliveredPackets;
            int packetGradeBefore = _network.Pipeline.Stages.Sum(stage => stage.Level);
            int nodeUpgradeGradeBefore = _network.Nodes.Values.Sum(node => node.Level - 1);

            // A simulated fortnight exercises wear and the automatic
            // dispatcher's maintenance before the game is played to victory.
            for (int offset = 0; offset < 28 * 32; offset++)
            {
                // Runs 28 * 32 = 896 steps of Advance(1.0). Each step also tries the research
                // purchase and repairs the first offline route it finds, if the budget covers it.
                _network.Advance(1.0);
                BuyAutodeploymentResearchForSmoke(_network);
                NetworkRoute? damaged = _network.Routes.FirstOrDefault(route => !route.Online);
                if (damaged is not null && _network.Budget >= _network.GetRouteRepairCost(damaged))
                {
                    _network.SelectRoute(damaged.Id);
                    _network.RepairSelectedRoute();
                }
            }

            // Only reported in the PASS line; no bound is enforced on it.
            float twoWeekPressure = _network.MaximumRouteUtilization;
            if (_network.DeliveredPackets <= deliveredBefore || _network.PacketRate <= 0f)
            {
                throw new InvalidOperationException("two-week trace ended without delivered flow");
            }
            // The summed pipeline stage levels must have grown during the trace.
            if (_network.Pipeline.Stages.Sum(stage => stage.Level) <= packetGradeBefore)
            {
                throw new InvalidOperationException("automatic dispatcher did not improve a pipeline bottleneck in two weeks");
            }
            // Fails only when both hold: no node gained a level, and some node's load is at least
            // 0.82. A network without overload passes even with no upgrades.
            if (_network.Nodes.Values.Sum(node => node.Level - 1) <= nodeUpgradeGradeBefore &&
                _network.Nodes.Values.Any(node => node.Load >= 0.82f))
            {
                throw new InvalidOperationException("automatic dispatcher left an overloaded node without an upgrade");
            }

            // Damages the first route and first node without repairing them manually. The loop
            // then advances until the day number changes, capped at 128 steps, and the dispatcher
            // alone must have restored both to condition 99 or more.
            NetworkRoute repairRoute = _network.Routes[0];
            InstalledNode repairNode = _network.Nodes.Values.First();
            repairRoute.Online = false;
            repairRoute.Condition = 32f;
            repairNode.Condition = 52f;
            int repairStartDay = _network.Day;
            int repairGuard = 0;
            while (_network.Day == repairStartDay && repairGuard++ < 128)
            {
                _network.Advance(1.0);
            }
            if (!repairRoute.Online || repairRoute.Condition < 99f ||
                repairNode.Condition < 99f)
            {
                throw new InvalidOperationException("basic automatic dispatcher did not repair a damaged route and node");
            }
            // Fails on a zero or negative hourly balance. The message breaks it into service,
            // subsidy, operating cost and net.
            if (_network.NetFundingPerHour <= 0.0)
            {
                throw new InvalidOperationException(
                    "balance trace ended with a non-positive hourly balance: " +
                    $"service={_network.ServiceFundingPerHour:0}/h subsidy={_network.PilotSubsidyPerHour:0}/h " +
                    $"opex={_network.OperatingCostPerHour:0}/h net={_network.NetFundingPerHour:0}/h");
            }
            // Checks the packet rate and every route's flow, capacity and utilization for NaN or
            // infinity.
            if (!float.IsFinite(_network.PacketRate) ||
                _network.Routes.Any(route => !float.IsFinite(route.FlowRate) ||
                    !float.IsFinite(route.Capacity) || !float.IsFinite(route.Utilization)))
            {
                throw new InvalidOperationException("route solver produced a non-finite metric");
            }

            // Play on to victory within the fifteen-minute target.
            int winGuard = 0;
            bool autodeploymentRushTested = false;
            // Stops on victory, once Day passes 76, or after 8000 steps, whichever comes first.
            // Only a win passes the check below.
            while (!_network.HasWon && _network.Day <= 76 && winGuard++ < 8000)
            {
                _network.Advance(1.0);
                BuyAutodeploymentResearchForSmoke(_network);
                // The paid rush is tried at most once. It needs deployment unlocked, at least one
                // settlement without a node, and a budget that covers the rush cost.
                if (!autodeploymentRushTested &&
                    _network.AutoDeploymentUnlocked &&
                    _network.Nodes.Count < _database.Count &&
                    _network.Budget >= _network.GetAutoDeploymentRushCost())
                {
                    int previousNodeCount = _network.Nodes.Count;
                    // A successful rush must leave more nodes than before; a true return alone is
                    // not enough.
                    if (!_network.RushAutoDeployment() || _network.Nodes.Count <= previousNodeCount)
                    {
                        throw new InvalidOperationException(
                            "paid automatic growth impulse did not add nodes and lines");
                    }
                    autodeploymentRushTested = true;
                }
                // Same manual repair of the first offline route as in the fortnight loop.
                NetworkRoute? damaged = _network.Routes.FirstOrDefault(route => !route.Online);
                if (damaged is not null && _network.Budget >= _network.GetRouteRepairCost(damaged))
                {
                    _network.SelectRoute(damaged.Id);
                    _network.RepairSelectedRoute();
                }
            }
            if (!_network.HasWon)
            {
                // The message dumps the day, coverage, node and ring counts, budget, net rate,
                // validated data and the research list to show how far play got.
                throw new InvalidOperationException(
                    $"15-minute target missed: day={_network.Day} coverage={_network.Coverage:0.0}% " +
                    $"nodes={_network.OnlineNodeCount} rings={_network.RedundancyCount} " +
                    $"budget={_network.Budget} net={_network.NetFundingPerHour:0}/h " +
                    $"data={_network.Pipeline.ValidatedData:0} " +
                    $"research={string.Join(',', _network.Pipeline.Research)}");
            }
            // Victory alone is not enough; the paid rush must also have been exercised during the
            // loop.
            if (!autodeploymentRushTested)
            {
                throw new InvalidOperationException("paid automatic growth impulse was never available");
            }

            // Snapshots taken before the upgrade. Its cost is paid from validated data, not the
            // budget.
            double beforeInterval = _network.AutoDeploymentIntervalHours;
            double beforeData = _network.Pipeline.ValidatedData;
            double upgradeCost = _network.GetAutoDeploymentUpgradeCost();
            // The level must become exactly 2 and the interval must shrink. Data must drop by the
            // cost within 0.01; for example, 500 data and a cost of 120 must leave about 380.
            if (!_network.UpgradeAutoDeployment() || _network.AutoDeploymentLevel != 2 ||
                _network.AutoDeploymentIntervalHours >= beforeInterval ||
                Math.Abs(_network.Pipeline.ValidatedData - (beforeData - upgradeCost)) > 0.01)
            {
                throw new InvalidOperationException("upgradeable automatic deployment cooldown is incorrect");
            }

            // Damages one node and takes one route offline, so the bulk repair has a nonzero cost
            // and must leave no repairable item.
            InstalledNode nodeToRepair = _network.Nodes.Values.First();
            NetworkRoute routeToRepair = _network.Routes.First();
            nodeToRepair.Condition = 41f;
            routeToRepair.Online = false;
            routeToRepair.Condition = 28f;
            if (_network.GetRepairAllCost() <= 0L || !_network.RepairAllInfrastructure() ||
                _network.RepairableInfrastructureCount != 0)
            {
                throw new InvalidOperationException("bulk infrastructure repair failed");
            }

            // Grade is the sum of all node and route levels. It is only checked when the network
            // reports an overload.
            int gradeBeforeOptimization = _network.Nodes.Values.Sum(node => node.Level) +
                _network.Routes.Sum(route => route.Level);
            if (_network.HasNetworkOverload)
            {
                if (!_network.OptimizeNetworkOverloads() ||
                    _network.Nodes.Values.Sum(node => node.Level) + _network.Routes.Sum(route => route.Level) <=
                        gradeBeforeOptimization)
                {
                    throw new InvalidOperationException("one-click overload optimization failed");
                }
            }

            // Chooses, among nodes with at least one attached route, the one with the fewest
            // attachments. First throws if no node has a route.
            int removable = _network.Nodes.Keys
                .Where(index => _network.Routes.Any(route => route.FromIndex == index || route.ToIndex == index))
                .OrderBy(index => _network.Routes.Count(route => route.FromIndex == index || route.ToIndex == index))
                .First();
            _network.SelectSettlement(removable);
            long refund = _network.GetNodeRemovalRefund(removable);
            int nodeCount = _network.Nodes.Count;
            int routeCountBefore = _network.Routes.Count;
            int attached = _network.Routes.Count(route => route.FromIndex == removable || route.ToIndex == removable);
            long budgetBefore = _network.Budget;
            // Removal must drop exactly one node and every route touching it, and add the quoted
            // refund to the budget. For example, 3 attached routes out of 40 must leave 37, and a
            // refund of 500 on a budget of 1000 must give 1500.
            if (refund <= 0L || !_network.RemoveSelectedNode() || _network.Nodes.Count != nodeCount - 1 ||
                _network.Routes.Count != routeCountBefore - attached || _network.Budget != budgetBefore + refund)
            {
                throw new InvalidOperationException(
                    $"node decommissioning mismatch: refund={refund} " +
                    $"nodes={nodeCount}->{_network.Nodes.Count} " +
                    $"routes={routeCountBefore}->{_network.Routes.Count} expected-={attached} " +
                    $"budget={budgetBefore}->{_network.Budget}");
            }

            // Single summary line. The autostage and autonode figures are gains since the
            // fortnight baselines.
            GD.Print(
                $"[route-smoke] PASS nodes={_network.Nodes.Count} routes={_network.Routes.Count} " +
                $"settlements={_network.ConnectedSettlementCount}/{_database.Count} " +
                $"redundancy={_network.RedundancyCount} packet-rate={_network.PacketRate:0.0} " +
                $"max-util={_network.MaximumRouteUtilization:0.000} " +
                $"opening-util={openingPressure:0.000} two-week-util={twoWeekPressure:0.000} " +
                $"autostage=+{_network.Pipeline.Stages.Sum(stage => stage.Level) - packetGradeBefore} " +
                $"autonode=+{_network.Nodes.Values.Sum(node => node.Level - 1) - nodeUpgradeGradeBefore} " +
                $"net={_network.NetFundingPerHour:0}/h victory-day={_network.VictoryDay} " +
                $"paid-growth=ok " +
                $"spillover={spilloverPrimaryRate:0.0}->{spilloverBackupRate:0.0}");
            return 0;
        }
        catch (Exception error)
        {
            // Only the exception message is logged, prefixed so the failing scenario is
            // identifiable.
            GD.PushError($"[route-smoke] FAIL: {error.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Uses a fresh NetworkSimulation rather than _network, so the route smoke's state is neither
    /// read nor altered.
    /// </summary>
    private int RunDefenseSmoke()
    {
        // A GUID in the file name keeps runs from colliding. The .bak and .tmp siblings are listed
        // so the finally block can delete them too.
        string savePath = Path.Combine(
            Path.GetTempPath(), $"anonymous_net_smoke_{Guid.NewGuid():N}.json");
        string backupPath = savePath + ".bak";
        string temporaryPath = savePath + ".tmp";
        try
        {
            var simulation = new NetworkSimulation(_database, savePath)
            {
                DefenseEnabled = true,
            };
            // The opening must complete before an exercise can be started on this simulation.
            CompleteOpeningForSmoke(simulation);
            if (!simulation.StartDefenseExercise() ||
                simulation.Defense.Incident is not { Phase: DefenseIncidentPhase.Active } incident)
            {
                throw new InvalidOperationException("defense exercise did not start");
            }

            // Collects up to two distinct settlements joined to the incident origin by a route.
            // One becomes protected, and the other serves as the unprotected control.
            int origin = incident.OriginIndex;
            int[] neighbours = simulation.Routes
                .Where(route => route.FromIndex == origin || route.ToIndex == origin)
                .Select(route => route.FromIndex == origin ? route.ToIndex : route.FromIndex)
                .Distinct().Take(2).ToArray();
            if (neighbours.Length < 2)
            {
                throw new InvalidOperationException("defense fixture has no two-way ring around origin");
            }

            int protectedNeighbour = neighbours[0];
            int controlNeighbour = neighbours[1];
            if (!simulation.Defense.ProtectNode(protectedNeighbour))
            {
                throw new InvalidOperationException("fixture protection could not be installed");
            }
            // Isolate propagation from normal daily route wear/storm damage;
            // recovery later exercises the separate repair and service flow.
            foreach (NetworkRoute route in simulation.Routes)
            {
                // Resets every route to the same flow, capacity, utilization, full condition and
                // online state, so the two neighbours differ only by protection.
                route.FlowRate = 1000f;
                route.Capacity = 2000f;
                route.Utilization = 0.5f;
                route.Condition = 100f;
                route.Online = true;
            }
            for (int i = 0; i < 12; i++)
            {
                // Twelve quarter-steps, counted the same way the PASS line converts analysis steps
                // to hours.
                simulation.Defense.Advance(0.25, true, simulation.Nodes,
                    simulation.Routes, _database, 0, simulation.PacketRate);
            }
            // A neighbour without a defense state counts as zero exposure.
            float protectedExposure =
                simulation.Defense.GetNodeState(protectedNeighbour)?.Compromise ?? 0f;
            float controlExposure =
                simulation.Defense.GetNodeState(controlNeighbour)?.Compromise ?? 0f;
            // The control must reach 0.5 or more, and the protected node must stay below 62% of
            // it. For example, control 0.80 requires protected below 0.496.
            if (controlExposure < 0.5f || protectedExposure >= controlExposure * 0.62f)
            {
                throw new InvalidOperationException(
                    $"protection did not reduce exposure: {protectedExposure:0.00} vs {controlExposure:0.00}");
            }

            // Sandboxing, isolation and recovery below all act on this selected origin.
            simulation.SelectSettlement(origin);
            float clean = simulation.PacketRate;
            if (!simulation.SandboxSelectedNode() ||
                simulation.Defense.GetNodeState(origin)?.Sandboxed != true)
            {
                throw new InvalidOperationException("compromised origin could not enter the sandbox");
            }
            float sandboxed = simulation.PacketRate;
            // The sandboxed rate must be positive and strictly below the pre-sandbox rate.
            if (sandboxed <= 0f || sandboxed >= clean)
            {
                throw new InvalidOperationException("sandbox did not preserve a reduced but usable flow");
            }

            // Advances in quarter-steps with 1 as the fifth argument, where the other loops pass
            // 0, until analysis reaches 100 or 240 steps have run.
            int analysisGuard = 0;
            while (simulation.Defense.AnalysisProgress < 100f && analysisGuard++ < 240)
            {
                simulation.Defense.Advance(0.25, true, simulation.Nodes,
                    simulation.Routes, _database, 1, simulation.PacketRate);
            }
            if (analysisGuard >= 240 || !simulation.Defense.SignatureReady)
            {
                throw new InvalidOperationException(
                    $"sandbox analysis did not complete: {simulation.Defense.AnalysisProgress:0.0}%");
            }

            float beforeIsolation = simulation.PacketRate;
            // Isolation must clear the sandbox flag and remove every active link touching the
            // origin.
            if (!simulation.IsolateSelectedNode() || !simulation.Defense.IsIsolated(origin) ||
                simulation.Defense.GetNodeState(origin)?.Sandboxed == true ||
                simulation.ActiveLinks.Any(link => link.FromIndex == origin || link.ToIndex == origin))
            {
                throw new InvalidOperationException("isolated origin remained in the operational graph");
            }
            float isolated = simulation.PacketRate;
            // As with the sandbox, the flow must fall but stay positive.
            if (isolated <= 0f || isolated >= beforeIsolation)
            {
                throw new InvalidOperationException("isolation did not create a visible but survivable flow consequence");
            }

            // Clear stochastic alerts, then prove isolation prevents a new
            // infection from crossing the incident boundary.
            foreach (DefenseNodeState state in simulation.Defense.Nodes.Values
                         .Where(value => value.SettlementIndex != origin))
            {
                // Zeroing every non-origin state means any compromise of 0.5 or more after the
                // sixteen steps can only have come from the isolated origin.
                state.Compromise = 0f;
                state.AlertStage = 0;
            }
            for (int i = 0; i < 16; i++)
            {
                simulation.Defense.Advance(0.25, true, simulation.Nodes, simulation.Routes,
                    _database, 0, simulation.PacketRate);
            }
            if (simulation.Defense.Nodes.Values.Any(state =>
                    state.SettlementIndex != origin && state.Compromise >= 0.5f))
            {
                throw new InvalidOperationException("infection escaped through an isolated node");
            }
            // Deploying must mark the incident and leave exactly one signature in the library.
            if (!simulation.DeployDefenseSignature() ||
                simulation.Defense.Incident?.SignatureDeployed != true ||
                simulation.Defense.SignatureLibrary != 1)
            {
                throw new InvalidOperationException("completed analysis did not deploy a persistent signature");
            }
            if (!simulation.BeginSelectedRecovery())
            {
                throw new InvalidOperationException("recovery could not be started");
            }
            // Writes to savePath. Both loads below read this same file.
            simulation.Save();

            // The first load checks that normal mode clears legacy defense
            // state from a v7 save; the second verifies it round-trips.
            var normal = new NetworkSimulation(_database, savePath);
            if (!normal.Load())
            {
                throw new InvalidOperationException("normal mode rejected a v7 save with legacy defense state");
            }
            // In normal mode, no incident, compromise, isolation, protection, sandbox or recovery
            // may survive the load.
            if (normal.Defense.HasActiveIncident ||
                normal.Defense.CompromisedCount != 0 || normal.Defense.IsolatedCount != 0 ||
                normal.Defense.Nodes.Values.Any(state =>
                    state.Protected || state.Sandboxed || state.IsRecovering || state.Compromise > 0f))
            {
                throw new InvalidOperationException("normal mode did not clear legacy infection and isolation state");
            }

            var defensive = new NetworkSimulation(_database, savePath)
            {
                DefenseEnabled = true,
            };
            if (!defensive.Load())
            {
                throw new InvalidOperationException("active defense save was rejected");
            }
            // A missing origin state aborts with its own message instead of a null dereference.
            DefenseNodeState originState = defensive.Defense.GetNodeState(origin) ??
                throw new InvalidOperationException("defense node was not restored");
            // The defense-enabled load must restore the isolated and recovering origin, the active
            // incident, the protected neighbour and the deployed signature.
            if (!originState.Isolated || !originState.IsRecovering ||
                defensive.Defense.Incident is not { Phase: DefenseIncidentPhase.Active } ||
                defensive.Defense.GetNodeState(protectedNeighbour)?.Protected != true ||
                defensive.Defense.Incident?.SignatureDeployed != true ||
                defensive.Defense.SignatureLibrary != 1)
            {
                throw new InvalidOperationException(
                    "defense v7 round-trip lost protection, isolation, recovery or incident");
            }
            if (defensive.Defense.Nodes.Values.Any(state =>
                    state.SettlementIndex != origin && state.Compromise >= 0.5f))
            {
                // Diagnostic list of each node's index, compromise and isolation flag.
                string offenders = string.Join(",", defensive.Defense.Nodes.Values
                    .Select(state => $"{state.SettlementIndex}:{state.Compromise:0.00}/{state.Isolated}"));
                throw new InvalidOperationException("defense save restored unexpected infection: " + offenders);
            }

            // Advancing whole days proves the fixed-step recovery progresses
            // rather than stalling.
            defensive.SelectSettlement(origin);
            int recoveryGuard = 0;
            // Runs up to 160 Advance(1.0) calls while recovery continues. The origin must end
            // below 0.5 compromise, and the incident must end contained.
            while (originState.IsRecovering && recoveryGuard++ < 160)
            {
                defensive.Advance(1.0);
            }
            if (recoveryGuard >= 160 || originState.Compromise >= 0.5f ||
                defensive.Defense.Incident?.Phase != DefenseIncidentPhase.Contained)
            {
                string states = string.Join(",", defensive.Defense.Nodes.Values.Select(state =>
                    $"{state.SettlementIndex}:{state.Compromise:0.00}/{state.Isolated}/{state.RecoveryHours:0.00}"));
                throw new InvalidOperationException(
                    $"fixed-step recovery did not contain the incident: guard={recoveryGuard} " +
                    $"recovery={originState.RecoveryHours:0.00} compromise={originState.Compromise:0.00} " +
                    $"phase={defensive.Defense.Incident?.Phase} infected={defensive.Defense.CompromisedCount} " +
                    $"states={states}");
            }
            // Returning the node must make it operational again and restore at least 55% of the
            // pre-sandbox flow. For example, clean 200 requires at least 110.
            if (!defensive.ReturnSelectedNodeToService() || !defensive.IsNodeOperational(origin) ||
                defensive.PacketRate < clean * 0.55f)
            {
                throw new InvalidOperationException("clean node did not return to the ring");
            }

            // A second exercise is started after zeroing all compromise. One quarter-step must
            // leave the budget exactly unchanged.
            long budget = defensive.Budget;
            if (!defensive.StartDefenseExercise())
            {
                throw new InvalidOperationException("repeat exercise did not start");
            }
            foreach (DefenseNodeState state in defensive.Defense.Nodes.Values)
            {
                state.Compromise = 0f;
                state.AlertStage = 0;
            }
            defensive.Defense.Advance(0.25, true, defensive.Nodes, defensive.Routes,
                _database, 0, defensive.PacketRate);
            if (defensive.Budget != budget)
            {
                throw new InvalidOperationException("repeat manual exercise incorrectly granted money");
            }

            // The analysis time is printed as guard steps times 0.25 hours.
            GD.Print(
                $"[defense-smoke] PASS incident={incident.Codename} " +
                $"exposure={protectedExposure:0.00}<{controlExposure:0.00} " +
                $"flow={clean:0.0}->{sandboxed:0.0}->{isolated:0.0} " +
                $"analysis=100%/{analysisGuard * 0.25f:0.0}h library={defensive.Defense.SignatureLibrary} " +
                $"contained={defensive.Defense.ContainedIncidents} peaceful-mode=ok save=v7/defense-v2");
            return 0;
        }
        catch (Exception error)
        {
            GD.PushError($"[defense-smoke] FAIL: {error.Message}");
            return 1;
        }
        finally
        {
            // Runs on pass or failure, deleting whichever of the three temporary files exist.
            foreach (string path in new[] { savePath, backupPath, temporaryPath })
            {
                if (File.Exists(path)) File.Delete(path);
            }
        }
    }
}
