using OrchardCore.Recipes.Models;

namespace OrchardCore.Recipes.Services;

/// <summary>
/// Checks the data of the steps of one name, without executing them.
/// </summary>
public interface IRecipeStepValidator
{
    string StepName { get; }

    /// <summary>
    /// Checks <see cref="RecipeValidationContext.Step"/> and adds findings to the context; may throw
    /// a JsonException when a property has the wrong type.
    /// </summary>
    Task ValidateAsync(RecipeValidationContext context);
}
