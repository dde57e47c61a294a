/*
 * End-to-end UI tests. Each builds a GameHarness, reaches a state through QA fixtures or by
 * running simulated hours, then presses buttons found by their visible text and checks
 * NetworkSimulation directly. They cover renaming, service repairs, research and upgrades,
 * automatic growth, the Moscow dialogue and victory menu, and the defence centre. The shared
 * collection turns off parallel runs, since each harness sets process-wide arguments and
 * XDG_DATA_HOME.
 */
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
        // Settlements is a live view of the database array, so renames show up through this
        // reference.
        var settlements = game.Network.Database.Settlements;
        int pilot = game.Network.SelectedIndex;
        string original = settlements[pilot].Name;
        Tab(game, "СЕТЬ");
        game.Press("✎");
        game.Edit().Text = "Пиксельск";
        game.Press("СОХРАНИТЬ");
        Assert.Equal("Пиксельск", settlements[pilot].Name);
        game.Press("✎");
        // Submitting blank text keeps the custom name and closes the field, as the next assert
        // checks.
        game.Submit("");
        Assert.Equal("Пиксельск", settlements[pilot].Name);
        Assert.DoesNotContain(game.All<LineEdit>(), field => field.IsVisibleInTree());
        game.Press("✎");
        game.Edit().Text = "Другое";
        game.Press("ОТМЕНА");
        Assert.Equal("Пиксельск", settlements[pilot].Name);
        game.Press("✎");
        game.Press("СБРОСИТЬ");
        // Reset restores the file name and leaves the rename field open, so Submit can use it
        // without pressing ✎ again.
        Assert.Equal(original, settlements[pilot].Name);
        game.Submit("Новоград");
        Assert.Equal("Новоград", settlements[pilot].Name);
    }

    [Fact]
    public void ServiceRelievesOverloadsAndRepairsAll()
    {
        using var game = new GameHarness("--qa-autostart");
        var network = game.Network;
        game.CompleteOpening();
        // Condition 40 and one offline route give work to both buttons; the ten frames let the
        // overload register.
        foreach (var route in network.Routes) route.Condition = 40f;
        network.Routes[0].Online = false;
        game.Step(10);
        Assert.True(network.HasNetworkOverload);
        Tab(game, "СЕРВИС");
        // Relieving overloads is measured as a rise in the summed node and route levels.
        int grade = network.Nodes.Values.Sum(node => node.Level) + network.Routes.Sum(route => route.Level);
        game.PressStarting("Снять перегрузки");
        Assert.True(network.Nodes.Values.Sum(node => node.Level) + network.Routes.Sum(route => route.Level) > grade);
        long budget = network.Budget;
        game.PressStarting("Починить всё");
        Assert.Equal(0, network.RepairableInfrastructureCount);
        Assert.True(network.Routes[0].Online);
        Assert.True(network.Budget < budget);
    }

    [Fact]
    public void GrowthTabResearchesATechAndBuysAnUpgrade()
    {
        using var game = new GameHarness("--qa-autostart");
        var network = game.Network;
        game.CompleteOpening();
        Until(network, () => network.Pipeline.CanResearch(ResearchTech.ElectronicRegistry));
        Tab(game, "РОСТ");
        game.PressStarting("Исследовать");
        Assert.True(network.Pipeline.HasResearch(ResearchTech.ElectronicRegistry));
        long budget = network.Budget;
        // Upgrades are counted by summing every kind's level, so one press must add exactly one
        // level.
        int levels = Enum.GetValues<NetworkUpgrade>().Sum(network.GetUpgradeLevel);
        game.PressStarting("Улучшить");
        Assert.Equal(levels + 1, Enum.GetValues<NetworkUpgrade>().Sum(network.GetUpgradeLevel));
        Assert.True(network.Budget < budget);
    }

    [Fact]
    public void AutomaticGrowthTogglesUpgradesItsIntervalAndTakesAPaidImpulse()
    {
        using var game = new GameHarness("--qa-autostart");
        var network = game.Network;
        game.CompleteOpening();
        // BuyGrowthResearch always returns true; it sits first in the chain only to buy research
        // each hour.
        Until(network, () => BuyGrowthResearch(network) && network.AutoDeploymentUnlocked &&
                             network.Pipeline.ValidatedData >= network.GetAutoDeploymentUpgradeCost());
        Tab(game, "ПОТОК");
        // Automatic investment is expected to be on once unlocked; the two presses turn it off and
        // on again.
        Assert.True(network.AutoExpansionEnabled);
        game.PressStarting("Приостановить вложения");
        Assert.False(network.AutoExpansionEnabled);
        game.PressStarting("Включить автоматические вложения");
        Assert.True(network.AutoExpansionEnabled);
        Tab(game, "РОСТ");
        double interval = network.AutoDeploymentIntervalHours;
        game.PressStarting("Ускорить до ур. 2");
        Assert.Equal(2, network.AutoDeploymentLevel);
        Assert.True(network.AutoDeploymentIntervalHours < interval);
        int nodes = network.Nodes.Count;
        game.PressStarting("Импульс сейчас");
        Assert.True(network.Nodes.Count > nodes);
    }

    [Fact]
    public void MoscowDialogueClosesAndVictoryMenuContinuesOrStartsANewGame()
    {
        // Starts from the start screen rather than a QA argument, so the game plays through its
        // own opening.
        using var game = new GameHarness().NewGame();
        var network = game.Network;
        game.CompleteOpening();
        // Waits until the game pauses itself at speed 0, which the next assert ties to the Moscow
        // dialogue.
        Until(network, () => BuyGrowthResearch(network) && network.Speed == 0);
        Assert.Contains("МОСКВА ПОДКЛЮЧЕНА", game.Texts());
        game.Key(Key.Enter);
        Assert.Contains("МОСКВА ПОДКЛЮЧЕНА", game.Texts());
        // The dialogue needs two Enter presses to close, after which the speed is back to the 8
        // that Until set.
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
        // One step frees the old root before a new GameRoot is added.
        game.Step();
        var restarted = new GameRoot();
        game.Tree.Root.AddChild(restarted);
        game.Press("ПРОДОЛЖИТЬ");
        game.Step(10);
        // Keys go straight to the new root, because the harness's Key sends them to the freed
        // game.
        for (int press = 0; press < 2; press++)
            restarted._UnhandledKeyInput(new InputEventKey { Pressed = true, Keycode = Key.Enter });
        game.Step();
        Assert.Contains("КОНЕЦ", game.Texts());
        game.Press("НОВАЯ ИГРА");
        // The harness reads _network from its own GameRoot, so the new root's simulation is read
        // by reflection.
        var fresh = (NetworkSimulation)typeof(GameRoot).GetField("_network", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(restarted)!;
        Assert.False(fresh.HasWon);
        // A new game holds a single node and no victory.
        Assert.Single(fresh.Nodes);
    }

    [Fact]
    public void DefenceCentreContainsTheExerciseAndStartsANewOne()
    {
        using var game = new GameHarness("--qa-autostart", "--qa-defense");
        var network = game.Network;
        var defense = network.Defense;
        // The --qa-defense argument starts the game with an active incident; the selected node's
        // state is held to watch its flags.
        var node = defense.GetNodeState(network.SelectedIndex)!;
        long incident = defense.Incident!.Id;
        // Ten frames let the right panel show the defence buttons before pressing.
        game.Step(10);
        game.PressStarting("ЗАЩИТИТЬ УЗЕЛ");
        Assert.True(node.Protected);
        game.PressStarting("ПЕСОЧНИЦА · СОХРАНИТЬ ЧАСТЬ ПОТОКА");
        Assert.True(node.Sandboxed);
        Until(network, () => defense.SignatureReady);
        // Until advances the simulation without frames, so the panel is refreshed before the next
        // button is sought.
        game.Step(10);
        game.PressStarting("УСИЛИТЬ ДО ПОЛНОЙ ИЗОЛЯЦИИ");
        Assert.True(node.Isolated);
        game.PressStarting("РАЗВЕРНУТЬ КОНТРСИГНАТУРУ");
        Assert.True(defense.Incident!.SignatureDeployed);
        game.PressStarting("НАЧАТЬ ОЧИСТКУ");
        Assert.True(node.IsRecovering);
        Until(network, () => !node.IsRecovering);
        game.Step(10);
        game.PressStarting("ВЕРНУТЬ ЧИСТЫЙ УЗЕЛ В СЕТЬ");
        Assert.False(node.Isolated);
        Until(network, () => !defense.HasActiveIncident && defense.CompromisedCount == 0);
        game.Step(10);
        game.PressStarting("ЗАПУСТИТЬ УЧЕНИЯ «МЕТЕЛЬ»");
        Assert.True(defense.HasActiveIncident);
        // A new exercise gets a new incident id.
        Assert.NotEqual(incident, defense.Incident!.Id);
    }

    private static void Tab(GameHarness game, string tab)
    {
        // Frames before and after the press let the panel refresh, so the tab button and its
        // contents exist.
        game.Step(10);
        game.Press(tab);
        game.Step(10);
    }

    /// <summary>Lets simulated hours pass at the top speed until the condition holds.</summary>
    private static void Until(NetworkSimulation network, Func<bool> condition)
    {
        network.SetSpeed(8);
        for (int step = 0; !condition(); step++)
        {
            // Fails after 20 000 simulated hours instead of looping forever.
            Assert.True(step < 20000, "the state was not reached");
            network.Advance(1.0);
        }
    }

    /// <summary>Buys the research chain to automatic deployment as it becomes affordable (job 21's path); true.</summary>
    private static bool BuyGrowthResearch(NetworkSimulation network)
    {
        // Buys in chain order, each only once affordable; one call can buy several in a row.
        foreach (var tech in new[] { ResearchTech.ElectronicRegistry, ResearchTech.LegalTemplates, ResearchTech.OperatorGateway, ResearchTech.RegionalAutodeploy })
            if (!network.Pipeline.HasResearch(tech) && network.Pipeline.CanResearch(tech)) network.BuyResearch(tech);
        return true;
    }
}
