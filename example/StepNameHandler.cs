using OrchardCore.Recipes.Services;

namespace Example;

/// <summary>
/// Stands in for the step handlers that the host's enabled features bring: it declares the step
/// names given on the command line.
/// </summary>
public sealed class StepNameHandler : IRecipeStepHandler
{
    public StepNameHandler(IEnumerable<string> stepNames)
    {
        StepNames = stepNames;
    }

    public IEnumerable<string> StepNames { get; }
}
