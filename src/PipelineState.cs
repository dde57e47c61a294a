/*
 * Plain mutable holders for pipeline state: one object per stage with level, queue, rates and
 * quality; a timed incident with text and a deadline; and an immutable record of a choice's title,
 * description and consequence.
 */
namespace AnonymousNet;

public sealed class PipelineStageState
{
    public PipelineStageKind Kind { get; set; }
    public int Level { get; set; }
    public int AutomationTier { get; set; }
    public double Queue { get; set; }
    public double ArrivalRateEma { get; set; }
    public double ProcessedRateEma { get; set; }
    public double ProcessedLifetime { get; set; }
    public double Quality { get; set; }
}

public sealed class PipelineIncident
{
    public long Id { get; set; }
    public PipelineIncidentType Type { get; set; }
    public string FictionalResource { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public double CreatedAt { get; set; }
    public double DeadlineAt { get; set; }
}

public readonly record struct PipelineIncidentChoice(string Title, string Description, string Consequence);
