/*
 * Checks a recipe file without running it. ValidateAsync reads and parses the JSON, and
 * ValidateRootAsync checks the root shape and walks each step. Every problem is recorded as a
 * finding on one shared RecipeValidationContext. For each step the context's index, name and data
 * are reset and then filled. After that, the handler check, the matching step validators and the
 * script scan run in that order against the same context. CreateResult turns the collected
 * findings into counts and a Valid flag, and read or parse failures become findings rather than
 * exceptions.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using OrchardCore.Recipes.Models;

namespace OrchardCore.Recipes.Services;

/// <summary>
/// Offline validation of a recipe, by reading it without executing it.
/// </summary>
public sealed class RecipeValidator : IRecipeValidator
{
    /// <summary>
    /// Marks a script whose body names a file in the recipe's files. Such scripts are checked by
    /// ValidateFileScript instead of being counted.
    /// </summary>
    private const string FilePrefix = "file:";

    /// <summary>
    /// Handlers are only read for their declared StepNames; none of them is invoked here.
    /// </summary>
    private readonly IEnumerable<IRecipeStepHandler> _stepHandlers;
    /// <summary>
    /// A validator is matched to a step by StepName, ignoring case, and several validators may run
    /// for one step.
    /// </summary>
    private readonly IEnumerable<IRecipeStepValidator> _stepValidators;

    internal readonly IStringLocalizer S;

    public RecipeValidator(
        IEnumerable<IRecipeStepHandler> stepHandlers,
        IEnumerable<IRecipeStepValidator> stepValidators,
        IStringLocalizer<RecipeValidator> stringLocalizer)
    {
        _stepHandlers = stepHandlers;
        _stepValidators = stepValidators;
        S = stringLocalizer;
    }

    public async Task<RecipeValidationResult> ValidateAsync(
        RecipeDescriptor recipe,
        CancellationToken cancellationToken = default)
    {
        // A null recipe throws instead of producing a finding.
        ArgumentNullException.ThrowIfNull(recipe);

        // stepCount stays 0 when the file can't be read or parsed, or when its root isn't an
        // object.
        var context = new RecipeValidationContext { Recipe = recipe };
        var stepCount = 0;

        try
        {
            await using var stream = recipe.RecipeFileInfo.CreateReadStream();
            // The whole document is parsed before any step is checked, so a syntax error anywhere
            // yields this single error and no step findings.
            using var document = await JsonDocument.ParseAsync(stream, JOptions.Document, cancellationToken);

            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                context.AddError("recipe-not-object", S["The recipe must be a JSON object."]);
            }
            else
            {
                stepCount = await ValidateRootAsync(root, context, cancellationToken);
            }
        }
        catch (JsonException exception)
        {
            context.AddError(
                "recipe-invalid-json",
                S["The recipe isn't valid JSON, at line {0}, position {1}.",
                    exception.LineNumber + 1, exception.BytePositionInLine + 1]);
        }
        catch (IOException)
        {
            context.AddError("recipe-unreadable", S["The recipe file can't be read."]);
        }

        // A result is built on every path that doesn't throw, failed reads included.
        return CreateResult(context.Findings, stepCount);
    }

    /// <summary>
    /// Produces a result with the same notice as a full validation, with one error, Valid false,
    /// ErrorCount 1 and StepCount 0.
    /// </summary>
    public RecipeValidationResult CreateFailure(string code, string message)
        => CreateResult(
        [
            new RecipeValidationFinding { Severity = "error", Code = code, Message = message }
        ], 0);

    private RecipeValidationResult CreateResult(
        ICollection<RecipeValidationFinding> findings,
        int stepCount)
    {
        // Severities are compared as exact strings. A finding whose severity is neither "error"
        // nor "warning" counts toward neither total but is still listed.
        var errorCount = findings.Count(finding => finding.Severity == "error");

        return new RecipeValidationResult
        {
            Valid = errorCount == 0,
            Notice = S["A valid result doesn't guarantee that execution succeeds: nothing was applied, scripts weren't evaluated, and a step can still fail on its data."],
            StepCount = stepCount,
            ErrorCount = errorCount,
            WarningCount = findings.Count(finding => finding.Severity == "warning"),
            Findings = [.. findings],
        };
    }

    /// <summary>
    /// Returns the number of array entries visited, non-object and nameless ones included. For
    /// example, steps [{"name":"A"}, 5] give 2.
    /// </summary>
    private async Task<int> ValidateRootAsync(
        JsonElement root,
        RecipeValidationContext context,
        CancellationToken cancellationToken)
    {
        // The variables property is optional; only a present value of another kind, JSON null
        // included, is an error.
        if (root.TryGetProperty("variables", out var variables) &&
            variables.ValueKind != JsonValueKind.Object)
        {
            context.AddError("recipe-invalid-variables", S["The 'variables' property of a recipe must be an object."]);
        }

        // Without a steps array, no steps are examined and the count is 0. An earlier variables
        // error is still kept.
        if (!root.TryGetProperty("steps", out var steps) ||
            steps.ValueKind != JsonValueKind.Array)
        {
            context.AddError("recipe-no-steps", S["A recipe requires a 'steps' array."]);

            return 0;
        }

        // Materialized once so that both queries below see the same handlers.
        var handlers = _stepHandlers.ToArray();
        // Null StepNames add nothing. The set ignores case, so a handler declaring "Content"
        // covers a step named "content".
        var stepNames = handlers
            .SelectMany(handler => handler.StepNames ?? [])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hasUndeclaredHandler = handlers.Any(handler => handler.StepNames == null);

        var index = 0;

        foreach (var step in steps.EnumerateArray())
        {
            // Cancellation is checked between steps, and its exception isn't caught by
            // ValidateAsync.
            cancellationToken.ThrowIfCancellationRequested();

            // The index advances before any check, so rejected entries still count. Clearing the
            // name and data keeps a rejected step from carrying the previous step's values in the
            // context.
            context.StepIndex = index++;
            context.StepName = null;
            context.Step = null;

            if (step.ValueKind != JsonValueKind.Object)
            {
                context.AddError("step-not-object", S["A step must be a JSON object."]);

                continue;
            }

            // A missing, non-string, empty or whitespace-only name is rejected, and the step is
            // not checked further.
            if (!step.TryGetProperty("name", out var nameElement) ||
                nameElement.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(nameElement.GetString()))
            {
                context.AddError(
                    "step-no-name",
                    S["A step requires a 'name' string. Without it no handler processes the step, and the execution still succeeds."]);

                continue;
            }

            context.StepName = nameElement.GetString();
            context.Step = JsonObject.Create(step);

            // The handler check runs before this step's validators, so it sees only context state
            // that earlier steps left behind.
            ValidateHandler(context, stepNames, hasUndeclaredHandler);
            await ValidatePropertiesAsync(context);
            ValidateScripts(step, context);
        }

        return index;
    }

    /// <summary>
    /// Decides in order: a declared name passes silently, then an undeclared handler gives a
    /// warning, then pending feature changes give a warning, and otherwise the step is an error.
    /// </summary>
    private void ValidateHandler(
        RecipeValidationContext context,
        HashSet<string> stepNames,
        bool hasUndeclaredHandler)
    {
        if (stepNames.Contains(context.StepName))
        {
            return;
        }

        if (hasUndeclaredHandler)
        {
            // A handler that doesn't declare its steps may process any name.
            context.AddWarning(
                "step-handler-unverified",
                S["No enabled feature declares a handler for the step '{0}', but a registered handler doesn't declare its steps and may process it. If none does, the execution skips this step and still succeeds.", context.StepName]);

            return;
        }

        // These values live on the shared context, which carries state recorded while earlier
        // steps were validated.
        if (context.FeaturesMayChange || context.PendingFeatures.Count > 0)
        {
            // An earlier step enables features, a later feature's handler may provide it.
            context.AddWarning(
                "step-handler-unverified",
                S["No enabled feature handles the step '{0}'. An earlier step changes the enabled features, which may provide its handler, but that can't be checked before they are enabled. If none does, the execution skips this step and still succeeds.", context.StepName]);

            return;
        }

        context.AddError(
            "unknown-step",
            S["No enabled feature handles the step '{0}'. The execution would skip this step and still succeed.", context.StepName]);
    }

    /// <summary>
    /// Every validator with a matching name runs, in enumeration order. A JsonException from one
    /// becomes a step-invalid error and the next validator still runs, but other exceptions
    /// propagate.
    /// </summary>
    private async Task ValidatePropertiesAsync(RecipeValidationContext context)
    {
        foreach (var validator in _stepValidators)
        {
            if (!string.Equals(validator.StepName, context.StepName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                await validator.ValidateAsync(context);
            }
            catch (JsonException)
            {
                context.AddError(
                    "step-invalid",
                    S["The properties of the step '{0}' don't have the expected types.", context.StepName]);
            }
        }
    }

    /// <summary>
    /// Adds at most one info finding per step, holding the total number of expression scripts. File
    /// scripts are checked immediately instead of being counted.
    /// </summary>
    private void ValidateScripts(JsonElement step, RecipeValidationContext context)
    {
        var scripts = 0;

        VisitScripts(step, context, ref scripts);

        if (scripts > 0)
        {
            context.AddInfo(
                "scripts-not-evaluated",
                S["This step has {0} script expressions, which only the execution evaluates.", scripts]);
        }
    }

    /// <summary>
    /// Recurses through arrays and object property values. Numbers, booleans and null are ignored,
    /// and the count is shared through the ref parameter.
    /// </summary>
    private void VisitScripts(JsonElement element, RecipeValidationContext context, ref int scripts)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    VisitScripts(item, context, ref scripts);
                }

                break;

            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    VisitScripts(property.Value, context, ref scripts);
                }

                break;

            case JsonValueKind.String:
                var text = element.GetString();

                if (!RecipeValidationContext.IsScript(text))
                {
                    break;
                }

                // Trim strips every bracket at both ends, not just one pair;
                // "[file:text('a.txt')]" becomes "file:text('a.txt')".
                var script = text.Trim('[', ']');

                if (script.StartsWith(FilePrefix, StringComparison.Ordinal))
                {
                    ValidateFileScript(script[FilePrefix.Length..], context);
                }
                else
                {
                    scripts++;
                }

                break;
        }
    }

    private void ValidateFileScript(string script, RecipeValidationContext context)
    {
        string path = null;

        // A length of at least 8 covers "text('" plus "')", so a string like "text(')" can't match
        // with overlapping ends. "text('data/a.json')" yields "data/a.json".
        if (script.Length >= 8 && script.StartsWith("text('", StringComparison.Ordinal) &&
            script.EndsWith("')", StringComparison.Ordinal))
        {
            path = script[6..^2];
        }
        else if (script.Length >= 10 && script.StartsWith("base64('", StringComparison.Ordinal) &&
            script.EndsWith("')", StringComparison.Ordinal))
        {
            // The base64 form needs at least 10 characters for the same reason, with its
            // 8-character prefix.
            path = script[8..^2];
        }

        // This catches any other form as well as an empty path such as text('').
        if (string.IsNullOrEmpty(path))
        {
            context.AddError(
                "file-script-invalid",
                S["The file script '{0}' isn't supported. Use text('path') or base64('path').", script]);

            return;
        }

        // The path resolves against the recipe's BasePath through its FileProvider. Only existence
        // is checked; the file is not read.
        if (!context.Recipe.FileProvider.GetRelativeFileInfo(context.Recipe.BasePath, path).Exists)
        {
            context.AddError(
                "file-not-found",
                S["The file '{0}' doesn't exist in the recipe's files.", path]);
        }
    }
}
