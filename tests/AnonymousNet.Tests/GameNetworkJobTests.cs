/*
 * Plays the network side of the game through GameRoot's buttons: commissioning, pipeline upgrades
 * and automation, flow rules, mandate and audit, node growth, and route and node work. Tests reach
 * their starting state with public NetworkSimulation calls, through Grow or loops of one-hour
 * advances. They then press the button under test by its label prefix and assert on the
 * simulation. AwaitPress keeps passing frames, and optionally hours, so a press does not fail just
 * because funds or a step are still pending.
 */
using System.Linq;
using Godot;
using Xunit;

namespace AnonymousNet.Tests;

/// <summary>Jobs 10-18 of issue 7: commissioning, the pipeline and the network, played through GameRoot's buttons.</summary>
[Collection("Game")]
public class GameNetworkJobTests
{
    [Fact]
    public void CommissioningRunsThreeStepsThenUnlocksSpeedThree()
    {
        using var game = new GameHarness().NewGame();
        var network = game.Network;
        Assert.True(game.Buttons("×3").Single().Disabled);
        var steps = new[] { "КАЛИБРОВАТЬ ПРИЁМНИК", "ПРОВЕРИТЬ ТЕСТОВЫЙ МАРШРУТ", "ПЕРЕДАТЬ РАСПИСАНИЕ АВТОМАТИКЕ" };
        for (var step = 0; step < steps.Length; step++)
        {
            // With advance off, only frames pass between steps, and those alone must make each
            // next commissioning step available.
            AwaitPress(game, steps[step], advance: false);
            // Each press raises CommissioningStep by exactly one: 1, 2, then 3.
            Assert.Equal(step + 1, network.CommissioningStep);
        }
        Assert.True(network.IsCommissioned);
        game.PressStarting("×3");
        Assert.Equal(3, network.Speed);
    }

    [Fact]
    public void WideningTheBottleneckCompletesOnboardingStepOne()
    {
        using var game = new GameHarness().NewGame().Commission();
        var network = game.Network;
        AwaitPress(game, "УВЕЛИЧИТЬ МОЩНОСТЬ");
        // A level sum of 1 over all stages shows that exactly one stage was widened by this single
        // press.
        Assert.Equal(1, network.Pipeline.Stages.Sum(stage => stage.Level));
        Assert.Equal(1, network.OnboardingStep);
    }

    [Fact]
    public void AutomatingAStageRaisesItsTier()
    {
        using var game = new GameHarness().NewGame().Commission();
        var network = game.Network;
        // With one node, Grow only buys the bottleneck stage, which is enough for an automation
        // button to appear.
        Grow(network, 1);
        game.Step(10);
        // The "A1 · " prefix picks the first automation button in the flow panel.
        AwaitPress(game, "A1 · ");
        Assert.Equal(1, network.Pipeline.Stages.Sum(stage => stage.AutomationTier));
    }

    [Fact]
    public void FlowRuleButtonsSetPolicyAndQueueDiscipline()
    {
        using var game = new GameHarness().NewGame().CompleteOpening();
        var pipeline = game.Network.Pipeline;
        // The "Осторожная" button maps to PolicyProfile.Precise, and "Пакетная" maps to
        // QueueDiscipline.Batch.
        game.PressStarting("Осторожная");
        Assert.Equal(PolicyProfile.Precise, pipeline.Policy);
        game.PressStarting("Пакетная");
        Assert.Equal(QueueDiscipline.Batch, pipeline.Discipline);
    }

