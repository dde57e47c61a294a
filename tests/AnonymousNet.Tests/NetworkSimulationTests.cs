/*
 * Tests NetworkSimulation directly, without the scene: the new game state, refused commissioning
 * steps, the expansion frontier, refusals for lack of budget, route closure and repair, and save
 * and load with backup and version checks. Each test gets its own temporary folder, deleted in
 * Dispose, and a fresh GeoDatabase, so saves and renames do not cross tests. Commission alternates
 * allowed steps with time advances, and TwoNodes builds on it to reach a commissioned two-node
 * network.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AnonymousNet;
using Xunit;

namespace AnonymousNet.Tests;

// The network rules and refusals (issue 5), with the shipped settlement data and a temporary save file.
// NetworkSimulation exposes no seed: these tests stay clear of its random events (no rings, no day 3).
public sealed class NetworkSimulationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("anonymous-net-tests-").FullName;
    private string SavePath => Path.Combine(_dir, "save.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static GeoDatabase Db()
    {
        var db = new GeoDatabase();
        db.Load();
        return db;
    }

    private NetworkSimulation NewGame() => new(Db(), SavePath);

    /// <summary>
    /// Assert.Single returns the only node key and fails if a new game does not hold exactly one
    /// node.
    /// </summary>
    private static int Pilot(NetworkSimulation sim) => Assert.Single(sim.Nodes.Keys);

    private static void Commission(NetworkSimulation sim)
    {
        // At most 5000 rounds. Each runs a step when one is allowed, otherwise advances by 1.5,
        // and every step that runs must succeed.
        for (int frame = 0; frame < 5_000 && !sim.IsCommissioned; frame++)
            if (sim.CanRunCommissioningStep) Assert.True(sim.RunCommissioningStep());
            else sim.Advance(1.5);
        Assert.True(sim.IsCommissioned);
    }

    // Commissioned, with the pilot's nearest tree neighbour connected: two nodes and their feeder route.
    private (NetworkSimulation Sim, NetworkRoute Route) TwoNodes(Action<NetworkSimulation>? beforeConnecting = null)
    {
        var sim = NewGame();
        // The pilot's parent in the settlement tree is read before commissioning; it is the node
        // that gets connected.
        int neighbour = sim.Database.GetParentIndex(Pilot(sim));
        Commission(sim);
        beforeConnecting?.Invoke(sim);
        sim.SelectSettlement(neighbour);
        Assert.True(sim.ConnectSelected());
        return (sim, Assert.Single(sim.Routes));
    }

    [Fact]
    public void NewGameIsAOneNodeColdStartAtMuhosranskWithSpeedCappedUntilCommissioning()
    {
        var sim = NewGame();
        var pilot = sim.Database.Settlements[Pilot(sim)];
        Assert.Equal(("Мухосранск", 2222), (pilot.Name, pilot.Population));
        Assert.Empty(sim.Routes);
        Assert.Equal(67, sim.Budget);

        // Speed 8 is clamped to 1 until commissioning is done.
        sim.SetSpeed(8);
        Assert.Equal(1, sim.Speed);
        for (int frame = 0; frame < 20; frame++) sim.Advance(1.5);
        Assert.Equal(67, sim.Budget); // no funding and no intake before the calibration
        Assert.Equal(0, sim.Pipeline.LifetimeSignals);

        Commission(sim);
        (long delivered, float rate) = (sim.DeliveredPackets, sim.PacketRate);
        sim.Advance(1.0); // a quarter of a game hour at ×1
        // A quarter hour at the current rate, within 10%: for example, a rate of 40 allows 9 to 11
        // packets.
        Assert.InRange(sim.DeliveredPackets - delivered, rate * 0.25 * 0.9, rate * 0.25 * 1.1);
        sim.SetSpeed(3);
        Assert.Equal(3, sim.Speed);
    }

    [Fact]
    public void CommissioningStepIsRefusedWhileTheTestSampleIsInTransit()
    {
        var sim = NewGame();
        Assert.True(sim.RunCommissioningStep());
        string? notice = null;
        sim.NoticeRaised += (title, _) => notice = title;

        // A second step at once is refused while the sample is in transit. The step stays at 1 and
        // the notice title says why.
        Assert.False(sim.RunCommissioningStep());
        Assert.Equal(1, sim.CommissioningStep);
        Assert.Equal("Тест ещё в пути", notice);

        // Time passes until the next step is allowed, by which point at least two signals have
        // been verified.
        for (int frame = 0; frame < 2_000 && !sim.CanRunCommissioningStep; frame++) sim.Advance(1.5);
        Assert.True(sim.Pipeline.LifetimeVerified >= 2);
        Assert.True(sim.RunCommissioningStep());
        Assert.Equal(2, sim.CommissioningStep);
    }

    [Fact]
    public void ConnectingASettlementOffTheExpansionFrontierIsRefused()
    {
        var sim = NewGame();
        int neighbour = sim.Database.GetParentIndex(Pilot(sim));
        Commission(sim);
        long budget = sim.Budget;
        int far = Enumerable.Range(0, sim.Database.Count) // the cheapest settlement off the frontier: only the frontier refuses it
            .Where(index => !sim.IsConnected(index) && !sim.IsOnExpansionFrontier(index)).MinBy(sim.GetConnectionCost);
        // The cost fits the budget, so the refusal can come only from the frontier rule.
        Assert.True(sim.GetConnectionCost(far) <= budget);
        sim.SelectSettlement(far);
        Assert.False(sim.ConnectSelected());
        Assert.Equal((1, budget), (sim.Nodes.Count, sim.Budget));

        sim.SelectSettlement(neighbour);
        Assert.True(sim.ConnectSelected());
        Assert.True(sim.IsConnected(neighbour));
    }

    [Fact]
    public void RouteAndNodeUpgradesAreRefusedWithoutBudget()
    {
        var (sim, route) = TwoNodes();
        long budget = sim.Budget;
        // Both costs exceed the budget, so both upgrades must be refused with nothing spent.
        Assert.True(budget < sim.GetRouteUpgradeCost(route));
        Assert.True(budget < sim.GetNodeUpgradeCost(sim.GetNode(route.FromIndex)!));

        sim.SelectRoute(route.Id);
        Assert.False(sim.UpgradeSelectedRoute());
        sim.SelectSettlement(route.FromIndex);
        Assert.False(sim.UpgradeSelectedNode());

        Assert.Equal((budget, 1, 1), (sim.Budget, route.Level, sim.GetNode(route.FromIndex)!.Level));
    }

    [Fact]
    public void AClosedRouteLeavesTheActiveGraphAndRepairBringsItBack()
    {
        var (sim, route) = TwoNodes();
        Assert.Contains(sim.ActiveLinks, link => link.RouteId == route.Id);
        float uptime = sim.Uptime;

        route.Online = false; // as a failure event closes it
        route.Condition = 40f;
        // A short advance lets the simulation rebuild its active links and uptime from the closed
        // route.
        sim.Advance(0.2);
        Assert.DoesNotContain(sim.ActiveLinks, link => link.RouteId == route.Id);
        Assert.True(sim.Uptime < uptime); // the cut-off node no longer counts

        sim.SelectRoute(route.Id);
        Assert.True(sim.RepairSelectedRoute());
        Assert.Contains(sim.ActiveLinks, link => link.RouteId == route.Id);
        Assert.True(sim.IsRouteOperational(route));
    }

    [Fact]
    public void SaveThenLoadRestoresRoutesSelectionObjectivesAndCustomNames()
    {
        var (sim, route) = TwoNodes(s => Assert.True(s.BuyPipelineStage(PipelineStageKind.Intake))); // onboarding moves on
        sim.SelectRoute(route.Id);
        Assert.True(sim.RenameSettlement(route.ToIndex, "Новоанонск")); // saves

        // A new simulation with a fresh database, so the custom name can only come from the save
        // file.
        var loaded = new NetworkSimulation(Db(), SavePath);
        Assert.True(loaded.Load());

        string Routes(NetworkSimulation s) => string.Join(";", s.Routes.Select(r => (r.Id, r.FromIndex, r.ToIndex, r.Level, r.Online, r.Condition)));
        Assert.Equal(Routes(sim), Routes(loaded));
        Assert.Equal((sim.SelectedIndex, route.Id), (loaded.SelectedIndex, loaded.SelectedRouteId));
        // At least onboarding step 2, so the objective state compared after loading is not the
        // starting one.
        Assert.True(sim.OnboardingStep >= 2);
        Assert.Equal((sim.OnboardingStep, sim.CompletedObjectives, sim.CurrentObjective), (loaded.OnboardingStep, loaded.CompletedObjectives, loaded.CurrentObjective));
        Assert.Equal("Новоанонск", loaded.Database.Settlements[route.ToIndex].Name);
        Assert.Equal(sim.Budget, loaded.Budget);
    }

    [Fact]
    public void ADamagedSaveFallsBackToItsBackup()
    {
        var sim = NewGame();
        int pilot = Pilot(sim);
        Assert.True(sim.RenameSettlement(pilot, "Резервный")); // first save
        Assert.True(sim.RenameSettlement(pilot, "Основной"));  // second save; the first becomes .bak
        // Truncated JSON makes the main save unreadable, so loading must fall back to the backup
        // holding the first rename.
        File.WriteAllText(SavePath, "{\"Version\": 8, \"Day\": ");

        var loaded = new NetworkSimulation(Db(), SavePath);
        Assert.True(loaded.Load());
        Assert.Equal("Резервный", loaded.Database.Settlements[pilot].Name);
    }

    [Fact]
    public void ASaveOfAVersionOutside2To8IsRejected()
    {
        var sim = NewGame();
        sim.Save();
        string json = File.ReadAllText(SavePath);
        // The save is written compactly and starts with version 8.
        Assert.StartsWith("{\"Version\":8,", json);

        foreach (var (version, accepted) in new[] { (1, false), (2, true), (9, false) })
        {
            // The anchored regex swaps only the leading version. Version 1 and version 9 must be
            // rejected and version 2 accepted.
            File.WriteAllText(SavePath, Regex.Replace(json, "^\\{\"Version\":8,", $"{{\"Version\":{version},"));
            var loaded = new NetworkSimulation(Db(), SavePath);
            Assert.True(accepted == loaded.Load(), $"version {version}");
        }
    }
}
