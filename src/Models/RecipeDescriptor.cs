using Microsoft.Extensions.FileProviders;

namespace OrchardCore.Recipes.Models;

public sealed class RecipeDescriptor
{
    public IFileProvider FileProvider { get; set; }

    /// <summary>
    /// The folder, within <see cref="FileProvider"/>, that the recipe's file scripts are relative to.
    /// </summary>
    public string BasePath { get; set; }

    public IFileInfo RecipeFileInfo { get; set; }
}
