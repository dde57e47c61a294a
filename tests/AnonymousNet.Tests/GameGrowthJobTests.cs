using System;
using System.Linq;
using System.Reflection;
using Godot;
using Xunit;

namespace AnonymousNet.Tests;

[Collection("Game")]
public class GameGrowthJobTests
{
    [Fact]
    public void RenameSavesOnButtonOrEnterIgnoresBlankCancelsAndResets()
    {
        using var game = new GameHarness("--qa-autostart");
        var settlements = game.Network.Database.Settlements;
        int pilot = game.Network.SelectedIndex;
        string original = settlements[pilot].Name;
        Tab(game, "СЕТЬ");
        game.Press("✎");
        NameField(game).Text = "Пиксельск";
        game.Press("СОХРАНИТЬ");
        Assert.Equal("Пиксельск", settlements[pilot].Name);
        game.Press("✎");
        Submit(game, "");
        Assert.Equal("Пиксельск", settlements[pilot].Name);
        Assert.DoesNotContain(game.All<LineEdit>(), field => field.IsVisibleInTree());
        game.Press("✎");
        NameField(game).Text = "Другое";
        game.Press("ОТМЕНА");
        Assert.Equal("Пиксельск", settlements[pilot].Name);
        game.Press("✎");
        game.Press("СБРОСИТЬ");
        Assert.Equal(original, settlements[pilot].Name);
        Submit(game, "Новоград");
        Assert.Equal("Новоград", settlements[pilot].Name);
    }

    [Fact]
    public void ServiceRelievesOverloadsAndRepairsAll()
    {
        using var game = new GameHarness("--qa-autostart");
        var network = game.Network;
        FinishOpening(network);
        foreach (var route in network.Routes) route.Condition = 40f;
        network.Routes[0].Online = false;
        game.Step(10);
        Assert.True(network.HasNetworkOverload);
        Tab(game, "СЕРВИС");
        int grade = network.Nodes.Values.Sum(node => node.Level) + network.Routes.Sum(route => route.Level);
        PressStarting(game, "Снять перегрузки");
        Assert.True(network.Nodes.Values.Sum(node => node.Level) + network.Routes.Sum(route => route.Level) > grade);
        long budget = network.Budget;
        PressStarting(game, "Починить всё");
        Assert.Equal(0, network.RepairableInfrastructureCount);
        Assert.True(network.Routes[0].Online);
        Assert.True(network.Budget < budget);
    }

    [Fact]
    public void GrowthTabResearchesATechAndBuysAnUpgrade()
    {
        using var game = new GameHarness("--qa-autostart");
        var network = game.Network;
        FinishOpening(network);
        Until(network, () => network.Pipeline.CanResearch(ResearchTech.ElectronicRegistry));
        Tab(game, "РОСТ");
        PressStarting(game, "Исследовать");
        Assert.True(network.Pipeline.HasResearch(ResearchTech.ElectronicRegistry));
        long budget = network.Budget;
        int levels = Enum.GetValues<NetworkUpgrade>().Sum(network.GetUpgradeLevel);
        PressStarting(game, "Улучшить");
        Assert.Equal(levels + 1, Enum.GetValues<NetworkUpgrade>().Sum(network.GetUpgradeLevel));
        Assert.True(network.Budget < budget);
    }

    [Fact]
    public void AutomaticGrowthTogglesUpgradesItsIntervalAndTakesAPaidImpulse()
    {
        using var game = new GameHarness("--qa-autostart");
        var network = game.Network;
        FinishOpening(network);
        Until(network, () => BuyGrowthResearch(network) && network.AutoDeploymentUnlocked &&
                             network.Pipeline.ValidatedData >= network.GetAutoDeploymentUpgradeCost());
        Tab(game, "ПОТОК");
        Assert.True(network.AutoExpansionEnabled);
        PressStarting(game, "Приостановить вложения");
        Assert.False(network.AutoExpansionEnabled);
        PressStarting(game, "Включить автоматические вложения");
        Assert.True(network.AutoExpansionEnabled);
        Tab(game, "РОСТ");
        double interval = network.AutoDeploymentIntervalHours;
        PressStarting(game, "Ускорить до ур. 2");
        Assert.Equal(2, network.AutoDeploymentLevel);
        Assert.True(network.AutoDeploymentIntervalHours < interval);
        int nodes = network.Nodes.Count;
        PressStarting(game, "Импульс сейчас");
        Assert.True(network.Nodes.Count > nodes);
    }

