namespace Office3Convert.Core;

/// <summary>
/// One signature over a delivery manifest, pairing the manifest's byte length and SHA-256 with the
/// key fingerprint and algorithm used.
/// </summary>
public sealed record DeliverySignature(
    int SchemaVersion,
    string Algorithm,
    string KeyFingerprint,
    long ManifestBytes,
    string ManifestSha256,
    string Signature);

public sealed record DeliveryKeyPair(
    string PrivateKeyPath,
    string PublicKeyPath,
    string KeyFingerprint);

public sealed record DeliverySignatureExport(
    string SignaturePath,
    string KeyFingerprint,
    bool Skipped);

public sealed record SignedDeliveryVerification(
    DeliverySignatureStatus SignatureStatus,
    string KeyFingerprint,
    DeliveryVerification Delivery)
{
    /// <summary>
    /// Succeeds only when the signature status is Valid and the delivery check passed; a null
    /// Delivery compares as not true, so it counts as a failure.
    /// </summary>
    public bool Succeeded =>
        SignatureStatus == DeliverySignatureStatus.Valid &&
        Delivery?.Succeeded == true;
}
