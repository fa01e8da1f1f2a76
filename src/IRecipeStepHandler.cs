namespace OrchardCore.Recipes.Services;

public interface IRecipeStepHandler
{
    /// <summary>
    /// The names of the steps this handler processes, or null when it doesn't declare them and may
    /// process any step.
    /// </summary>
    IEnumerable<string> StepNames { get; }
}
