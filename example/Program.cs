/*
 * Runs the recipe validator from the command line and prints the outcome as indented JSON. The
 * first argument is the recipe path, and any further arguments are the step names that one handler
 * claims. A path that doesn't exist is reported with CreateFailure instead of validating it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Example;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;

// Does the host's part: registers the validator with the step handlers of the given step names,
// validates the recipe file and prints the result.
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: dotnet run --project example -- <recipe file> [step name...]");

    return 1;
}

var services = new ServiceCollection()
    .AddLogging()
    .AddLocalization()
    .AddSingleton<IRecipeStepHandler>(new StepNameHandler(args[1..]))
    .AddSingleton<IRecipeValidator, RecipeValidator>()
    .BuildServiceProvider();

var validator = services.GetRequiredService<IRecipeValidator>();
var path = Path.GetFullPath(args[0]);
RecipeValidationResult result;

if (!File.Exists(path))
{
    result = validator.CreateFailure("recipe-not-found", $"The recipe '{args[0]}' doesn't exist.");
}
else
{
    // The provider is rooted at the recipe's folder and BasePath is empty, so the recipe is looked
    // up by its bare file name.
    using var fileProvider = new PhysicalFileProvider(Path.GetDirectoryName(path));

    result = await validator.ValidateAsync(new RecipeDescriptor
    {
        FileProvider = fileProvider,
        BasePath = string.Empty,
        RecipeFileInfo = fileProvider.GetFileInfo(Path.GetFileName(path)),
    });
}

Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions
{
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
}));

// Exit code is 0 even for an invalid or missing recipe; only a missing argument returns 1.
return 0;
