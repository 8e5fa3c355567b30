/*
 * Stores each venue's vehicle types and prices as one JSON file on disk, and encrypts login tokens
 * with Windows DPAPI. TenantCache maps a venue code to a file under its root. Read checks that the
 * file belongs to the requested venue, and Write stamps the normalized code into the document
 * before replacing the file through a temporary copy. SaveCatalog chains Read and Write, so it
 * fails before writing if the existing file is unreadable or belongs to another venue.
 * DaldatraJson holds the shared serializer settings and money parsing. TenantKeyedSettings keeps
 * the last venue code and one protected sign-in token per venue in one settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Daldatra.Core
{
    public sealed record VehicleType(string Id, string Code, string Name);

    public sealed record CatalogPrices(
        decimal Ticket,
        IReadOnlyDictionary<string, decimal> ParkingByVehicleType)
    {
        /// <summary>
        /// A null id and a vehicle type without a price both give null, while a stored price of
        /// zero still comes back as 0.
        /// </summary>
        public decimal? ParkingFor(string vehicleTypeId) =>
            vehicleTypeId is not null && ParkingByVehicleType.TryGetValue(vehicleTypeId, out var amount)
                ? amount
                : null;
    }

    public sealed record CatalogSnapshot(
        IReadOnlyList<VehicleType> VehicleTypes,
        CatalogPrices Prices,
        DateTimeOffset FetchedAt);

    public sealed record TenantCacheDocument
    {
        /// <summary>
        /// New documents default to this version, and it is serialized as schemaVersion.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        public int SchemaVersion { get; init; } = CurrentSchemaVersion;
        public TenantIdentity? Tenant { get; init; }
        public CatalogSnapshot? Catalog { get; init; }
    }

    public sealed record TenantIdentity(string Code, string Name);

    public sealed class TenantCacheCorruptException : Exception
    {
        public TenantCacheCorruptException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }

    public sealed class TenantCache
    {
        public TenantCache() : this(DefaultRoot)
        {
        }

        /// <summary>
        /// The root is made absolute once, so a later change of working directory does not move the
        /// cache.
        /// </summary>
        public TenantCache(string root) => Root = Path.GetFullPath(root);

        public string Root { get; }

        public static string DefaultRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DALDATRA",
            "cache");

        /// <summary>
        /// A raw code may be passed; it is normalized before it becomes the file name, giving
        /// Root/&lt;normalized&gt;.json.
        /// </summary>
        public string PathFor(string code) => Path.Combine(Root, VenueCode.Normalize(code) + ".json");

        public TenantCacheDocument Read(string code)
        {
            var venue = VenueCode.Normalize(code);
            var path = PathFor(venue);
            // A missing file is not an error: the caller gets an empty document with no tenant and
            // no catalog, which SaveCatalog then fills.
            if (!File.Exists(path))
            {
                return new TenantCacheDocument();
            }

            TenantCacheDocument? document;
            try
            {
                document = JsonSerializer.Deserialize<TenantCacheDocument>(File.ReadAllBytes(path), DaldatraJson.Options);
            }
            catch (JsonException exception)
            {
                throw new TenantCacheCorruptException("Cache venue tidak dapat dibaca: " + path, exception);
            }

            // A file holding the JSON literal null deserializes to null and is treated as corrupt.
            if (document is null)
            {
                throw new TenantCacheCorruptException("Cache venue kosong: " + path);
            }
            if (document.Tenant is null)
            {
                // A cache without a recorded tenant is only accepted while it holds no catalog.
                return document.Catalog is null
                    ? document
                    : throw new TenantCacheCorruptException(
                        "Cache venue tidak menyebutkan venue pemiliknya: " + path);
            }
            // The stored code must match the requested normalized code, ignoring case, so a file
            // copied from another venue is rejected rather than showing that venue's prices.
            if (!string.Equals(document.Tenant.Code, venue, StringComparison.OrdinalIgnoreCase))
            {
                throw new TenantCacheCorruptException(
                    $"Cache venue milik {document.Tenant.Code}, bukan {venue}: {path}");
            }
            return document;
        }

        public void Write(string code, TenantCacheDocument document)
        {
            var venue = VenueCode.Normalize(code);
            var path = PathFor(venue);
            Directory.CreateDirectory(Root);
            // Tenant.Code is always overwritten with the code the file is named after, which keeps
            // Read's ownership check satisfied; a missing name becomes an empty string.
            var normalized = document with
            {
                Tenant = new TenantIdentity(venue, document.Tenant?.Name ?? string.Empty)
            };
            // The bytes go to a sibling .tmp file and are then moved over the target, so the cache
            // file is replaced in one step instead of being left half-written.
            var temp = path + ".tmp";
            try
            {
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(normalized, DaldatraJson.Options));
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // This also runs after a successful move, when the temp file is already gone, so
                // it only deletes leftovers from a failed write or move.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }

        public void SaveCatalog(string code, CatalogSnapshot catalog, TenantIdentity tenant)
        {
            // Reading first carries over fields other than tenant and catalog, such as the stored
            // SchemaVersion; a corrupt or foreign file throws here before anything is written.
            var current = Read(code);
            Write(code, current with { Tenant = tenant, Catalog = catalog });
        }
    }

    public static class DaldatraJson
    {
        /// <summary>
        /// Web defaults make property matching case-insensitive when reading, and the converter
        /// writes enums as their names rather than as numbers.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters = { new JsonStringEnumConverter() }
        };

        /// <summary>
        /// Money may arrive as a JSON string or a number. Strings parse with the invariant culture
        /// and thousands separators, so "12,500.75" becomes 12500.75. Any other kind, or an
        /// unparsable string, throws FormatException.
        /// </summary>
        public static decimal ReadMoney(JsonElement element) => element.ValueKind switch
        {
            JsonValueKind.String when decimal.TryParse(
                element.GetString(),
                System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed) => parsed,
            JsonValueKind.Number when element.TryGetDecimal(out var value) => value,
            _ => throw new FormatException("Nilai uang tidak dikenali: " + (element.ValueKind == JsonValueKind.Undefined ? "(tidak ada)" : element.GetRawText()))
        };
    }

    /// <summary>Current-Windows-user DPAPI. NEVER LocalMachine: that would let any local
    /// account on the same machine decrypt the cashier's refresh token.</summary>
    public sealed class DpapiSecretProtector : ISecretProtector
    {
        /// <summary>
        /// Decryption needs the same entropy bytes, and CryptographicException is rewrapped so
        /// callers handle a single exception type.
        /// </summary>
        public byte[] Protect(byte[] plaintext, byte[] entropy)
        {
            try
            {
                return System.Security.Cryptography.ProtectedData.Protect(
                    plaintext,
                    entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            }
            catch (System.Security.Cryptography.CryptographicException exception)
            {
                throw new TokenProtectionUnavailableException(
                    "Windows tidak dapat mengenkripsi token pada akun ini.",
                    exception);
            }
        }

        /// <summary>
        /// This fails when the data was protected under another Windows user or with different
        /// entropy, and the failure surfaces as TokenProtectionUnavailableException.
        /// </summary>
        public byte[] Unprotect(byte[] ciphertext, byte[] entropy)
        {
            try
            {
                return System.Security.Cryptography.ProtectedData.Unprotect(
                    ciphertext,
                    entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
            }
            catch (System.Security.Cryptography.CryptographicException exception)
            {
                throw new TokenProtectionUnavailableException(
                    "Token tersimpan tidak dapat dibuka pada akun Windows ini.",
                    exception);
            }
        }
    }

    /// <summary>Encrypts a secret for this machine's user; DpapiSecretProtector on Windows.</summary>
    public interface ISecretProtector
    {
        byte[] Protect(byte[] plaintext, byte[] entropy);
        byte[] Unprotect(byte[] ciphertext, byte[] entropy);
    }

    /// <summary>
    /// The last venue signed in on this machine and one sign-in token per venue code, each token
    /// encrypted by the protector with the code as entropy, kept in one JSON file.
    /// </summary>
    public sealed class TenantKeyedSettings
    {
        private readonly string _path;
        private readonly ISecretProtector _protector;
        private readonly object _gate = new();

        public TenantKeyedSettings() : this(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALDATRA"),
            new DpapiSecretProtector())
        {
        }

        public TenantKeyedSettings(string folder, ISecretProtector protector)
        {
            _path = Path.Combine(Path.GetFullPath(folder), "settings.json");
            _protector = protector;
        }

        public string? LastCode
        {
            get { lock (_gate) { return Read().LastCode; } }
        }

        /// <summary>
        /// Null when no token is stored, or when the stored one cannot be opened on this account.
        /// </summary>
        public string? GetToken(string code)
        {
            var venue = VenueCode.Normalize(code);
            lock (_gate)
            {
                if (!Read().Tokens.TryGetValue(venue, out var sealedToken)) return null;
                try
                {
                    return Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(sealedToken), Entropy(venue)));
                }
                catch (Exception exception) when (exception is TokenProtectionUnavailableException or FormatException)
                {
                    return null;
                }
            }
        }

        public bool HasToken(string code) => GetToken(code) is not null;

        /// <summary>Stores the token and makes the code the last one used.</summary>
        public void SetToken(string code, string token)
        {
            var venue = VenueCode.Normalize(code);
            var sealedToken = Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(token), Entropy(venue)));
            lock (_gate)
            {
                var document = Read();
                document.Tokens[venue] = sealedToken;
                Write(document with { LastCode = venue });
            }
        }

        /// <summary>Forgets the venue's token; the last code stays, so sign-in is pre-filled.</summary>
        public void ClearToken(string code)
        {
            var venue = VenueCode.Normalize(code);
            lock (_gate)
            {
                var document = Read();
                if (document.Tokens.Remove(venue)) Write(document);
            }
        }

        private static byte[] Entropy(string venue) => Encoding.UTF8.GetBytes("DALDATRA|" + venue);

        /// <summary>A missing or unreadable file reads as no saved sign-in.</summary>
        private SettingsDocument Read()
        {
            try
            {
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<SettingsDocument>(File.ReadAllBytes(_path), DaldatraJson.Options) ?? new SettingsDocument()
                    : new SettingsDocument();
            }
            catch (Exception exception) when (exception is JsonException or IOException)
            {
                return new SettingsDocument();
            }
        }

        private void Write(SettingsDocument document)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(document, DaldatraJson.Options));
            File.Move(temp, _path, overwrite: true);
        }

        private sealed record SettingsDocument
        {
            public string? LastCode { get; init; }
            public Dictionary<string, string> Tokens { get; init; } = new();
        }
    }

    public sealed class TokenProtectionUnavailableException : Exception
    {
        public TokenProtectionUnavailableException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }
}
