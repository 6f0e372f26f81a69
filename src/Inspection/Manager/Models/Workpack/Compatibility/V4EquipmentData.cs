namespace LorraTix.Inspection.Manager.Models.Workpack.Compatibility;

using System.Reflection;

/// <summary>
/// This class is used to load the contributedData used by INSP40 v4 checksheets to be compatible with Seldetec v7
/// </summary>
public static class V4EquipmentData
{
    /// <summary>
    /// Every access reads the embedded resource again; nothing is cached.
    /// </summary>
    public static string Default { get { return LoadFromResource(); } }

    private static string LoadFromResource()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = "LorraTix.Data.V4EquipmentDataMap.json";

        // The name must match the embedded resource exactly. A null stream makes the StreamReader
        // constructor throw.
        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

public struct V4DataField
{
    public string Name { get; set; }
    public string Group { get; set; }
    public int ItemNo { get; set; }
    public int ColSpan { get; set; }
}
