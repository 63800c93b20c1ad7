/*
 * Holds up to three optional passwords for one pipeline step and parses them from a JSON `steps`
 * array under strict shape checks. `Read` caps the text size, requires an object root whose only
 * field is a `steps` array no longer than `stepCount`, and builds one instance per entry in order.
 * `Serialize` places the passwords in an otherwise empty `BurstPdf` request for `BridgeJson`.
 * `Dispose` nulls all three properties, after which `Values` is empty and `Serialize` carries no
 * passwords.
 */
namespace Office3Convert.Core;
public sealed class PipelineStepSecrets(
    string? inputPassword = null, string? ownerPassword = null, string? userPassword = null) :
    IDisposable
{
    public string? InputPassword { get; private set; } = inputPassword;
    public string? OwnerPassword { get; private set; } = ownerPassword;
    public string? UserPassword { get; private set; } = userPassword;

    /// <summary>
    /// Null and empty passwords are skipped, so this yields zero to three strings in input, owner,
    /// user order.
    /// </summary>
    public IEnumerable<string> Values => new[]
    {
        InputPassword, OwnerPassword, UserPassword
    }.Where(value => !string.IsNullOrEmpty(value)).Select(value => value!);

    public string Serialize() => BridgeJson.SerializeSecrets(new()
    {
        Operation = ConversionOperation.BurstPdf,
        ToolsDirectory = string.Empty,
        InputFiles = Array.Empty<string>(), OutputDirectory = string.Empty,
        InputPassword = InputPassword, OwnerPassword = OwnerPassword, UserPassword = UserPassword
    });

    /// <summary>
    /// Reads {"steps":[{"inputPassword":…,"ownerPassword":…,"userPassword":…}, …]} from the
    /// reader: entry n holds step n+1's passwords, and there are no more entries than steps.
    /// </summary>
    public static IReadOnlyList<PipelineStepSecrets> Read(TextReader reader, int stepCount)
    {
        var text = reader.ReadToEnd();
        // The limit counts UTF-16 characters of the read text, not encoded bytes: 1,048,576
        // characters.
        if (text.Length > 1024 * 1024) throw new InvalidDataException("Pipeline secrets exceed 1 MiB.");
        using var document = System.Text.Json.JsonDocument.Parse(text);
        CheckFields(document.RootElement, "steps");
        // A shorter array is accepted, so later steps simply have no entry; with `stepCount` 3, an
        // array of 4 entries is rejected.
        if (!document.RootElement.TryGetProperty("steps", out var steps) ||
            steps.ValueKind != System.Text.Json.JsonValueKind.Array || steps.GetArrayLength() > stepCount)
            throw new InvalidDataException("Pipeline secrets need a steps array with at most one entry per step.");
        var result = new List<PipelineStepSecrets>();
        try
        {
            foreach (var step in steps.EnumerateArray())
            {
                CheckFields(step, "inputPassword", "ownerPassword", "userPassword");
                result.Add(new(ReadPassword(step, "inputPassword"), ReadPassword(step, "ownerPassword"),
                    ReadPassword(step, "userPassword")));
            }
        }
        catch
        {
            // If any entry fails validation, the instances already built are cleared before the
            // exception propagates, so no partial list escapes.
            foreach (var secret in result) secret.Dispose();
            throw;
        }
        return result;
    }

    public void Dispose()
    {
        InputPassword = null;
        OwnerPassword = null;
        UserPassword = null;
    }

    private static string? ReadPassword(
        System.Text.Json.JsonElement step, string name)
    {
        // A missing field and an explicit JSON null both give null, while an empty string is
        // returned as-is and later dropped by `Values`.
        if (!step.TryGetProperty(name, out var value) ||
            value.ValueKind == System.Text.Json.JsonValueKind.Null) return null;
        if (value.ValueKind != System.Text.Json.JsonValueKind.String)
            throw new InvalidDataException("Invalid password value type.");
        return value.GetString();
    }

    private static void CheckFields(
        System.Text.Json.JsonElement value, params string[] allowed)
    {
        if (value.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new InvalidDataException("Expected secret object.");
        // Names match ordinally, so a differently cased field such as `InputPassword` is rejected,
        // and the set catches a name repeated within one object.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!allowed.Contains(property.Name, StringComparer.Ordinal) ||
                !seen.Add(property.Name))
                throw new InvalidDataException("Unexpected or duplicate secret field.");
    }
}
