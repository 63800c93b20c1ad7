/*
 * Creates an RSA-3072 key pair whose private half is DPAPI-protected for the current Windows user,
 * signs a delivery manifest with that key, and verifies a signature against a public key whose
 * fingerprint the caller must supply. Key and signature records are JSON files written into
 * ConversionOutputTransaction staging and committed at the end. Signatures cover the manifest
 * bytes prefixed by a signature domain label, while fingerprints hash a separate key domain label
 * plus modulus and exponent. Verify checks key trust, record format, manifest length and hash,
 * then the RSA signature, and runs DeliveryManifestStore.Verify on the delivered files only when
 * all of these pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Office3Convert.Core;

/// <summary>RSA signature over a delivery manifest; the private key is DPAPI protected and kept outside the delivered package.</summary>
public static class DeliveryManifestSignature
{
    /// <summary>
    /// Written into both the public key and the signature records and compared exactly on read, so
    /// changing it makes every existing key and signature unreadable.
    /// </summary>
    public const string Algorithm = "RSA3072-SHA256-PKCS1";
    /// <summary>
    /// Stored in each ProtectedKey record; Sign rejects a record whose Protection differs.
    /// </summary>
    private const string Protection = "DPAPI-CurrentUser";
    private const int KeyBits = 3072;
    /// <summary>
    /// The trailing NUL ends the label before the manifest bytes, and SigningHash prepends it so
    /// the signed digest differs from the plain manifest SHA-256 stored in the signature record.
    /// </summary>
    private static readonly byte[] SignatureDomain = System.Text.Encoding.ASCII.GetBytes("Office3 delivery manifest signature v1\0");
    /// <summary>
    /// Prepended by Fingerprint, so a key fingerprint can never equal a SigningHash or Hash result
    /// over the same bytes.
    /// </summary>
    private static readonly byte[] KeyDomain = System.Text.Encoding.ASCII.GetBytes("Office3 delivery public key v1\0");
    /// <summary>
    /// Passed as entropy to both Protect and Unprotect; the blob decrypts only with this exact
    /// value under the same Windows user.
    /// </summary>
    private static readonly byte[] KeyEntropy = System.Text.Encoding.ASCII.GetBytes("Office3 delivery private key v1");
    /// <summary>
    /// Copies the shared import options, adding indentation and a depth limit of 8 that matches the
    /// JsonDocument check in ReadJson.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(DesktopTaskImport.JsonOptions) { WriteIndented = true, MaxDepth = 8 };
    /// <summary>
    /// On-disk private key record; KeyFingerprint lets Sign confirm that the decrypted key is the
    /// one the record claims.
    /// </summary>
    private sealed record ProtectedKey(int SchemaVersion, string Protection, string KeyFingerprint, string ProtectedBlob);

    public static DeliveryKeyPair CreateKeyPair(string directory, string deliveryRoot, System.Threading.CancellationToken token = default)
    {
        // OutsideDelivery rejects a key directory equal to or under the delivery root, so the
        // private key cannot end up inside the package.
        token.ThrowIfCancellationRequested(); directory = SafePath(directory); deliveryRoot = SafePath(deliveryRoot); OutsideDelivery(directory, deliveryRoot);
        string privatePath = Path.Combine(directory, "delivery-private.o3key"), publicPath = Path.Combine(directory, "delivery-public.json");
        // Both names are checked as files and as directories, so a key pair is never written over
        // or beside an existing one.
        if (File.Exists(privatePath) || Directory.Exists(privatePath) || File.Exists(publicPath) || Directory.Exists(publicPath))
            throw new IOException(UiText.T("密钥文件已存在，请选择新的密钥目录；不会覆盖已有密钥。"));
        using var rsa = NewRsa();
        var key = ToPublic(rsa); string fingerprint = Fingerprint(key); byte[]? privateBlob = null;
        try
        {
            // Includes the private parameters; the finally block zeroes this buffer once it has
            // been protected.
            privateBlob = rsa.ExportCspBlob(true);
            byte[] protectedBlob = System.Security.Cryptography.ProtectedData.Protect(privateBlob, KeyEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var secret = new ProtectedKey(1, Protection, fingerprint, Convert.ToBase64String(protectedBlob));
            // Reject policy over the key directory; nothing appears at the final names until
            // Commit moves both staged files together.
            token.ThrowIfCancellationRequested(); using var tx = new ConversionOutputTransaction(directory, OutputPathPolicy.Reject, []);
            string privateTemp = Path.Combine(tx.StagingDirectory, Path.GetFileName(privatePath)), publicTemp = Path.Combine(tx.StagingDirectory, Path.GetFileName(publicPath));
            AtomicFile.WriteAllText(privateTemp, System.Text.Json.JsonSerializer.Serialize(secret, Json)); AtomicFile.WriteAllText(publicTemp, System.Text.Json.JsonSerializer.Serialize(key, Json));
            // Result discarded: these calls only re-run the reparse-point check on the final names
            // just before commit.
            SafePath(privatePath); SafePath(publicPath); token.ThrowIfCancellationRequested(); tx.Commit([privateTemp, publicTemp]);
            return new DeliveryKeyPair(privatePath, publicPath, fingerprint);
        }
        finally { if (privateBlob != null) Array.Clear(privateBlob, 0, privateBlob.Length); }
    }


    /// <summary>
    /// Returns the committed signature path and key fingerprint, or a skipped result when
    /// SkipExisting finds a signature already there.
    /// </summary>
    public static DeliverySignatureExport Sign(string manifestPath, string deliveryRoot, string privateKeyPath, string signaturePath, OutputPathPolicy policy = OutputPathPolicy.UniqueName, System.Threading.CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); manifestPath = SafePath(manifestPath); deliveryRoot = SafePath(deliveryRoot); privateKeyPath = SafePath(privateKeyPath); signaturePath = SafePath(signaturePath);
        OutsideDelivery(privateKeyPath, deliveryRoot);
        if (!Path.GetExtension(signaturePath).Equals(".json", StringComparison.OrdinalIgnoreCase) || !Enum.IsDefined(typeof(OutputPathPolicy), policy)) throw new ArgumentException(UiText.T("签名文件使用.json及有效输出策略。"));
        // The manifest handle is opened before loading and kept open with FileShare.Read, so the
        // bytes signed later come from this handle while other writers are shut out.
        using var manifest = Open(manifestPath, 16 * 1024 * 1024); var manifestModel = DeliveryManifestStore.Load(manifestPath);
        // Full paths of every delivered file plus the manifest, the private key and its sibling
        // public key file; the signature may replace none of them.
        string[] forbidden = manifestModel.Files.Select(file => DeliveryManifestStore.Resolve(deliveryRoot, file.RelativePath)).Append(manifestPath).Append(privateKeyPath).Append(Path.Combine(Path.GetDirectoryName(privateKeyPath)!, "delivery-public.json")).ToArray();
        if (forbidden.Contains(signaturePath, StringComparer.OrdinalIgnoreCase)) throw new IOException(UiText.T("签名文件不能覆盖清单、密钥或交付文件。"));
        using var privateStream = Open(privateKeyPath, 32 * 1024);
        var secret = ReadJson<ProtectedKey>(privateStream, token);
        // The fingerprint must be 64 hex characters before any decryption is attempted.
        if (secret.SchemaVersion != 1 || secret.Protection != Protection || !IsHash(secret.KeyFingerprint)) throw new InvalidDataException(UiText.T("私钥保护格式无效。"));
        // Accepts a protected blob of 256 to 16384 bytes in canonical base64.
        byte[] protectedBlob = Base64(secret.ProtectedBlob, 256, 16 * 1024); byte[]? privateBlob = null;
        try
        {
            // DPAPI failure means another user or machine, or altered entropy; the exception is
            // rethrown with a readable message.
            try { privateBlob = System.Security.Cryptography.ProtectedData.Unprotect(protectedBlob, KeyEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
            catch (System.Security.Cryptography.CryptographicException) { throw new System.Security.Cryptography.CryptographicException(UiText.T("私钥无法由当前Windows账户解密。")); }
            using var rsa = NewRsa();
            try { rsa.ImportCspBlob(privateBlob); } catch (System.Security.Cryptography.CryptographicException) { throw new System.Security.Cryptography.CryptographicException(UiText.T("私钥内容无效。")); }
            // A blob holding only public parameters, or any size other than 3072 bits, is refused.
            if (rsa.PublicOnly || rsa.KeySize != KeyBits) throw new InvalidDataException(UiText.T("必须使用Office3生成的3072位私钥。"));
            string fingerprint = Fingerprint(ToPublic(rsa));
            // Guards against a record whose blob and fingerprint come from different keys.
            if (!fingerprint.Equals(secret.KeyFingerprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(UiText.T("私钥指纹不匹配。"));
            // Reads from position 0 of the handle opened earlier, not from a fresh open of the
            // path.
            byte[] manifestBytes = ReadBytes(manifest, token);
            byte[] signature = rsa.SignHash(SigningHash(manifestBytes), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            // Records both the manifest length and its plain SHA-256, which Verify compares before
            // doing any RSA work.
            var model = new DeliverySignature(1, Algorithm, fingerprint, manifestBytes.Length, Hash(manifestBytes), Convert.ToBase64String(signature));
            // With SkipExisting, an existing signature is reported as skipped (true) instead of
            // throwing. A race at commit ends the same way.
            token.ThrowIfCancellationRequested(); if (policy == OutputPathPolicy.SkipExisting && File.Exists(signaturePath)) return new DeliverySignatureExport(signaturePath, fingerprint, true);
            // Uses the caller's policy in the signature's own directory, with the forbidden list
            // passed on to Commit.
            using var tx = new ConversionOutputTransaction(Path.GetDirectoryName(signaturePath)!, policy, forbidden); string temp = Path.Combine(tx.StagingDirectory, Path.GetFileName(signaturePath));
            AtomicFile.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(model, Json)); SafePath(signaturePath); token.ThrowIfCancellationRequested();
            // The returned path is whatever Commit yields, which can differ from signaturePath.
            try { return new DeliverySignatureExport(tx.Commit([temp]).Single(), fingerprint, false); }
            catch (OutputAlreadyExistsException) when (policy == OutputPathPolicy.SkipExisting) { return new DeliverySignatureExport(signaturePath, fingerprint, true); }
        }
        finally { if (privateBlob != null) Array.Clear(privateBlob, 0, privateBlob.Length); }
    }

    /// <summary>
    /// Trust and content mismatches come back as a status with the actual fingerprint; malformed
    /// keys or signature records throw instead.
    /// </summary>
    public static SignedDeliveryVerification Verify(string manifestPath, string deliveryRoot, string signaturePath, string publicKeyPath, string trustedFingerprint, System.Threading.CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The caller must supply a fingerprint obtained out of band; an empty or short value fails
        // here before any file is opened.
        if (!IsHash(trustedFingerprint)) throw new ArgumentException(UiText.T("验签必须提供通过独立可信渠道核对的64位SHA-256公钥指纹。"));
        manifestPath = SafePath(manifestPath); deliveryRoot = SafePath(deliveryRoot);
        using var manifest = Open(manifestPath, 16 * 1024 * 1024); using var keyStream = Open(SafePath(publicKeyPath), 4096);
        var key = ReadJson<DeliveryPublicKey>(keyStream, token); string actual = Fingerprint(key);
        // An untrusted key ends the check before the signature file is even opened.
        if (!actual.Equals(trustedFingerprint, StringComparison.OrdinalIgnoreCase)) return new SignedDeliveryVerification(DeliverySignatureStatus.UntrustedKey, actual, null);
        using var signatureStream = Open(SafePath(signaturePath), 8 * 1024); var signature = ReadJson<DeliverySignature>(signatureStream, token);
        if (signature.SchemaVersion != 1 || signature.Algorithm != Algorithm || !IsHash(signature.KeyFingerprint) || !IsHash(signature.ManifestSha256) || signature.ManifestBytes < 1 || signature.ManifestBytes > 16 * 1024 * 1024) throw new InvalidDataException(UiText.T("签名格式或算法无效。"));
        // Exactly 384 bytes, the length of a 3072-bit RSA signature.
        byte[] signatureBytes = Base64(signature.Signature, 384, 384);
        // A signature made with another key is reported as UntrustedKey rather than as a bad
        // signature.
        if (!actual.Equals(signature.KeyFingerprint, StringComparison.OrdinalIgnoreCase)) return new SignedDeliveryVerification(DeliverySignatureStatus.UntrustedKey, actual, null);
        byte[] manifestBytes = ReadBytes(manifest, token);
        // Length and plain hash are compared first, so a changed manifest reports ManifestMismatch
        // without RSA work.
        if (manifestBytes.Length != signature.ManifestBytes || !Hash(manifestBytes).Equals(signature.ManifestSha256, StringComparison.OrdinalIgnoreCase)) return new SignedDeliveryVerification(DeliverySignatureStatus.ManifestMismatch, actual, null);
        using var rsa = NewRsa(); rsa.ImportParameters(Parameters(key));
        if (!rsa.VerifyHash(SigningHash(manifestBytes), signatureBytes, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1)) return new SignedDeliveryVerification(DeliverySignatureStatus.SignatureMismatch, actual, null);
        // File-level results are only produced, and only non-null, when the signature is valid.
        token.ThrowIfCancellationRequested(); return new SignedDeliveryVerification(DeliverySignatureStatus.Valid, actual, DeliveryManifestStore.Verify(manifestPath, deliveryRoot, token));
    }

    /// <summary>
    /// Ephemeral, unpersisted key container with prompts disabled, so no key is left in the user's
    /// CSP store.
    /// </summary>
    private static RSACryptoServiceProvider NewRsa() => new(KeyBits, new System.Security.Cryptography.CspParameters(24) { Flags = System.Security.Cryptography.CspProviderFlags.NoPrompt | System.Security.Cryptography.CspProviderFlags.CreateEphemeralKey }) { PersistKeyInCsp = false };
    private static DeliveryPublicKey ToPublic(RSA rsa) { var p = rsa.ExportParameters(false); return new(1, Algorithm, Convert.ToBase64String(p.Modulus!), Convert.ToBase64String(p.Exponent!)); }
    private static RSAParameters Parameters(DeliveryPublicKey key)
    {
        if (key.SchemaVersion != 1 || key.Algorithm != Algorithm) throw new InvalidDataException(UiText.T("公钥格式或算法无效。"));
        // Modulus must decode to exactly 384 bytes and exponent to exactly 3 bytes.
        byte[] n = Base64(key.Modulus, 384, 384), e = Base64(key.Exponent, 3, 3);
        // Top bit set means a full 3072-bit modulus, low bit set means odd, and bytes 01 00 01 are
        // exponent 65537.
        if ((n[0] & 0x80) == 0 || (n[n.Length - 1] & 1) == 0 || !e.AsSpan().SequenceEqual(stackalloc byte[] { 1, 0, 1 })) throw new InvalidDataException(UiText.T("公钥参数无效。"));
        return new RSAParameters { Modulus = n, Exponent = e };
    }
    private static string Fingerprint(DeliveryPublicKey key)
    {
        // Parameters validates first, so a malformed key throws instead of receiving a
        // fingerprint.
        var p = Parameters(key); using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        hash.AppendData(KeyDomain); hash.AppendData(p.Modulus!); hash.AppendData(p.Exponent!); return PlatformCompatibility.ToHexString(hash.GetHashAndReset());
    }
    private static byte[] SigningHash(byte[] bytes) { using var h = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256); h.AppendData(SignatureDomain); h.AppendData(bytes); return h.GetHashAndReset(); }
    private static string Hash(byte[] bytes) { using var sha = System.Security.Cryptography.SHA256.Create(); return PlatformCompatibility.ToHexString(sha.ComputeHash(bytes)); }
    /// <summary>
    /// Exactly 64 hex characters of either case; null fails.
    /// </summary>
    private static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    private static byte[] Base64(string? value, int minBytes, int maxBytes)
    {
        // Caps text length before decoding: for 384 bytes, (386 / 3) * 4 = 512 characters; for 3
        // bytes, 4.
        if (value == null || value.Length > (maxBytes + 2) / 3 * 4) throw new InvalidDataException(UiText.T("密钥或签名编码无效。"));
        byte[] bytes; try { bytes = Convert.FromBase64String(value); } catch (FormatException) { throw new InvalidDataException(UiText.T("密钥或签名编码无效。")); }
        // Re-encoding must reproduce the input exactly, so whitespace or non-canonical padding is
        // rejected and each value has one accepted text.
        if (bytes.Length < minBytes || bytes.Length > maxBytes || Convert.ToBase64String(bytes) != value) throw new InvalidDataException(UiText.T("密钥或签名编码无效。")); return bytes;
    }
    private static T ReadJson<T>(Stream stream, System.Threading.CancellationToken token)
    {
        // Parsed once as a document to check its shape before typed deserialization of the same
        // bytes.
        byte[] bytes = ReadBytes(stream, token); using var document = System.Text.Json.JsonDocument.Parse(bytes, new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) throw new InvalidDataException(UiText.T("签名或密钥必须是JSON对象。"));
        var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Top-level names that repeat, ignoring case, are rejected, so two fields can never
        // compete to set one property.
        foreach (var property in document.RootElement.EnumerateObject()) if (!names.Add(property.Name)) throw new InvalidDataException(UiText.T("签名或密钥包含重复字段。"));
        return System.Text.Json.JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException(UiText.T("签名或密钥为空。"));
    }
    private static byte[] ReadBytes(Stream stream, System.Threading.CancellationToken token)
    {
        // Length comes from the open stream, already bounded by Open; the checked cast throws
        // rather than wrapping.
        byte[] bytes = new byte[checked((int)stream.Length)]; stream.Position = 0; int offset = 0;
        // Reads in 64 KiB chunks; a zero-byte read before the buffer fills means the file shrank
        // after its length was taken.
        while (offset < bytes.Length) { token.ThrowIfCancellationRequested(); int read = stream.Read(bytes, offset, Math.Min(64 * 1024, bytes.Length - offset)); if (read == 0) throw new EndOfStreamException(UiText.T("读取期间文件已变化。")); offset += read; }
        token.ThrowIfCancellationRequested(); return bytes;
    }
    /// <summary>
    /// Rejects reparse points, then empty files and files over the caller's limit, disposing the
    /// stream before throwing.
    /// </summary>
    private static FileStream Open(string path, long limit) { DeliveryManifestStore.RejectReparse(path); var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); if (s.Length <= 0 || s.Length > limit) { s.Dispose(); throw new InvalidDataException(UiText.T("签名、密钥或清单文件大小超限或为空。")); } return s; }
    /// <summary>
    /// Normalizes to a full path before the reparse check, so callers compare and store full paths.
    /// </summary>
    private static string SafePath(string path) { string full = Path.GetFullPath(path); DeliveryManifestStore.RejectReparse(full); return full; }
    /// <summary>
    /// The separator is appended before the prefix test, so with root C:\out the path C:\out2\key
    /// is outside but C:\out\key is inside.
    /// </summary>
    private static void OutsideDelivery(string path, string root) { root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); if (path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException(UiText.T("私钥必须保存在所选交付根目录之外；请勿将私钥放入交付包。")); }
}
public sealed record DeliveryOperationRef(Guid BatchId, int Sequence, ConversionOperation Operation);
