namespace Microsoft.Extensions.FileProviders;

public static class FileProviderExtensions
{
    /// <summary>
    /// Gets the file at a path relative to the base path within the provider.
    /// </summary>
    public static IFileInfo GetRelativeFileInfo(this IFileProvider fileProvider, string basePath, string path)
        => fileProvider.GetFileInfo(Path.Combine(basePath, path));
}
