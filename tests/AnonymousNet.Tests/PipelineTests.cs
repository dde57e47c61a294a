/*
 * Drives IncrementalSimulation only through its public calls and checks the resulting counters,
 * capacities and stage states. Each test gets a fresh run from the Pipeline helper, which can edit
 * an exported save and import it back to set data, mandate, research or stage values directly
 * instead of playing up to them. The shared Quiet context turns passive intake and incidents off,
 * so the only signals that enter the stages are the ones a test injects.
 */
using System;
using System.Linq;
using System.Text.Json;
using AnonymousNet;
using Xunit;

namespace AnonymousNet.Tests;

// The pipeline rules (issue 3), through IncrementalSimulation's public calls.
public class PipelineTests
{
    // A healthy network that feeds nothing by itself: only injected signals flow.
    private static readonly PipelineNetworkContext Quiet = new(0f, 1, 0f, 100f, 0f, 50f, PassiveIntakeEnabled: false, IncidentsEnabled: false);

    /// <summary>
    /// Without an edit, the run is returned just as StartNew left it. With an edit, the import must
    /// succeed, so a rejected save fails the test here instead of letting it run on unedited state.
    /// </summary>
    private static IncrementalSimulation Pipeline(Action<PipelineSaveData>? edit = null)
    {
        var pipeline = new IncrementalSimulation();
        pipeline.StartNew();
        if (edit == null) return pipeline;
        var data = pipeline.ExportSave();
        edit(data);
        Assert.True(pipeline.ImportSave(data));
        return pipeline;
    }

    [Fact]
    public void InjectedSignalsPassAllSevenStagesAndComeOutVerified()
    {
        var pipeline = Pipeline();
        pipeline.InjectSyntheticSignals(100);

        for (int step = 0; step < 5; step++) pipeline.Advance(1, Quiet);
        Assert.Equal(0, pipeline.LifetimeVerified); // still on the way: one stage per step
        // Runs until the total queue falls below 1e-6. The 200-step cap makes a stuck queue fail
        // the assertions below instead of looping forever.
        for (int step = 0; step < 200 && pipeline.TotalQueue > 1e-6; step++) pipeline.Advance(1, Quiet);

        Assert.All(pipeline.Stages, stage => Assert.True(stage.ProcessedLifetime > 0, $"{stage.Kind} processed nothing"));
        Assert.True(pipeline.LifetimeVerified > 50);
        // Compares to six decimal places: the verified and dismissed totals must add up to the 100
        // injected signals.
        Assert.Equal(100, pipeline.LifetimeVerified + pipeline.LifetimeDismissed, 6); // nothing lost or made up
        Assert.True(pipeline.ValidatedData > 0);
    }

    [Fact]
    public void StageLevelRaisesOnlyThatStagesCapacityBy55Percent()
    {
        var pipeline = Pipeline();
        foreach (var kind in Enum.GetValues<PipelineStageKind>())
        {
            // Capacities are read again before each raise. Levels build up across the loop, so
            // each pass compares against the state after the earlier raises.
            var before = pipeline.Stages.Select(stage => pipeline.GetCapacity(stage, Quiet)).ToArray();
            pipeline.IncreaseStageLevel(kind);
            // Only the stage whose index equals the enum value is expected to grow by 1.55. This
            // relies on Stages being in PipelineStageKind order.
            for (int index = 0; index < before.Length; index++)
                Assert.Equal(before[index] * (index == (int)kind ? 1.55 : 1.0), pipeline.GetCapacity(pipeline.Stages[index], Quiet), 9);
        }
    }