    [Fact]
    public void MandateAdvancesAndTheStandardsAuditResetsThePipeline()
    {
        using var game = new GameHarness().NewGame().CompleteOpening();
        var network = game.Network;
        // Up to 20,000 hours pass until the mandate can grow. The frame steps afterwards let the
        // button appear.
        for (var hour = 0; hour < 20_000 && !network.CanAdvanceMandate; hour++) network.Advance(1.0);
        game.Step(10);
        var budget = network.Budget;
        game.PressStarting("РАСШИРИТЬ МАСШТАБ");
        Assert.Equal(1, network.Pipeline.MandateLevel);
        // Growing the mandate adds at least 280,000 to the budget.
        Assert.True(network.Budget >= budget + 280_000);

        // The pipeline save is edited to mandate 3, 600,000 verified, quality 0.9 and empty
        // queues, then imported into the live pipeline. The audit button relies on this state.
        var save = network.Pipeline.ExportSave();
        save.MandateLevel = 3;
        save.RevisionVerified = 600_000;
        foreach (var stage in save.Stages) { stage.Quality = 0.9; stage.Queue = 0; }
        network.Pipeline.ImportSave(save);
        game.PressStarting("РОСТ");
        game.PressStarting("Принять новую редакцию");
        Assert.True(network.Pipeline.Standards >= 1);
        // Accepting the audit raises Standards and resets the mandate to 0.
        Assert.Equal(0, network.Pipeline.MandateLevel);
    }

    [Fact]
    public void GrowingAFrontierSettlementConnectsIt()
    {
        using var game = new GameHarness().NewGame().Commission();
        var network = game.Network;
        Grow(network, 1);
        var target = network.GetSuggestedExpansionIndices(1)[0];
        // The first suggested expansion and the node it would attach to. Growing it must create a
        // route between the two.
        var parent = network.GetExpansionParentIndex(target);
        network.SelectSettlement(target);
        game.PressStarting("СЕТЬ");
        AwaitPress(game, "Вырастить узел");
        Assert.True(network.Nodes.ContainsKey(target));
        Assert.True(network.HasRouteBetween(target, parent));
    }

    [Fact]
    public void RouteUpgradesAndRepairsIncludingTheFreeEmergencyRestore()
    {
        using var game = new GameHarness().NewGame().Commission();
        var network = game.Network;
        Grow(network, 2);
        var route = network.Routes.Single();
        network.SelectRoute(route.Id);
        game.PressStarting("СЕТЬ");
        // The route is forced offline at condition 0. Pipeline upgrades, cheapest first, then
        // spend the budget below the repair cost, so only the free emergency restore can reopen
        // it. Each purchase must succeed.
        route.Online = false;
        route.Condition = 0f;
        while (network.Budget >= network.GetRouteRepairCost(route))
            Assert.True(network.BuyPipelineStage(network.Pipeline.Stages.MinBy(stage => network.Pipeline.GetStageUpgradeCost(stage.Kind))!.Kind));
        var budget = network.Budget;
        // The emergency restore reopens the route at condition 25 without lowering the budget.
        AwaitPress(game, "Аварийно открыть ход", advance: false);
        Assert.True(route.Online);
        Assert.Equal(25f, route.Condition);
        Assert.True(network.Budget >= budget);

        AwaitPress(game, "Увеличить мощность сети до уровня 2");
        Assert.Equal(2, route.Level);
        AwaitPress(game, "Отправить ремонтную бригаду");
        Assert.Equal(100f, route.Condition);
    }

    [Fact]
    public void PlannedRouteClosesTheFirstRingAndAPlanCanBeCancelled()
    {
        using var game = new GameHarness().NewGame().Commission();
        var network = game.Network;
        Grow(network, 3);
        // Three nodes joined by two tree routes leave one pair unlinked. Building that line closes
        // the first ring, which the redundancy count and onboarding completion then show.
        var (from, to) = MissingPair(network);
        network.SelectSettlement(from);
        game.PressStarting("СЕТЬ");
        game.PressStarting("Проложить новую линию отсюда");
        // Planning a line anchors it at the selected node, and cancelling resets the anchor to -1.
        Assert.Equal(from, network.RouteAnchorIndex);
        game.PressStarting("Отменить проект");
        Assert.Equal(-1, network.RouteAnchorIndex);

        game.PressStarting("Проложить новую линию отсюда");
        network.SelectSettlement(to);
        game.Step(10);
        AwaitPress(game, "ПОСТРОИТЬ СЕТЕВУЮ ЛИНИЮ");
        Assert.True(network.HasRouteBetween(from, to));
        Assert.True(network.RedundancyCount >= 1);
        Assert.True(network.OnboardingComplete);
    }

