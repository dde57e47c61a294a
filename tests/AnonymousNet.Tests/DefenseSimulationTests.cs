/*
 * Unit tests for DefenseSimulation on the real settlement data. A fixture of three installed nodes
 * and two routes is advanced hour by hour to check exercise spread, isolation and recovery,
 * sandboxing toward a signature and containment, a real incident's reward forecast, and the save
 * round trip.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace AnonymousNet.Tests;

public class DefenseSimulationTests
{
    private readonly GeoDatabase _database = GeoDatabaseTests.LoadDatabase();
    private readonly Dictionary<int, InstalledNode> _nodes = new();
    private readonly List<NetworkRoute> _routes = new();
    private readonly DefenseSimulation _defense = new();

    public DefenseSimulationTests()
    {
        string[] names = { "Москва", "Тверь", "Клин" };
        foreach (string name in names)
        {
            // Takes the top-ranked match, which is the exact name; a missing settlement throws
            // here.
            int index = _database.FindByName(name, 1)[0];
            // Moscow is the heavily loaded node at 0.9; the others are at 0.2.
            _nodes[index] = new InstalledNode { SettlementIndex = index, Load = name == "Москва" ? 0.9f : 0.2f };
        }
        var indices = _nodes.Keys.ToList();
        // The routes link the first and third keys, then the third and second, so the middle key
        // of the chain carries both.
        _routes.Add(new NetworkRoute { Id = 1, FromIndex = indices[0], ToIndex = indices[2], Utilization = 0.8f, FlowRate = 100f });
        _routes.Add(new NetworkRoute { Id = 2, FromIndex = indices[2], ToIndex = indices[1], Utilization = 0.8f, FlowRate = 100f });
        _defense.StartNew();
    }

    private int Moscow => _database.FindByName("Москва", 1)[0];

    private void Advance(double hours)
    {
        // Steps in whole hours, so a fractional total rounds up: 2.5 runs three calls.
        for (double done = 0; done < hours; done += 1)
            _defense.Advance(1, true, _nodes, _routes, _database, 0, 100f);
    }

    [Fact]
    public void ExerciseSpreadsAlongRoutesUnlessTheSourceIsIsolated()
    {
        long revision = _defense.Revision;
        // Even an advance with the flag false bumps Revision.
        _defense.Advance(1, false, _nodes, _routes, _database, 0, 100f);
        Assert.True(_defense.Revision > revision);
        Assert.False(_defense.ProtectNode(-5));
        Assert.True(_defense.StartExercise(_nodes, _database, 100f));
        // A second exercise is refused while one is running.
        Assert.False(_defense.StartExercise(_nodes, _database, 100f));
        Assert.Equal(Moscow, _defense.Incident!.OriginIndex);
        Assert.True(_defense.Nodes[Moscow].IsCompromised);
        Advance(3);
        Assert.True(_defense.CompromisedCount > 1);

        Assert.True(_defense.IsolateNode(Moscow));
        Assert.Equal(0f, _defense.GetCapacityMultiplier(Moscow));
        // While isolated and still compromised, the node refuses sandboxing and return to service;
        // only recovery is accepted.
        Assert.False(_defense.SandboxNode(Moscow));
        Assert.False(_defense.ReturnNodeToService(Moscow));
        Assert.True(_defense.BeginRecovery(Moscow));
        Advance(12);
        Assert.False(_defense.Nodes[Moscow].IsCompromised);
        Assert.True(_defense.ReturnNodeToService(Moscow));
        Assert.False(_defense.IsIsolated(Moscow));
    }

    [Fact]
    public void SandboxAnalysisLeadsToASignatureThatContainsTheIncident()
    {
        _defense.StartExercise(_nodes, _database, 100f);
        foreach (int index in _nodes.Keys) _defense.ProtectNode(index);
        // Deploying before a signature exists fails.
        Assert.False(_defense.DeploySignature());
        Assert.True(_defense.SandboxNode(Moscow));
        for (int hour = 0; hour < 48 && !_defense.SignatureReady; hour++)
        {
            Advance(1);
            // Sandboxing is retried each hour on every node; calls that fail are ignored.
            foreach (int index in _nodes.Keys) _defense.SandboxNode(index);
        }
        Assert.True(_defense.SignatureReady);
        Assert.True(_defense.DeploySignature());
        Assert.Equal(1, _defense.SignatureLibrary);
        Advance(24);
        Assert.Equal(DefenseIncidentPhase.Contained, _defense.Incident!.Phase);
        Assert.Equal(0, _defense.CompromisedCount);
        Assert.Equal(1, _defense.ContainedIncidents);

        // After containment, the next incident arrives on its own within 48 hours and is not a
        // training one.
        for (int hour = 0; hour < 48 && !_defense.HasActiveIncident; hour++) Advance(1);
        Assert.False(_defense.Incident!.Training);
        long projected = 0;
        // Quarter-hour steps, at most 100 hours in all; the forecast taken just before the final
        // step must be within 500 of the reward paid.
        for (int step = 0; step < 400 && _defense.HasActiveIncident; step++)
        {
            foreach (int index in _nodes.Keys) _defense.SandboxNode(index);
            _defense.DeploySignature();
            projected = _defense.GetProjectedReward(100f);
            _defense.Advance(0.25, true, _nodes, _routes, _database, 0, 100f);
        }
        Assert.Equal(2, _defense.ContainedIncidents);
        Assert.InRange(_defense.Incident.FinalReward - projected, -500, 500);
    }

    [Fact]
    public void SaveRoundTripKeepsNodesAndIncident()
    {
        _defense.StartExercise(_nodes, _database, 100f);
        _defense.ProtectNode(Moscow);
        _defense.IsolateNode(Moscow);
        Advance(2);
        var saved = _defense.ExportSave(_database);

        var restored = new DefenseSimulation();
        Assert.True(restored.ImportSave(saved, _database, _nodes.Keys.ToList()));
        Assert.Equal(_defense.Incident!.Codename, restored.Incident!.Codename);
        Assert.Equal(Moscow, restored.Incident.OriginIndex);
        Assert.True(restored.Nodes[Moscow].Protected && restored.Nodes[Moscow].Isolated);
        Assert.Equal(_defense.Nodes[Moscow].Compromise, restored.Nodes[Moscow].Compromise);
        Assert.Equal(_defense.NextIncidentHours, restored.NextIncidentHours);

        // An unknown version is rejected, and the failed import also clears the incident imported
        // before.
        saved.Version = 3;
        Assert.False(restored.ImportSave(saved, _database, _nodes.Keys.ToList()));
        Assert.Null(restored.Incident);
    }
}
