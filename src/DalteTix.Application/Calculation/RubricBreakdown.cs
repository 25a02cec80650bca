/*
 * Immutable record holding one rubric's grade, weight, weighted grade and enabled flag for
 * calculation results.
 */
namespace DalteTix.Application.Calculation;

public record RubricBreakdown
{
    public string Rubrica { get; init; } = string.Empty;
    public decimal Grade { get; init; }
    public decimal Weight { get; init; }
    public decimal WeightedGrade { get; init; }
    public bool Enabled { get; init; }
}