    [Fact]
    public void AutomationTierChargesItsDataCostMultipliesCapacityAndStopsAtTheLastTier()
    {
        var pipeline = Pipeline(data => data.ValidatedData = 59); // intake's first tier costs 60
        var intake = pipeline.GetStage(PipelineStageKind.Intake);
        Assert.Equal(60, pipeline.GetAutomationDataCost(PipelineStageKind.Intake));
        Assert.False(pipeline.IncreaseAutomation(PipelineStageKind.Intake));
        Assert.Equal(0, intake.AutomationTier);
        Assert.Equal(59, pipeline.ValidatedData);

        // 1e9 validated data is enough to pay for all five tiers.
        pipeline = Pipeline(data => data.ValidatedData = 1e9);
        intake = pipeline.GetStage(PipelineStageKind.Intake);
        double capacity = pipeline.GetCapacity(intake, Quiet);
        for (int tier = 1; tier <= 5; tier++)
        {
            double cost = pipeline.GetAutomationDataCost(PipelineStageKind.Intake), data = pipeline.ValidatedData;
            long money = pipeline.GetAutomationMoneyCost(PipelineStageKind.Intake);
            Assert.True(pipeline.IncreaseAutomation(PipelineStageKind.Intake));
            Assert.Equal(tier, intake.AutomationTier);
            Assert.Equal(data - cost, pipeline.ValidatedData, 6);
            // Each tier must at least triple the capacity of the tier before it, with 1e-9 of
            // slack for rounding.
            Assert.True(pipeline.GetCapacity(intake, Quiet) >= capacity * 3 - 1e-9); // at least "кратно"
            capacity = pipeline.GetCapacity(intake, Quiet);
            // Both costs must rise after every tier except the last.
            if (tier < 5) Assert.True(pipeline.GetAutomationDataCost(PipelineStageKind.Intake) > cost && pipeline.GetAutomationMoneyCost(PipelineStageKind.Intake) > money);
        }
        // Past the last tier the money cost reads 0, and a further purchase is refused with the
        // tier left at 5.
        Assert.Equal(0, pipeline.GetAutomationMoneyCost(PipelineStageKind.Intake));
        Assert.False(pipeline.IncreaseAutomation(PipelineStageKind.Intake));
        Assert.Equal(5, intake.AutomationTier);
    }

    /// <summary>
    /// The cases sit on each side of both thresholds, 2,400 against 2,500 verified and 0.60 against
    /// 0.70 quality. Only when both pass is the limit positive and the mandate level 1.
    /// </summary>
    [Theory]
    [InlineData(2_400, 0.70, false)] // too few verified signals
    [InlineData(2_500, 0.60, false)] // quality below the 68% of the inter-regional mandate
    [InlineData(2_500, 0.70, true)]
    public void MandateAdvancesOnlyWhenVolumeAndQualityHold(double verified, double quality, bool advances)
    {
        // Every stage gets the same quality, so the result does not depend on how stage qualities
        // are combined.
        var pipeline = Pipeline(data =>
        {
            data.RevisionVerified = verified;
            foreach (var stage in data.Stages) stage.Quality = quality;
        });
        long limit = pipeline.AdvanceMandate();
        Assert.Equal(advances, limit > 0);
        Assert.Equal(advances ? 1 : 0, pipeline.MandateLevel);
    }

    [Fact]
    public void StandardsAuditIsRefusedBelowDistributedMandateAndOtherwiseResetsStagesAndResearch()
    {
        // Ready sets everything an audit could reset: the mandate, validated data, research, and
        // nonzero stage levels and tiers.
        void Ready(PipelineSaveData data, int mandate)
        {
            data.MandateLevel = mandate; data.RevisionVerified = 1_000_000; data.ValidatedData = 5_000;
            data.Research.Add(ResearchTech.ElectronicRegistry);
            foreach (var stage in data.Stages) { stage.Level = 4; stage.AutomationTier = 2; stage.Quality = 0.9; }
        }
        // With mandate 2 the audit returns 0 and the stages keep level 4. Mandate 3 below is
        // accepted.
        var refused = Pipeline(data => Ready(data, 2));
        Assert.Equal(0, refused.PerformAudit());
        Assert.Equal(4, refused.GetStage(PipelineStageKind.Intake).Level);

        var pipeline = Pipeline(data => Ready(data, 3));
        int gain = pipeline.PerformAudit();

        Assert.True(gain >= 1);
        Assert.Equal(gain, pipeline.Standards);
        Assert.All(pipeline.Stages, stage => Assert.True(stage.Level == 0 && stage.AutomationTier == 0 && stage.Queue == 0));
        Assert.Empty(pipeline.Research);
        Assert.Equal((0, 0d, 0d), (pipeline.MandateLevel, pipeline.ValidatedData, pipeline.RevisionVerified));
        var fresh = Pipeline();
        // Each standard adds 15% to base capacity; for example, a gain of 2 means a fresh stage's
        // capacity times 1.30. The comparison is with a fresh run because the audit reset levels
        // and tiers to zero.
        Assert.Equal(fresh.GetCapacity(fresh.Stages[0], Quiet) * (1 + 0.15 * gain), pipeline.GetCapacity(pipeline.Stages[0], Quiet), 9);
    }