    [Fact]
    public void MoscowDialogueClosesAndVictoryMenuContinuesOrStartsANewGame()
    {
        using var game = new GameHarness();
        game.Press("НОВАЯ ИГРА");
        for (int press = 0; press < 8; press++) game.Key(Key.Enter);
        var network = game.Network;
        FinishOpening(network);
        Until(network, () => BuyGrowthResearch(network) && network.Speed == 0);
        Assert.Contains("МОСКВА ПОДКЛЮЧЕНА", game.Texts());
        game.Key(Key.Enter);
        Assert.Contains("МОСКВА ПОДКЛЮЧЕНА", game.Texts());
        game.Key(Key.Enter);
        Assert.DoesNotContain("МОСКВА ПОДКЛЮЧЕНА", game.Texts());
        Assert.Equal(8, network.Speed);
        game.Key(Key.Key2);
        Assert.Equal(1, network.Speed);
        Until(network, () => BuyGrowthResearch(network) && network.HasWon);
        game.Step(10);
        game.Key(Key.Enter);
        game.Key(Key.Enter);
        Assert.Contains("КОНЕЦ", game.Texts());
        game.Press("ПРОДОЛЖИТЬ");
        Assert.DoesNotContain("КОНЕЦ", game.Texts());
        Assert.Equal(8, network.Speed);

        game.Game.QueueFree(); // the game is started again and continues the won save
        game.Step();
        var restarted = new GameRoot();
        game.Tree.Root.AddChild(restarted);
        game.Press("ПРОДОЛЖИТЬ");
        game.Step(10);
        for (int press = 0; press < 2; press++)
            restarted._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Enter });
        game.Step();
        Assert.Contains("КОНЕЦ", game.Texts());
        game.Press("НОВАЯ ИГРА");
        var fresh = (NetworkSimulation)typeof(GameRoot).GetField("_network", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(restarted)!;
        Assert.False(fresh.HasWon);
        Assert.Single(fresh.Nodes);
    }

    [Fact]
    public void DefenceCentreContainsTheExerciseAndStartsANewOne()
    {
        using var game = new GameHarness("--qa-autostart", "--qa-defense");
        var network = game.Network;
        var defense = network.Defense;
        var node = defense.GetNodeState(network.SelectedIndex)!;
        long incident = defense.Incident!.Id;
        game.Step(10);
        PressStarting(game, "ЗАЩИТИТЬ УЗЕЛ");
        Assert.True(node.Protected);
        PressStarting(game, "ПЕСОЧНИЦА · СОХРАНИТЬ ЧАСТЬ ПОТОКА");
        Assert.True(node.Sandboxed);
        Until(network, () => defense.SignatureReady);
        game.Step(10);
        PressStarting(game, "УСИЛИТЬ ДО ПОЛНОЙ ИЗОЛЯЦИИ");
        Assert.True(node.Isolated);
        PressStarting(game, "РАЗВЕРНУТЬ КОНТРСИГНАТУРУ");
        Assert.True(defense.Incident!.SignatureDeployed);
        PressStarting(game, "НАЧАТЬ ОЧИСТКУ");
        Assert.True(node.IsRecovering);
        Until(network, () => !node.IsRecovering);
        game.Step(10);
        PressStarting(game, "ВЕРНУТЬ ЧИСТЫЙ УЗЕЛ В СЕТЬ");
        Assert.False(node.Isolated);
        Until(network, () => !defense.HasActiveIncident && defense.CompromisedCount == 0);
        game.Step(10);
        PressStarting(game, "ЗАПУСТИТЬ УЧЕНИЯ «МЕТЕЛЬ»");
        Assert.True(defense.HasActiveIncident);
        Assert.NotEqual(incident, defense.Incident!.Id);
    }

    private static void Tab(GameHarness game, string tab)
    {
        game.Step(10);
        game.Press(tab);
        game.Step(10);
    }

    /// <summary>Presses the visible enabled button whose text (a title over a detail line) starts so.</summary>
    private static void PressStarting(GameHarness game, string title)
    {
        game.All<Button>().First(button => button.IsVisibleInTree() && !button.Disabled &&
            button.Text.StartsWith(title, StringComparison.Ordinal)).EmitSignal(BaseButton.SignalName.Pressed);
        game.Step(10);
    }

    private static LineEdit NameField(GameHarness game) => game.All<LineEdit>().Single(field => field.IsVisibleInTree());

    /// <summary>Types into the rename field and presses Enter there.</summary>
    private static void Submit(GameHarness game, string text)
    {
        var field = NameField(game);
        field.Text = text;
        field.EmitSignal(LineEdit.SignalName.TextSubmitted, text);
        game.Step();
    }

    /// <summary>Lets simulated hours pass at the top speed until the condition holds.</summary>
    private static void Until(NetworkSimulation network, Func<bool> condition)
    {
        network.SetSpeed(8);
        for (int step = 0; !condition(); step++)
        {
            Assert.True(step < 20000, "the state was not reached");
            network.Advance(1.0);
        }
    }

    /// <summary>Buys the research chain to automatic deployment as it becomes affordable (job 21's path); true.</summary>
    private static bool BuyGrowthResearch(NetworkSimulation network)
    {
        foreach (var tech in new[] { ResearchTech.ElectronicRegistry, ResearchTech.LegalTemplates, ResearchTech.OperatorGateway, ResearchTech.RegionalAutodeploy })
            if (!network.Pipeline.HasResearch(tech) && network.Pipeline.CanResearch(tech)) network.BuyResearch(tech);
        return true;
    }

    /// <summary>The opening (jobs 10, 11, 15-17) through the simulation's public calls, as the game's own QA plays it,
    /// with time running while an action waits for money.</summary>
    private static void FinishOpening(NetworkSimulation network)
    {
        Until(network, () =>
        {
            if (network.CanRunCommissioningStep) network.RunCommissioningStep();
            return network.IsCommissioned;
        });
        Until(network, () => network.BuyPipelineStage(network.Pipeline.Bottleneck.Kind));
        while (network.Nodes.Count < 3)
        {
            network.SelectSettlement(network.GetSuggestedExpansionIndices(int.MaxValue).OrderBy(network.GetConnectionCost).First());
            Until(network, network.ConnectSelected);
            if (network.OnboardingStep != 2) continue;
            network.SelectRoute(network.Routes.OrderBy(network.GetRouteUpgradeCost).First().Id);
            Until(network, network.UpgradeSelectedRoute);
        }
        var nodes = network.Nodes.Keys.ToArray();
        var ring = nodes.SelectMany(from => nodes.Where(to => to > from && !network.HasRouteBetween(from, to)).Select(to => (from, to)))
            .OrderBy(pair => network.GetRouteBuildCost(pair.from, pair.to, RouteKind.FiberMainline)).First();
        network.SelectSettlement(ring.from);
        network.BeginRoutePlanning();
        network.SelectSettlement(ring.to);
        Until(network, () => network.BuildPlannedRoute(RouteKind.FiberMainline));
        Assert.True(network.OnboardingComplete);
    }
}
