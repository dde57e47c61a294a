/*
 * Checks through the main menu that a new game starts with Continue disabled and one node at the
 * pilot selected. It also checks the initial budget and that commissioning has not yet run.
 */
using System.Linq;
using Xunit;

namespace AnonymousNet.Tests;

[Collection("Game")]
public class GameJobTests
{
    [Fact]
    public void NewGameStartsAtTheColdStartWithThePilotSelected()
    {
        using var game = new GameHarness();
        Assert.True(game.Buttons("ПРОДОЛЖИТЬ").Single().Disabled);
        game.Press("НОВАЯ ИГРА");
        game.Step(30);
        var network = game.Network;
        Assert.Single(network.Nodes);
        Assert.Equal("Мухосранск", network.Database.Settlements[network.SelectedIndex].Name);
        Assert.Equal(NetworkSimulation.InitialBudget, network.Budget);
        Assert.False(network.IsCommissioned);
    }
}