    [Fact]
    public void ResearchRefusesATechWhosePrerequisitesAreMissing()
    {
        var pipeline = Pipeline(data => data.ValidatedData = 100_000);

        Assert.False(pipeline.BuyResearch(ResearchTech.LegalTemplates)); // needs the electronic registry
        // The refused purchase must not charge anything.
        Assert.Equal(100_000, pipeline.ValidatedData);
        Assert.True(pipeline.BuyResearch(ResearchTech.ElectronicRegistry));
        Assert.True(pipeline.BuyResearch(ResearchTech.LegalTemplates));

        // Buying these in order gives the orchestrator every prerequisite except the mandate,
        // which is still 0.
        foreach (var tech in new[] { ResearchTech.TransportClassifier, ResearchTech.DistributedVerification, ResearchTech.ClosedLoopRemediation, ResearchTech.PredictiveLoad })
            Assert.True(pipeline.BuyResearch(tech));
        Assert.False(pipeline.BuyResearch(ResearchTech.FederalOrchestrator)); // also needs the distributed mandate
        Assert.DoesNotContain(ResearchTech.FederalOrchestrator, pipeline.Research);
    }

    [Fact]
    public void SaveRoundTripKeepsLevelsAutomationResearchAndFlow()
    {
        // 1,000 validated data covers the automation tier and the research bought below.
        var pipeline = Pipeline(data => data.ValidatedData = 1_000);
        pipeline.IncreaseStageLevel(PipelineStageKind.Verification);
        pipeline.IncreaseStageLevel(PipelineStageKind.Verification);
        Assert.True(pipeline.IncreaseAutomation(PipelineStageKind.LegalReview));
        Assert.True(pipeline.BuyResearch(ResearchTech.ElectronicRegistry));
        pipeline.SetPolicy(PolicyProfile.Precise);
        pipeline.InjectSyntheticSignals(40);
        // Four steps leave the injected signals partway through the stages, so queue contents are
        // part of what the round trip must keep.
        for (int step = 0; step < 4; step++) pipeline.Advance(1, Quiet);

        // Going through JSON text checks that the save survives System.Text.Json, not only an
        // in-memory hand-off.
        string json = JsonSerializer.Serialize(pipeline.ExportSave()); // as NetworkSimulation saves it
        var copy = new IncrementalSimulation();
        Assert.True(copy.ImportSave(JsonSerializer.Deserialize<PipelineSaveData>(json)!));

        // Serializing both stage lists compares them field by field without needing equality on
        // the stage type.
        Assert.Equal(JsonSerializer.Serialize(pipeline.Stages), JsonSerializer.Serialize(copy.Stages));
        Assert.Equal(pipeline.Research.OrderBy(tech => tech), copy.Research.OrderBy(tech => tech));
        Assert.Equal((pipeline.ValidatedData, pipeline.LifetimeVerified, pipeline.Policy), (copy.ValidatedData, copy.LifetimeVerified, copy.Policy));
        // Both runs advance in lockstep, so any lost state that affects flow would make their
        // totals drift apart.
        for (int step = 0; step < 20; step++) { pipeline.Advance(1, Quiet); copy.Advance(1, Quiet); }
        Assert.Equal(pipeline.LifetimeVerified, copy.LifetimeVerified, 9); // the copy flows on exactly like the original
    }
}
