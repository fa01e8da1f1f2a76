/*
 * Tests RecipeValidator end to end. Each test writes recipe.json into its own temporary folder,
 * builds a service provider holding the given fake handlers and step validators, validates, and
 * checks the findings, counts and Valid flag. Handler claims fixed step names, and Validator runs
 * a delegate for steps of one name. The folder is deleted in Dispose after each test.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using OrchardCore.Recipes.Models;
using OrchardCore.Recipes.Services;

namespace Recipes.Tests;

public sealed class RecipeValidatorTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh, empty folder.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public async Task ValidRecipeCountsStepsAndScripts()
    {
        // The "[js: ...]" value yields the single finding scripts-not-evaluated, and Valid stays
        // true.
        var result = await ValidateAsync(
            """{ "steps": [ { "name": "Settings", "Id": "[js: uuid()]" }, { "name": "Content" } ] }""",
            [new Handler("Settings", "Content")]);

        Assert.True(result.Valid);
        Assert.Equal(2, result.StepCount);
        Assert.Equal("scripts-not-evaluated", Assert.Single(result.Findings).Code);
    }

    [Fact]
    public async Task UnreadableOrMalformedRecipeIsAnError()
    {
        var unreadable = await ValidateAsync(json: null);
        Assert.False(unreadable.Valid);
        Assert.Equal("recipe-unreadable", Assert.Single(unreadable.Findings).Code);

        var invalid = Assert.Single((await ValidateAsync("{\n  \"steps\": [ x ] }")).Findings);
        Assert.Equal("recipe-invalid-json", invalid.Code);
        Assert.Contains("line 2, position 14", invalid.Message);

        // A top-level array is well-formed JSON but not an object, so it gets its own code.
        Assert.Equal("recipe-not-object", Assert.Single((await ValidateAsync("[]")).Findings).Code);
    }

    [Fact]
    public async Task RootNeedsObjectVariablesAndStepsArray()
    {
        // Both root problems carry no step index, and because steps isn't an array, no steps are
        // counted.
        var result = await ValidateAsync("""{ "variables": [], "steps": {} }""");

        Assert.Equal(["recipe-invalid-variables", "recipe-no-steps"], result.Findings.Select(finding => finding.Code));
        Assert.All(result.Findings, finding => Assert.Null(finding.StepIndex));
        Assert.Equal(0, result.StepCount);
        Assert.Equal(2, result.ErrorCount);
    }

    [Fact]
    public async Task StepsNeedObjectAndName()
    {
        // Every array element counts as a step even when it is invalid, and a name of only
        // whitespace counts as missing.
        var result = await ValidateAsync("""{ "steps": [ 1, { "Title": "a" }, { "name": " " } ] }""");

        Assert.Equal(3, result.StepCount);
        Assert.Equal(
            [("step-not-object", 0), ("step-no-name", 1), ("step-no-name", 2)],
            result.Findings.Select(finding => (finding.Code, finding.StepIndex.Value)));
    }

    [Fact]
    public async Task StepWithoutHandlerIsAnErrorUnlessOneMayExist()
    {
        // Step names match handler names regardless of case: feature and settings find Feature and
        // Settings, so only Other, at index 2, is unknown.
        const string Recipe = """{ "steps": [ { "name": "feature" }, { "name": "settings" }, { "name": "Other" } ] }""";

        var unknown = await ValidateAsync(Recipe, [new Handler("Settings", "Feature")]);
        Assert.False(unknown.Valid);
        var error = Assert.Single(unknown.Findings);
        Assert.Equal(("unknown-step", "error", 2, "Other"), (error.Code, error.Severity, error.StepIndex.Value, error.StepName));

        // With one handler whose StepNames is null, the unknown step Other becomes a warning, not
        // an error.
        var undeclared = await ValidateAsync(Recipe, [new Handler("Settings", "Feature"), new Handler(null)]);
        Assert.True(undeclared.Valid);
        Assert.Equal(1, undeclared.WarningCount);
        Assert.Equal("step-handler-unverified", Assert.Single(undeclared.Findings).Code);

        // A Feature step validator that either adds a pending feature or sets FeaturesMayChange
        // also turns Other into the same warning.
        foreach (var enable in new Action<RecipeValidationContext>[]
        {
            context => context.PendingFeatures.Add("Other.Feature"),
            context => context.FeaturesMayChange = true,
        })
        {
            var pending = await ValidateAsync(Recipe, [new Handler("Settings", "Feature")], [new Validator("Feature", enable)]);
            Assert.True(pending.Valid);
            Assert.Equal("step-handler-unverified", Assert.Single(pending.Findings).Code);
        }
    }

    [Fact]
    public async Task StepValidatorRunsForItsStepName()
    {
        var validator = new Validator("Settings", context =>
        {
            if (context.Step["Count"].Deserialize<int>() > 10)
            {
                context.AddWarning("too-many", "Count is over 10.");
            }
        });

        var result = await ValidateAsync(
            """{ "steps": [ { "name": "Other", "Count": "x" }, { "name": "SETTINGS", "Count": 11 }, { "name": "settings", "Count": "x" } ] }""",
            [new Handler(null)],
            [validator]);

        // The validator runs for SETTINGS and settings but not for Other. The 11 adds too-many,
        // and deserializing "x" on step 2 throws, which is reported as step-invalid, the only
        // error. Each step's handler finding comes before its validator's.
        Assert.Equal(
            [("step-handler-unverified", 0), ("step-handler-unverified", 1), ("too-many", 1), ("step-handler-unverified", 2), ("step-invalid", 2)],
            result.Findings.Select(finding => (finding.Code, finding.StepIndex.Value)));
        Assert.Equal(1, result.ErrorCount);
    }

    [Fact]
    public async Task ScriptsAreCountedAndFileScriptsChecked()
    {
        // With basePath "files", file scripts resolve inside files/. That is why a.txt is found
        // there but recipe.json, which sits in the folder root, is not.
        Directory.CreateDirectory(Path.Combine(_folder.FullName, "files"));
        File.WriteAllText(Path.Combine(_folder.FullName, "files", "a.txt"), "a");

        var result = await ValidateAsync(
            """
            { "steps": [ { "name": "Content", "Items": [ "[js: uuid()]", { "Id": "[js: uuid()]" } ],
              "Text": "[file:text('a.txt')]", "Data": "[file:base64('a.txt')]", "Missing": "[file:text('recipe.json')]",
              "Empty": "[file:text('')]", "Other": "[file:read('a.txt')]", "Quote": "[file:text(')]", "Quote64": "[file:base64(')]" } ] }
            """,
            [new Handler("Content")],
            basePath: "files");

        // Text and Data find a.txt. Missing gives file-not-found. Empty, Other (read is neither
        // text nor base64) and the two unclosed quotes give file-script-invalid. That makes 1 + 4
        // = 5 errors, and the two js values give the final warning.
        Assert.Equal(
            ["file-not-found", "file-script-invalid", "file-script-invalid", "file-script-invalid", "file-script-invalid", "scripts-not-evaluated"],
            result.Findings.Select(finding => finding.Code));
        Assert.Contains("2 script", result.Findings[^1].Message);
        Assert.Equal(5, result.ErrorCount);
    }

    [Fact]
    public void CreateFailureIsOneError()
    {
        // CreateFailure needs no recipe: the result has zero steps and exactly one error.
        var result = CreateValidator([], []).CreateFailure("recipe-not-found", "Not found.");

        Assert.False(result.Valid);
        Assert.Equal(0, result.StepCount);
        Assert.Equal(1, result.ErrorCount);
        Assert.Equal("recipe-not-found", Assert.Single(result.Findings).Code);
    }

    /// <summary>
    /// Each array element is registered as a singleton under its interface type, so RecipeValidator
    /// receives all of them.
    /// </summary>
    private static IRecipeValidator CreateValidator(IRecipeStepHandler[] handlers, IRecipeStepValidator[] validators)
    {
        var services = new ServiceCollection().AddLogging().AddLocalization();

        foreach (var handler in handlers)
        {
            services.AddSingleton(handler);
        }

        foreach (var validator in validators)
        {
            services.AddSingleton(validator);
        }

        return services
            .AddSingleton<IRecipeValidator, RecipeValidator>()
            .BuildServiceProvider()
            .GetRequiredService<IRecipeValidator>();
    }

    private async Task<RecipeValidationResult> ValidateAsync(
        string json,
        IRecipeStepHandler[] handlers = null,
        IRecipeStepValidator[] validators = null,
        string basePath = "")
    {
        // Without json no recipe file is written, so the recipe can't be read; call it first.
        if (json != null)
        {
            File.WriteAllText(Path.Combine(_folder.FullName, "recipe.json"), json);
        }

        // The provider is rooted at the temporary folder, and basePath only decides where file
        // scripts are looked up.
        using var fileProvider = new PhysicalFileProvider(_folder.FullName);

        return await CreateValidator(handlers ?? [], validators ?? []).ValidateAsync(new RecipeDescriptor
        {
            FileProvider = fileProvider,
            BasePath = basePath,
            RecipeFileInfo = fileProvider.GetFileInfo("recipe.json"),
        });
    }

    /// <summary>
    /// Handler(null) makes StepNames null rather than empty; the tests use this for a handler that
    /// declares no names.
    /// </summary>
    private sealed class Handler(params string[] stepNames) : IRecipeStepHandler
    {
        public IEnumerable<string> StepNames => stepNames;
    }

    private sealed class Validator(string stepName, Action<RecipeValidationContext> validate) : IRecipeStepValidator
    {
        public string StepName => stepName;

        public Task ValidateAsync(RecipeValidationContext context)
        {
            // ValidateAsync isn't async, so anything the delegate throws leaves this call before a
            // task is returned.
            validate(context);

            return Task.CompletedTask;
        }
    }
}
