using System.Security.Cryptography;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// A public key sidecar; it has only the verification half.
/// </summary>
public sealed record DeliveryPublicKey(
    int SchemaVersion,
    string Algorithm,
    string Modulus,
    string Exponent);
