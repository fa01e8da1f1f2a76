/*
 * Holds one validation outcome: the pass flag, the step and finding counts, and the findings,
 * which the host prints as JSON.
 */
namespace OrchardCore.Recipes.Models;

public sealed class RecipeValidationResult
{
    public bool Valid { get; set; }

    public string Notice { get; set; }

    public int StepCount { get; set; }

    public int ErrorCount { get; set; }

    public int WarningCount { get; set; }

    public IReadOnlyList<RecipeValidationFinding> Findings { get; set; }
}
