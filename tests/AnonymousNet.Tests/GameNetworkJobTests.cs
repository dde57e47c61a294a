using System;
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
        using var game = Start();
        var network = game.Network;
        Assert.True(game.Buttons("×3").Single().Disabled);
        var steps = new[] { "КАЛИБРОВАТЬ ПРИЁМНИК", "ПРОВЕРИТЬ ТЕСТОВЫЙ МАРШРУТ", "ПЕРЕДАТЬ РАСПИСАНИЕ АВТОМАТИКЕ" };
        for (var step = 0; step < steps.Length; step++)
        {
            AwaitPress(game, steps[step], advance: false);
            Assert.Equal(step + 1, network.CommissioningStep);
        }
        Assert.True(network.IsCommissioned);
        PressStart(game, "×3");
        Assert.Equal(3, network.Speed);
    }

    [Fact]
    public void WideningTheBottleneckCompletesOnboardingStepOne()
    {
        using var game = Commissioned();
        var network = game.Network;
        AwaitPress(game, "УВЕЛИЧИТЬ МОЩНОСТЬ");
        Assert.Equal(1, network.Pipeline.Stages.Sum(stage => stage.Level));
        Assert.Equal(1, network.OnboardingStep);
    }

    [Fact]
    public void AutomatingAStageRaisesItsTier()
    {
        using var game = Commissioned();
        var network = game.Network;
        Grow(network, 1);
        game.Step(10);
        AwaitPress(game, "A1 · ");
        Assert.Equal(1, network.Pipeline.Stages.Sum(stage => stage.AutomationTier));
    }

    [Fact]
    public void FlowRuleButtonsSetPolicyAndQueueDiscipline()
    {
        using var game = Opened();
        var pipeline = game.Network.Pipeline;
        PressStart(game, "Осторожная");
        Assert.Equal(PolicyProfile.Precise, pipeline.Policy);
        PressStart(game, "Пакетная");
        Assert.Equal(QueueDiscipline.Batch, pipeline.Discipline);
    }

    [Fact]
    public void MandateAdvancesAndTheStandardsAuditResetsThePipeline()
    {
        using var game = Opened();
        var network = game.Network;
        for (var hour = 0; hour < 20_000 && !network.CanAdvanceMandate; hour++) network.Advance(1.0);
        game.Step(10);
        var budget = network.Budget;
        PressStart(game, "РАСШИРИТЬ МАСШТАБ");
        Assert.Equal(1, network.Pipeline.MandateLevel);
        Assert.True(network.Budget >= budget + 280_000);

        var save = network.Pipeline.ExportSave();
        save.MandateLevel = 3;
        save.RevisionVerified = 600_000;
        foreach (var stage in save.Stages) { stage.Quality = 0.9; stage.Queue = 0; }
        network.Pipeline.ImportSave(save);
        PressStart(game, "РОСТ");
        PressStart(game, "Принять новую редакцию");
        Assert.True(network.Pipeline.Standards >= 1);
        Assert.Equal(0, network.Pipeline.MandateLevel);
    }

    [Fact]
    public void GrowingAFrontierSettlementConnectsIt()
    {
        using var game = Commissioned();
        var network = game.Network;
        Grow(network, 1);
        var target = network.GetSuggestedExpansionIndices(1)[0];
        var parent = network.GetExpansionParentIndex(target);
        network.SelectSettlement(target);
        PressStart(game, "СЕТЬ");
        AwaitPress(game, "Вырастить узел");
        Assert.True(network.Nodes.ContainsKey(target));
        Assert.True(network.HasRouteBetween(target, parent));
    }

    [Fact]
    public void RouteUpgradesAndRepairsIncludingTheFreeEmergencyRestore()
    {
        using var game = Commissioned();
        var network = game.Network;
        Grow(network, 2);
        var route = network.Routes.Single();
        network.SelectRoute(route.Id);
        PressStart(game, "СЕТЬ");
        route.Online = false;
        route.Condition = 0f;
        while (network.Budget >= network.GetRouteRepairCost(route))
            Assert.True(network.BuyPipelineStage(network.Pipeline.Stages.MinBy(stage => network.Pipeline.GetStageUpgradeCost(stage.Kind))!.Kind));
        var budget = network.Budget;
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
        using var game = Commissioned();
        var network = game.Network;
        Grow(network, 3);
        var (from, to) = MissingPair(network);
        network.SelectSettlement(from);
        PressStart(game, "СЕТЬ");
        PressStart(game, "Проложить новую линию отсюда");
        Assert.Equal(from, network.RouteAnchorIndex);
        PressStart(game, "Отменить проект");
        Assert.Equal(-1, network.RouteAnchorIndex);

        PressStart(game, "Проложить новую линию отсюда");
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
        using var game = Commissioned();
        var network = game.Network;
        Grow(network, 3);
        var index = network.Nodes.Keys.First(key => network.Routes.Count(r => r.FromIndex == key || r.ToIndex == key) == 1);
        var node = network.Nodes[index];
        network.SelectSettlement(index);
        PressStart(game, "СЕТЬ");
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
        PressStart(game, "Снять узел");
        Assert.True(network.Nodes.ContainsKey(index));
        var budget = network.Budget;
        var refund = network.GetNodeRemovalRefund(index);
        PressStart(game, "ПОДТВЕРДИТЬ ДЕМОНТАЖ");
        Assert.False(network.Nodes.ContainsKey(index));
        Assert.True(network.Budget >= budget + refund);
    }

    /// <summary>New game from the start screen, through the opening intro (Space), to the drawer on ПОТОК.</summary>
    private static GameHarness Start()
    {
        var game = new GameHarness();
        PressStart(game, "НОВАЯ ИГРА");
        for (var i = 0; i < 40 && game.Field<bool>("_introActive"); i++) game.Key(Key.Space);
        Assert.False(game.Field<bool>("_introActive"));
        game.Step(10);
        return game;
    }

    /// <summary>Commissioning (job 10) through the simulation's public calls, as the game's QA runs it.</summary>
    private static GameHarness Commissioned()
    {
        var game = Start();
        var network = game.Network;
        while (!network.IsCommissioned)
            if (!network.RunCommissioningStep()) network.Advance(1.0);
        game.Step(10);
        return game;
    }

    /// <summary>The opening's own steps (jobs 11, 15, 16) through public calls, up to <paramref name="nodes"/> nodes.</summary>
    private static void Grow(NetworkSimulation network, int nodes)
    {
        if (network.OnboardingStep == 0)
            while (!network.BuyPipelineStage(network.Pipeline.Bottleneck.Kind)) network.Advance(1.0);
        while (network.Nodes.Count < nodes)
        {
            if (network.OnboardingStep == 2)
            {
                network.SelectRoute(network.Routes[0].Id);
                while (!network.UpgradeSelectedRoute()) network.Advance(1.0);
            }
            network.SelectSettlement(network.GetSuggestedExpansionIndices().OrderBy(network.GetConnectionCost).First());
            while (!network.ConnectSelected()) network.Advance(1.0);
        }
    }

    /// <summary>The finished opening (jobs 10, 11, 15-17) through public calls: three nodes and the first ring.</summary>
    private static GameHarness Opened()
    {
        var game = Commissioned();
        var network = game.Network;
        Grow(network, 3);
        var (from, to) = MissingPair(network);
        network.SelectSettlement(from);
        network.BeginRoutePlanning();
        network.SelectSettlement(to);
        while (!network.BuildPlannedRoute(RouteKind.FiberMainline)) network.Advance(1.0);
        Assert.True(network.OnboardingComplete);
        game.Step(10);
        return game;
    }

    private static (int From, int To) MissingPair(NetworkSimulation network)
    {
        var nodes = network.Nodes.Keys.ToArray();
        return nodes.SelectMany(from => nodes.Where(to => to > from && !network.HasRouteBetween(from, to)).Select(to => (from, to)))
            .OrderBy(pair => network.GetRouteBuildCost(pair.from, pair.to, RouteKind.FiberMainline)).First();
    }

    /// <summary>Presses the visible, enabled button whose text starts with <paramref name="prefix"/>, then lets the panel refresh.</summary>
    private static void PressStart(GameHarness game, string prefix)
    {
        var button = Find(game, prefix) ?? throw new InvalidOperationException($"no enabled button «{prefix}…» among: " +
                         string.Join(" | ", game.All<Button>().Where(value => value.IsVisibleInTree()).Select(value => $"{value.Text}{(value.Disabled ? " (off)" : "")}")));
        button.EmitSignal(BaseButton.SignalName.Pressed);
        game.Step(10);
    }

    /// <summary>Lets game time pass (frames, and hours of simulation when <paramref name="advance"/>) until the button is enabled, then presses it.</summary>
    private static void AwaitPress(GameHarness game, string prefix, bool advance = true)
    {
        for (var wait = 0; wait < 1000 && Find(game, prefix) == null; wait++)
        {
            for (var hour = 0; advance && hour < 24; hour++) game.Network.Advance(1.0);
            game.Step(10);
        }
        PressStart(game, prefix);
    }

    private static Button? Find(GameHarness game, string prefix) =>
        game.All<Button>().FirstOrDefault(button => button.IsVisibleInTree() && !button.Disabled &&
                                                    button.Text.Trim().StartsWith(prefix, StringComparison.Ordinal));
}
