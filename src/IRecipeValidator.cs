using OrchardCore.Recipes.Models;

namespace OrchardCore.Recipes.Services;

/// <summary>
/// Validates a recipe offline, by reading it without executing it.
/// </summary>
public interface IRecipeValidator
{
    Task<RecipeValidationResult> ValidateAsync(RecipeDescriptor recipe, CancellationToken cancellationToken = default);

    RecipeValidationResult CreateFailure(string code, string message);
}
