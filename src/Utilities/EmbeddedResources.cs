namespace PriveRex.Utilities;

/// <summary>
/// Reads the files built into the program (EmbeddedResource items of the project file).
/// </summary>
public static class EmbeddedResources
{
    public static string GetEmbeddedResourceString(string resourceName)
    {
        using var stream = typeof(EmbeddedResources).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException("No embedded resource " + resourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
