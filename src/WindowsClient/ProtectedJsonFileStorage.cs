/*
 * Stores one JSON document in a single file, encrypted with Windows DPAPI for the current user,
 * behind the IJsonStorage contract. A read decrypts and parses the whole file. A write serializes,
 * encrypts and stages the bytes in a sibling .tmp file. It then checks that the staged bytes
 * decrypt and parse before swapping them in. Expected crypto, JSON and file-system failures are
 * wrapped in AccountStorageException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using XboxAuthNet.Game.Accounts.JsonStorage;

namespace QuareNo;

/// <summary>Per-user encrypted JSON storage for Microsoft account sessions.</summary>
internal sealed class ProtectedJsonFileStorage : IJsonStorage
{
    private readonly string _filePath;

    internal ProtectedJsonFileStorage(string filePath)
    {
        _filePath = filePath;
    }

    public JsonNode? ReadAsJsonNode()
    {
        // A missing file means nothing has been stored yet, so it returns null instead of failing.
        if (!File.Exists(_filePath))
        {
            return null;
        }

        try
        {
            byte[] encrypted = File.ReadAllBytes(_filePath);
            // No extra entropy is used. Decryption only succeeds under the same Windows user that
            // encrypted the data; otherwise the CryptographicException is wrapped below.
            byte[] plain = ProtectedData.Unprotect(encrypted, optionalEntropy: null, DataProtectionScope.CurrentUser);
            return JsonNode.Parse(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            throw new AccountStorageException("The encrypted account store could not be read. It was not changed.", ex);
        }
    }

    public void Write(JsonNode node, JsonSerializerOptions serializerOptions)
    {
        // The temp name is fixed and sits next to the target, so the final swap stays on one
        // volume. Leftover bytes from an earlier failed write are overwritten.
        string temporaryPath = _filePath + ".tmp";
        try
        {
            using var json = new MemoryStream();
            JsonSerializer.Serialize(json, node, serializerOptions);
            byte[] encrypted = ProtectedData.Protect(json.ToArray(), optionalEntropy: null, DataProtectionScope.CurrentUser);

            string? parent = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            File.WriteAllBytes(temporaryPath, encrypted);
            // Never replace a good store with bytes that cannot be read back.
            byte[] writtenEncrypted = File.ReadAllBytes(temporaryPath);
            byte[] writtenPlain = ProtectedData.Unprotect(writtenEncrypted, optionalEntropy: null, DataProtectionScope.CurrentUser);
            // The parsed result is thrown away; parsing only proves the round trip.
            _ = JsonNode.Parse(writtenPlain)?.ToJsonString();

            if (File.Exists(_filePath))
            {
                // File.Replace needs an existing destination and keeps no backup here. The first
                // write therefore uses Move instead.
                File.Replace(temporaryPath, _filePath, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, _filePath);
            }
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Only the temp file is cleaned up, because the target is not touched before the final
            // swap.
            TryDeleteTemporary(temporaryPath);
            throw new AccountStorageException("The encrypted account store could not be updated atomically.", ex);
        }
    }

    private static void TryDeleteTemporary(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The original account file is intact; do not hide the actionable storage failure.
        }
    }
}
