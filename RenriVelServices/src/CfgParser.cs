namespace RenriVel.Services;

/// <summary>Reads the DiskDefs format definitions shipped in the program's diskdefs folder.</summary>
public static class CfgParser
{
    /// <summary>The text of the named definition file, or <c>null</c> where the program has none.</summary>
    public static string? ReadDefinition(string file)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "diskdefs", file);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
