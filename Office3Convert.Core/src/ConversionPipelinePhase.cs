namespace Office3Convert.Core;

/// <summary>The engine's own progress stages; the desktop labels them (UiLabels.Stage).</summary>
public static class ConversionPipelinePhase
{
    public const string Processing = "Processing";
    public const string Validating = "Validating";
    public const string Committing = "Committing";
}