    [Fact]
    public void NodeUpgradesRelayCacheRepairAndTwoPressDecommission()
    {
        using var game = new GameHarness().NewGame().Commission();
        var network = game.Network;
        Grow(network, 3);
        // A node with exactly one route is a leaf, so removing it later cannot cut any other node
        // off.
        var index = network.Nodes.Keys.First(key => network.Routes.Count(r => r.FromIndex == key || r.ToIndex == key) == 1);
        var node = network.Nodes[index];
        network.SelectSettlement(index);
        game.PressStarting("СЕТЬ");
        AwaitPress(game, "Расширить канал до ур.2");
        Assert.Equal(2, node.Level);
        AwaitPress(game, "Установить региональный коллектор");
        Assert.True(node.Relay);
        AwaitPress(game, "Установить кэш измерений");
        Assert.True(node.EdgeCache);
        node.Condition = 60f;
        AwaitPress(game, "Ремонтировать узел");
        Assert.Equal(100f, node.Condition);

        game.Key(Key.Space);
        // The first press only arms the removal; the node stays until the confirm button is
        // pressed.
        game.PressStarting("Снять узел");
        Assert.True(network.Nodes.ContainsKey(index));
        var budget = network.Budget;
        var refund = network.GetNodeRemovalRefund(index);
        game.PressStarting("ПОДТВЕРДИТЬ ДЕМОНТАЖ");
        Assert.False(network.Nodes.ContainsKey(index));
        Assert.True(network.Budget >= budget + refund);
    }

    /// <summary>The opening's own steps (jobs 11, 15, 16) through public calls, up to <paramref name="nodes"/> nodes.</summary>
    private static void Grow(NetworkSimulation network, int nodes)
    {
        // At onboarding step 0, hours pass until the bottleneck stage is affordable and bought.
        if (network.OnboardingStep == 0)
            while (!network.BuyPipelineStage(network.Pipeline.Bottleneck.Kind)) network.Advance(1.0);
        while (network.Nodes.Count < nodes)
        {
            // At onboarding step 2, the first route is upgraded, waiting hours for funds, before
            // the next settlement is connected.
            if (network.OnboardingStep == 2)
            {
                network.SelectRoute(network.Routes[0].Id);
                while (!network.UpgradeSelectedRoute()) network.Advance(1.0);
            }
            // The cheapest suggested expansion is selected and connected, with hours passing until
            // ConnectSelected succeeds.
            network.SelectSettlement(network.GetSuggestedExpansionIndices().OrderBy(network.GetConnectionCost).First());
            while (!network.ConnectSelected()) network.Advance(1.0);
        }
    }

    private static (int From, int To) MissingPair(NetworkSimulation network)
    {
        var nodes = network.Nodes.Keys.ToArray();
        // Every node pair without a route, with from < to, sorted by fiber mainline build cost.
        // First throws if every pair is already linked.
        return nodes.SelectMany(from => nodes.Where(to => to > from && !network.HasRouteBetween(from, to)).Select(to => (from, to)))
            .OrderBy(pair => network.GetRouteBuildCost(pair.from, pair.to, RouteKind.FiberMainline)).First();
    }

    /// <summary>Lets game time pass (frames, and hours of simulation when <paramref name="advance"/>) until the button is enabled, then presses it.</summary>
    private static void AwaitPress(GameHarness game, string prefix, bool advance = true)
    {
        // At most 1000 rounds, each of 24 simulated hours when advance is set plus 10 frames,
        // until a matching button is available.
        for (var wait = 0; wait < 1000 && game.Starting(prefix) == null; wait++)
        {
            for (var hour = 0; advance && hour < 24; hour++) game.Network.Advance(1.0);
            game.Step(10);
        }
        game.PressStarting(prefix);
    }
}
