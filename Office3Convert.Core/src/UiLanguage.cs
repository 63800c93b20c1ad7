/*
 * Defines a UI language entry: a code and its native display name.
 */
using System.Text.Json;

namespace Office3Convert.Core;

public sealed record UiLanguage(string Code, string NativeName);
