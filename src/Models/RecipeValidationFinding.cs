namespace OrchardCore.Recipes.Models;

public sealed class RecipeValidationFinding
{
    /// <summary>
    /// "error", "warning" or "info".
    /// </summary>
    public string Severity { get; set; }

    public string Code { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// The index of the step in the recipe's steps array, or null for a finding outside the steps.
    /// </summary>
    public int? StepIndex { get; set; }

    public string StepName { get; set; }
}
