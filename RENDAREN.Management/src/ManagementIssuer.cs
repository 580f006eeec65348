/*
 * Keeps the issuer's state in a per-user DPAPI file, and produces new versions of that state and
 * its customers as immutable record copies. The usual order is to call WithNewSigningKey, send the
 * public key for a certificate, and store the reply with WithCertificate. Only then can NextFile
 * issue anything. Every method returns new values and changes nothing in place, so the caller must
 * put returned customers back into Customers and call Save, or the change is lost. Backup and
 * Restore move the same JSON under a password instead of DPAPI, so the data can move between users
 * or machines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RENDAREN.Wire;

namespace RENDAREN.Management
{
    /// <summary>Keeps the issuer's data on disk.</summary>
    /// <remarks>
    /// The file is written under DPAPI for the current user, so another user on the same
    /// machine cannot read the signing key and no password is needed to open it.
    /// </remarks>
    public static class ManagementIssuer
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so changing it makes every existing issuer.dat
        /// unreadable.
        /// </summary>
        static readonly byte[] Entropy = "RENDAREN.Management.Issuer.1"u8.ToArray();

        public static string DefaultPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RENDAREN", "Management", "issuer.dat");

        public static IssuerData Load(string path)
        {
            // A missing file gives empty data with no signing key or certificate, so nothing can
            // be issued until a key is made and certified.
            if (!File.Exists(path)) return new IssuerData();
            // Unprotect throws CryptographicException for a blob written by another Windows user
            // or for altered bytes, and this method does not catch it.
            var json = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                DataProtectionScope.CurrentUser);
            // The decrypted JSON holds the signing key and every customer secret in plain form, so
            // it is zeroed even when deserialization throws. A literal null document yields empty
            // data.
            try { return JsonSerializer.Deserialize<IssuerData>(json, ManagementProtocol.Json) ?? new IssuerData(); }
            finally { CryptographicOperations.ZeroMemory(json); }
        }

        public static void Save(string path, IssuerData data)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(data, ManagementProtocol.Json);
            byte[] blob;
            try
            {
                blob = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            }
            finally { CryptographicOperations.ZeroMemory(json); }
            // Writing to a .tmp file and then moving it over the target with overwrite means a
            // crash during the write leaves the previous file whole, not a truncated one.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, blob);
            File.Move(temporary, path, true);
        }

        /// <summary>A new signing key for a request.</summary>
        public static IssuerData WithNewSigningKey(IssuerData data)
        {
            var (key, publicKey) = ManagementFile.CreateSigningKey();
            // The old certificate names the old public key, so it is cleared. NextFile then
            // refuses to issue until a certificate for the new key is stored.
            return data with { SigningKey = key, PublicKey = publicKey, Certificate = null };
        }

        /// <summary>Stores the certificate, but only when it names this key.</summary>
        public static IssuerData? WithCertificate(IssuerData data, string certificate,
            IReadOnlyDictionary<string, string> vendorKeys)
        {
            // Returns null, leaving the caller's data as it was, when the certificate cannot be
            // read against vendorKeys or names a different public key.
            var content = ManagementFile.ReadCertificate(certificate, vendorKeys);
            return content is null || content.PublicKey != data.PublicKey
                ? null
                : data with { Certificate = certificate };
        }

        /// <summary>A customer the issuer identifies by name later on.</summary>
        public static IssuerCustomer NewCustomer(string name)
        {
            // Generation is left at 0, so this customer's first issued file carries generation 1.
            var password = ManagementFile.NewActivationPassword();
            var wrapping = ManagementFile.CreateWrappingKey(password);
            return new IssuerCustomer
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                LockedModules = new[] { "rendaren.mmc", "rendaren.vendorhost" },
                ActivationPassword = password,
                WrappingKey = wrapping.Key,
                WrappingSalt = wrapping.Salt,
                WrappingIterations = wrapping.Iterations,
                IssuerSecret = ManagementFile.NewSecret(),
                AdministratorSecret = ManagementFile.NewSecret(),
            };
        }

        /// <summary>Replaces <paramref name="role"/>'s secret. That role's files in the
        /// field stop being good and need reissuing.</summary>
        public static IssuerCustomer WithNewKey(IssuerCustomer customer, ManagementRole role) =>
            role == ManagementRole.Issuer
                ? customer with { IssuerSecret = ManagementFile.NewSecret() }
                : customer with { AdministratorSecret = ManagementFile.NewSecret() };

        /// <summary>Signs and wraps the file for the next generation.</summary>
        public static (byte[] File, IssuerCustomer Customer) NextFile(
            IssuerData data, IssuerCustomer customer, DateTimeOffset now, bool release = false)
        {
            if (data.Certificate is null) throw new InvalidOperationException("No certificate.");
            // For example, a customer at generation 4 yields a file stamped 5 and a returned
            // customer at 5. If that customer is not saved back, the next call stamps 5 again.
            var generation = customer with { Generation = customer.Generation + 1 };
            var policy = new ManagementPolicy
            {
                CustomerId = generation.Id,
                CustomerName = generation.Name,
                Contact = generation.Contact,
                Generation = generation.Generation,
                IssuedAtUtc = now,
                UnlockMinutes = generation.UnlockMinutes,
                LockedModules = generation.LockedModules,
                LockedTools = generation.LockedTools,
                FreeWrites = generation.FreeWrites,
                Release = release,
            };
            // Both roles' secrets go into every file, so rotating either role's key with
            // WithNewKey takes effect only in files issued after it.
            var file = ManagementFile.Issue(policy,
                new[]
                {
                    new ManagementSecret(ManagementRole.Issuer, generation.IssuerSecret),
                    new ManagementSecret(ManagementRole.Administrator, generation.AdministratorSecret),
                },
                new ManagementWrappingKey(generation.WrappingKey, generation.WrappingSalt,
                    generation.WrappingIterations),
                data.Certificate, data.SigningKey);
            return (file, generation);
        }

        /// <summary>What the issuer writes down or sends, for backing everything up.</summary>
        public static byte[] Backup(IssuerData data, string password)
        {
            // A fresh salt and nonce per backup give each backup its own key, so reusing a
            // password never reuses a key and nonce pair.
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var json = JsonSerializer.SerializeToUtf8Bytes(data, ManagementProtocol.Json);
            var ciphertext = new byte[json.Length];
            // The magic is passed as associated data, so a backup whose prefix was altered fails
            // authentication as well as the magic check.
            using (var gcm = new AesGcm(BackupKey(password, salt), 16))
                gcm.Encrypt(nonce, json, ciphertext, tag, BackupMagic);
            CryptographicOperations.ZeroMemory(json);
            var output = new List<byte>();
            // The layout is magic, 16-byte salt, 12-byte nonce, 16-byte tag, then ciphertext as
            // long as the JSON. Restore reads it at the same fixed offsets.
            output.AddRange(BackupMagic); output.AddRange(salt); output.AddRange(nonce);
            output.AddRange(tag); output.AddRange(ciphertext);
            return output.ToArray();
        }

        public static IssuerData? Restore(byte[] backup, string password)
        {
            // With the ten-byte magic the header is 54 bytes, and a backup must be longer than
            // that to hold any ciphertext.
            var header = BackupMagic.Length + 16 + 12 + 16;
            if (backup.Length <= header || !backup.AsSpan(0, BackupMagic.Length).SequenceEqual(BackupMagic))
                return null;
            var salt = backup.AsSpan(BackupMagic.Length, 16).ToArray();
            var nonce = backup.AsSpan(BackupMagic.Length + 16, 12);
            var tag = backup.AsSpan(BackupMagic.Length + 16 + 12, 16);
            var json = new byte[backup.Length - header];
            try
            {
                using var gcm = new AesGcm(BackupKey(password, salt), 16);
                // A wrong password or altered bytes make Decrypt throw CryptographicException,
                // which is caught and returned as null, the same as a wrong magic.
                gcm.Decrypt(nonce, backup.AsSpan(header), tag, json, BackupMagic);
                return JsonSerializer.Deserialize<IssuerData>(json, ManagementProtocol.Json);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException) { return null; }
            finally { CryptographicOperations.ZeroMemory(json); }
        }

        /// <summary>Slow on purpose: the backup holds every customer's secrets, and its
        /// password must be hard to guess offline. See
        /// <see cref="BackupIterations"/>.</summary>
        static byte[] BackupKey(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, BackupIterations,
                HashAlgorithmName.SHA256, KeySize);

        /// <summary>
        /// Changing this count makes every existing backup derive a different key and fail to
        /// restore.
        /// </summary>
        const int BackupIterations = 600_000;
        const int KeySize = 32, TagSize = 16, NonceSize = 12, SaltSize = 16;
        static readonly byte[] BackupMagic = "CPSISSUER1"u8.ToArray();
    }
}
