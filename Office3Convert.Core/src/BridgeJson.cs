using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;

/// <summary>
/// JSON between the host and the Worker. Passwords never go into the request file: they travel
/// apart, as a secrets object on the Worker's standard input.
/// </summary>
public static class BridgeJson
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private static readonly string[] SecretNames = [nameof(ConversionRequest.InputPassword), nameof(ConversionRequest.OwnerPassword), nameof(ConversionRequest.UserPassword)];

    /// <summary>The request without its three passwords.</summary>
    public static string SerializeRequest(ConversionRequest request)
    {
        var node = JsonSerializer.SerializeToNode(request, Json)!.AsObject();
        foreach (var name in SecretNames) node.Remove(name);
        return node.ToJsonString(Json);
    }

    public static ConversionRequest DeserializeRequest(string json) =>
        JsonSerializer.Deserialize<ConversionRequest>(json, Json) ?? throw new JsonException("The Worker request is empty.");

    /// <summary>Only the three passwords, e.g. {"InputPassword":"a","OwnerPassword":null,"UserPassword":null}.</summary>
    public static string SerializeSecrets(ConversionRequest request) => JsonSerializer.Serialize(new
    {
        request.InputPassword,
        request.OwnerPassword,
        request.UserPassword
    });

    /// <summary>
    /// Returns a copy of the request whose three passwords are replaced by the object's values,
    /// names matched ignoring case; a password the object leaves out becomes null, so "{}" clears
    /// them all. The request passed in is not changed.
    /// </summary>
    public static ConversionRequest ApplySecrets(ConversionRequest request, string secretsJson)
    {
        var secrets = JsonNode.Parse(secretsJson) as JsonObject ?? throw new JsonException("Secrets must be a JSON object.");
        var copy = (ConversionRequest)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(request, null)!;
        foreach (var name in SecretNames)
        {
            string? value = null;
            foreach (var property in secrets)
                if (string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase) && property.Value is not null)
                    value = property.Value.GetValue<string>();
            typeof(ConversionRequest).GetProperty(name)!.SetValue(copy, value);
        }
        return copy;
    }

    public static string SerializeResponse(BridgeConversionResponse response) => JsonSerializer.Serialize(response, Json);

    public static BridgeConversionResponse DeserializeResponse(string json) =>
        JsonSerializer.Deserialize<BridgeConversionResponse>(json, Json) ?? throw new JsonException("The Worker response is empty.");
}
