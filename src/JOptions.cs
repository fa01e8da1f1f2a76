namespace System.Text.Json;

public static class JOptions
{
    /// <summary>
    /// The options that recipes are read with.
    /// </summary>
    public static readonly JsonDocumentOptions Document = new();
}
