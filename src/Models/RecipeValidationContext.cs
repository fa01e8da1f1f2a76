using System.Text.Json.Nodes;

namespace OrchardCore.Recipes.Models;

public sealed class RecipeValidationContext
{
    public RecipeDescriptor Recipe { get; set; }

    public int? StepIndex { get; set; }

    public string StepName { get; set; }

    public JsonObject Step { get; set; }

    /// <summary>
    /// Set by the validator of a step that changes the enabled features in a way it can't list.
    /// </summary>
    public bool FeaturesMayChange { get; set; }

    /// <summary>
    /// The features that earlier steps enable, added by their validators.
    /// </summary>
    public HashSet<string> PendingFeatures { get; } = [];

    public List<RecipeValidationFinding> Findings { get; } = [];

    public void AddError(string code, string message) => Add("error", code, message);

    public void AddWarning(string code, string message) => Add("warning", code, message);

    public void AddInfo(string code, string message) => Add("info", code, message);

    /// <summary>
    /// Whether the value is a script expression, written in brackets such as "[js: uuid()]".
    /// </summary>
    public static bool IsScript(string value)
        => value is { Length: > 2 } && value[0] == '[' && value[^1] == ']';

    private void Add(string severity, string code, string message)
        => Findings.Add(new RecipeValidationFinding
        {
            Severity = severity,
            Code = code,
            Message = message,
            StepIndex = StepIndex,
            StepName = StepName,
        });
}
