namespace LorraTix.ViewModels;

/// <summary>
/// A zoom level on the camera page's zoom strip. The label is also the command parameter that
/// selects it.
/// </summary>
public class ZoomPreset(string label, float value)
{
    public string Label { get; } = label;

    public float Value { get; } = value;
}
