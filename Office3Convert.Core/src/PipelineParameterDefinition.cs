using System;

namespace Office3Convert.Core;

/// <summary>
/// One editable pipeline step field. Name is a ConversionTaskSpec property; ValueType is that
/// property's type with Nullable removed, used to parse and to pick the editor.
/// </summary>
public sealed record PipelineParameterDefinition(string Name, string Label, string Group)
{
    public Type ValueType { get; } = Nullable.GetUnderlyingType(typeof(ConversionTaskSpec).GetProperty(Name)!.PropertyType)
        ?? typeof(ConversionTaskSpec).GetProperty(Name)!.PropertyType;
}
