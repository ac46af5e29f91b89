/*
 * Packs the master node's SQLite database, a JSON manifest and the files under the configs folder
 * into an in-memory ZIP, encrypts it with AES-256-CBC and signs it with HMAC-SHA256, and reverses
 * that to restore. ExportBackup checkpoints the database, builds the archive, passes it to
 * EncryptPayload and writes the result to disk. RestoreBackup reads the file and calls
 * DecryptPayload. It then checks the database hash against the manifest and runs a SQLite
 * integrity check on a temporary copy before overwriting the live database and configs. Both paths
 * use the shared MasterNodeDbService instance, which is checkpointed before files are touched and
 * reinitialized after a restore. Failures come back as result objects carrying the exception
 * message rather than as thrown exceptions.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EltaVo.Functions;

namespace EltaVo.Daemon
{
    /// <summary>
    /// Holds no state between calls. Each export derives fresh keys from the passphrase and a new
    /// random salt, so two exports of identical data produce different files.
    /// </summary>
    public static class MasterNodeBackupService
    {
        /// <summary>
        /// Used whenever a caller passes a null passphrase to ExportBackup or RestoreBackup. A file
        /// exported with an explicit passphrase restores only with that same passphrase.
        /// </summary>
        private const string DefaultBackupPassphrase = "<DEFAULT_BACKUP_PASSPHRASE>";
        /// <summary>
        /// Eight ASCII bytes written at the start of every encrypted file and compared byte by byte
        /// in DecryptPayload. They are also fed into the HMAC, so changing them makes existing
        /// backup files unreadable.
        /// </summary>
        private static readonly byte[] MagicHeader = Encoding.ASCII.GetBytes("56KBKP01");

        /// <summary>
        /// Returns Success false with the exception message instead of throwing. On success,
        /// FilePath is the path written and FileSizeMB is the encrypted file's size on disk. A null
        /// or whitespace destination writes to the default backup folder under a timestamped name.
        /// </summary>
        public static BackupExportResult ExportBackup(string? destinationFilePath = null, string? passphrase = null)
        {
            try
            {
                // 1. Checkpoint WAL to compact the database file before copying
                MasterNodeDbService.Instance.Checkpoint();

                // When the checkpoint succeeds, the WAL has been folded into the main file, so
                // reading just this file captures committed data without copying the -wal file.
                string dbPath = MasterNodeDbService.Instance.DbPath;
                // If the database file is missing, Initialize with no argument resets DbPath to
                // the default path and creates the file and schema there, so the export still has
                // a database to read.
                if (!File.Exists(dbPath))
                {
                    // Fallback initialization
                    MasterNodeDbService.Instance.Initialize();
                    dbPath = MasterNodeDbService.Instance.DbPath;
                }

                // Generate default file name if destination is null
                string ts = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                // The UTC stamp has one-second resolution. Two default-folder exports in the same
                // second get the same name, and the second overwrites the first.
                string backupFileName = $"TELROVEL-GSM_MasterNode_{ts}.56kbackup";
                
                string filePath;
                if (!string.IsNullOrWhiteSpace(destinationFilePath))
                {
                    filePath = destinationFilePath;
                }
                else
                {
                    // The folder is created on demand, and CreateDirectory also creates any
                    // missing parent folders.
                    string defaultBackupDir = Path.Combine(ServerPath.BRAVANIA_PATH, ServerPath.FolderName.Backups, "master_node");
                    if (!Directory.Exists(defaultBackupDir))
                    {
                        Directory.CreateDirectory(defaultBackupDir);
                    }
                    filePath = Path.Combine(defaultBackupDir, backupFileName);
                }

                // 2. Read raw database bytes
                byte[] dbBytes = File.ReadAllBytes(dbPath);

                // 3. Compute SHA-256 checksum of the database
                string dbChecksum;
                using (var sha = SHA256.Create())
                {
                    // BitConverter yields uppercase pairs separated by dashes, such as 'AB-0F'.
                    // Stripping the dashes and lowercasing gives the 64-character hex string
                    // stored in the manifest and recomputed by RestoreBackup.
                    dbChecksum = BitConverter.ToString(sha.ComputeHash(dbBytes)).Replace("-", "").ToLowerInvariant();
                }

                // 4. Create the backup manifest
                var manifest = new MasterNodeBackupManifest
                {
                    Version = 1,
                    AppVersion = "v0.1.3",
                    NodeName = AppConfig.CloudNodeName,
                    CreatedAtUtc = DateTime.UtcNow,
                    DbSha256 = dbChecksum,
                    UserCount = MasterNodeDbService.Instance.GetAllUsers().Count,
                    TeamCount = MasterNodeDbService.Instance.GetTeams().Count
                };

                // 5. Build Plaintext ZIP Archive in-memory
                byte[] plaintextZipBytes;
                // The archive is built entirely in memory, so the database and all config files
                // sit in RAM at once, together with the encrypted copy made afterwards.
                using (var zipMemoryStream = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream usable after the archive is disposed.
                    // Disposing the archive is what writes the ZIP central directory, so ToArray
                    // must run only after this block closes or the bytes are not a complete ZIP.
                    using (var archive = new ZipArchive(zipMemoryStream, ZipArchiveMode.Create, leaveOpen: true))
                    {
                        // Add manifest.json
                        var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
                        using (var stream = manifestEntry.Open())
                        using (var writer = new StreamWriter(stream, Encoding.UTF8))
                        {
                            // Default naming keeps property names as declared, which is what the
                            // plain Deserialize call in RestoreBackup reads back.
                            var options = new JsonSerializerOptions { WriteIndented = true };
                            writer.Write(JsonSerializer.Serialize(manifest, options));
                        }

                        // Add master_node.db
                        var dbEntry = archive.CreateEntry("master_node.db", CompressionLevel.Optimal);
                        using (var stream = dbEntry.Open())
                        {
                            // Writes the bytes already hashed, not a fresh read of the live file,
                            // so the manifest checksum matches this entry exactly.
                            stream.Write(dbBytes, 0, dbBytes.Length);
                        }

                        // Add configs directory tree if present
                        string configsPath = ServerPath.Get(ServerPath.FolderName.Configs);
                        // A missing configs folder is not an error; the archive then holds only
                        // the manifest and the database.
                        if (Directory.Exists(configsPath))
                        {
                            var configFiles = Directory.GetFiles(configsPath, "*.*", SearchOption.AllDirectories);
                            foreach (var configFilePath in configFiles)
                            {
                                string relativePath = Path.GetRelativePath(configsPath, configFilePath);
                                // Example: a file at configs\sub\game.ini becomes entry
                                // 'configs/sub/game.ini'. Forward slashes keep entry names uniform
                                // across platforms and match the 'configs/' prefix that
                                // RestoreBackup filters on.
                                string entryPath = Path.Combine("configs", relativePath).Replace("\\", "/");
                                
                                var cfgEntry = archive.CreateEntry(entryPath, CompressionLevel.Optimal);
                                // FileShare.ReadWrite lets the copy open a config file that
                                // another process still holds open for writing.
                                using (var cfgSourceStream = new FileStream(configFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using (var entryDestStream = cfgEntry.Open())
                                {
                                    cfgSourceStream.CopyTo(entryDestStream);
                                }
                            }
                        }
                    }

                    plaintextZipBytes = zipMemoryStream.ToArray();
                }

                // 6. Encrypt with AES-256-CBC + HMAC-SHA256
                byte[] encryptedBytes = EncryptPayload(plaintextZipBytes, passphrase ?? DefaultBackupPassphrase);

                // 7. Write .56kbackup file to disk
                var fileDir = Path.GetDirectoryName(filePath);
                // Matters only for a custom destination. A bare file name has an empty directory
                // part and is written relative to the current directory.
                if (!string.IsNullOrEmpty(fileDir) && !Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }
                // WriteAllBytes replaces any existing file at the same path.
                File.WriteAllBytes(filePath, encryptedBytes);

                var fi = new FileInfo(filePath);
                // Example: 1,572,864 bytes / 1,048,576 = 1.5 MB. The value is rounded to two
                // decimals and reused in both the audit text and the result.
                double fileSizeMB = Math.Round(fi.Length / (1024.0 * 1024.0), 2);

                // Log audit
                MasterNodeDbService.Instance.LogAudit("OWNER", "127.0.0.1", "BACKUP_EXPORT", "*", $"Exported backup '{Path.GetFileName(filePath)}' ({fileSizeMB} MB)");

                return new BackupExportResult
                {
                    Success = true,
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath),
                    FileSizeMB = fileSizeMB
                };
            }
            catch (Exception ex)
            {
                // Any failure lands here, whether from the database service, directory creation,
                // file I/O or encryption.
                Logger.LogError("[MasterNodeBackup] Export failed", ex);
                return new BackupExportResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Runs every check before changing anything on disk: decryption with the HMAC test,
        /// presence of the manifest and database entries, the SHA-256 match and the SQLite
        /// integrity check. A rejected backup therefore leaves the live database and configs as
        /// they were. Only after all checks pass does it copy the current database aside and
        /// overwrite it.
        /// </summary>
        public static BackupRestoreResult RestoreBackup(string backupFilePath, string? passphrase = null)
        {
            // Checked first so that a missing path gets a plain message rather than exception
            // text.
            if (!File.Exists(backupFilePath))
            {
                return new BackupRestoreResult { Success = false, Error = "Backup file does not exist." };
            }

            try
            {
                // 1. Read encrypted bytes from file
                byte[] encryptedBytes = File.ReadAllBytes(backupFilePath);

                // 2. Decrypt and verify HMAC signature
                byte[] plaintextZipBytes = DecryptPayload(encryptedBytes, passphrase ?? DefaultBackupPassphrase);

                // 3. Decompress ZIP archive in-memory and read contents
                MasterNodeBackupManifest? manifest = null;
                byte[]? dbBytes = null;
                // Keys are entry paths with the 'configs/' prefix stripped. If two entries share a
                // name, the one read last wins.
                var configFiles = new Dictionary<string, byte[]>(); // Relative path -> Bytes

                using (var zipMemoryStream = new MemoryStream(plaintextZipBytes))
                using (var archive = new ZipArchive(zipMemoryStream, ZipArchiveMode.Read))
                {
                    // Read manifest.json
                    var manifestEntry = archive.GetEntry("manifest.json");
                    if (manifestEntry == null)
                    {
                        return new BackupRestoreResult { Success = false, Error = "Invalid backup archive: missing manifest.json" };
                    }

                    using (var stream = manifestEntry.Open())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string json = reader.ReadToEnd();
                        // Deserialize returns null for a JSON null literal, which is handled
                        // below. Malformed JSON throws and reaches the outer catch.
                        manifest = JsonSerializer.Deserialize<MasterNodeBackupManifest>(json);
                    }

                    if (manifest == null)
                    {
                        return new BackupRestoreResult { Success = false, Error = "Invalid backup manifest data." };
                    }

                    // Read database file
                    var dbEntry = archive.GetEntry("master_node.db");
                    if (dbEntry == null)
                    {
                        return new BackupRestoreResult { Success = false, Error = "Invalid backup archive: missing master_node.db" };
                    }

                    using (var stream = dbEntry.Open())
                    using (var dbMs = new MemoryStream())
                    {
                        stream.CopyTo(dbMs);
                        dbBytes = dbMs.ToArray();
                    }

                    // Read config files
                    foreach (var entry in archive.Entries)
                    {
                        // Directory entries have an empty Name and are skipped. The prefix test
                        // ignores case, and Substring always strips the first eight characters, so
                        // 'Configs/x' also yields key 'x'.
                        if (entry.FullName.StartsWith("configs/", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(entry.Name))
                        {
                            using (var stream = entry.Open())
                            using (var cfgMs = new MemoryStream())
                            {
                                stream.CopyTo(cfgMs);
                                string relPath = entry.FullName.Substring("configs/".Length);
                                configFiles[relPath] = cfgMs.ToArray();
                            }
                        }
                    }
                }

                // 4. Verify checksum of the decrypted database
                string dbChecksum;
                using (var sha = SHA256.Create())
                {
                    // dbBytes cannot be null here because a missing database entry already
                    // returned above.
                    dbChecksum = BitConverter.ToString(sha.ComputeHash(dbBytes)).Replace("-", "").ToLowerInvariant();
                }

                // Compared ignoring case, so a manifest holding uppercase hex still matches the
                // lowercase value computed here.
                if (!string.Equals(dbChecksum, manifest.DbSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return new BackupRestoreResult { Success = false, Error = "Checksum mismatch: database payload has been tampered or damaged." };
                }

                // 5. Verify DB schema/integrity
                string tempDbPath = Path.Combine(Path.GetTempPath(), $"telrovel_test_{Guid.NewGuid():N}.db");
                // The temporary copy is opened read-only with pooling off, so no cached handle
                // keeps it open and the finally block can delete it. The finally also runs when
                // the integrity failure returns from inside the try.
                try
                {
                    File.WriteAllBytes(tempDbPath, dbBytes);
                    using (var conn = new SqliteConnection($"Data Source={tempDbPath};Mode=ReadOnly;Pooling=False;"))
                    {
                        conn.Open();
                        using var cmd = conn.CreateCommand();
                        cmd.CommandText = "PRAGMA integrity_check;";
                        string? res = cmd.ExecuteScalar()?.ToString();
                        if (!string.Equals(res, "ok", StringComparison.OrdinalIgnoreCase))
                        {
                            return new BackupRestoreResult { Success = false, Error = $"Database integrity check failed: {res}" };
                        }
                    }
                }
                finally
                {
                    // Cleanup temp db
                    try { if (File.Exists(tempDbPath)) File.Delete(tempDbPath); } catch { }
                }

                // 6. Atomic Swap: Backup current files and replace
                MasterNodeDbService.Instance.Checkpoint();
                // Clearing pools after the checkpoint releases cached handles on the live file
                // before it is overwritten.
                SqliteConnection.ClearAllPools();

                string targetDbPath = MasterNodeDbService.Instance.DbPath;
                // DbPath is blank only if the service was never initialized, in which case the
                // default location is used.
                if (string.IsNullOrWhiteSpace(targetDbPath))
                {
                    targetDbPath = MasterNodeDbService.DefaultDbPath;
                }

                // Backup current active db just in case
                if (File.Exists(targetDbPath))
                {
                    // The copy sits beside the live file with a '.bak_yyyyMMdd_HHmmss' suffix in
                    // UTC. Restores in the same second overwrite the same copy.
                    string rollbackPath = $"{targetDbPath}.bak_{DateTime.UtcNow:yyyyMMdd_HHmmss}";
                    File.Copy(targetDbPath, rollbackPath, overwrite: true);
                }

                // Write restored DB to active path
                var fileDir = Path.GetDirectoryName(targetDbPath);
                if (!string.IsNullOrEmpty(fileDir) && !Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }
                // Overwrites the live file in place; the Initialize call that follows reopens it
                // and ensures the schema exists.
                File.WriteAllBytes(targetDbPath, dbBytes);

                // Restore config files
                string targetConfigsPath = ServerPath.Get(ServerPath.FolderName.Configs);
                // The root gets exactly one trailing separator, so the StartsWith check below
                // cannot match a sibling folder such as 'configs2'.
                string configsRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetConfigsPath)) + Path.DirectorySeparatorChar;
                foreach (var cfg in configFiles)
                {
                    string destPath = Path.GetFullPath(Path.Combine(configsRoot, cfg.Key));
                    // Example: with root '/srv/configs/', key 'a/b.json' resolves to
                    // '/srv/configs/a/b.json' and is written. Key '../x.json' resolves to
                    // '/srv/x.json' and is logged and skipped.
                    if (!destPath.StartsWith(configsRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.LogError($"[MasterNodeBackup] Skipped config entry outside configs folder: '{cfg.Key}'", new InvalidDataException(cfg.Key));
                        continue;
                    }
                    string destDir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }
                    // Only files present in the backup are written. Existing config files absent
                    // from the backup stay as they are.
                    File.WriteAllBytes(destPath, cfg.Value);
                }

                // Reinitialize master node DB to connect to restored database
                MasterNodeDbService.Instance.Initialize(targetDbPath);

                // Log audit
                MasterNodeDbService.Instance.LogAudit("OWNER", "127.0.0.1", "BACKUP_RESTORE", "*", $"Successfully restored master node from '{Path.GetFileName(backupFilePath)}'");

                // The manifest is returned so callers can show the node name, counts and creation
                // time of the restored backup.
                return new BackupRestoreResult
                {
                    Success = true,
                    Message = $"Successfully restored Master Node backup '{Path.GetFileName(backupFilePath)}'. Database and configurations are online.",
                    Manifest = manifest
                };
            }
            catch (Exception ex)
            {
                Logger.LogError("[MasterNodeBackup] Restore failed", ex);
                return new BackupRestoreResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Output layout is header (8) | salt (16) | IV (16) | HMAC (32) | ciphertext, and
        /// DecryptPayload parses it at fixed offsets. Any change to sizes, order, iteration count
        /// or key split must be mirrored there, or older files stop decrypting.
        /// </summary>
        private static byte[] EncryptPayload(byte[] plaintext, string passphrase)
        {
            // Generate 16-byte salt and 16-byte IV
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            // Salt and IV are fresh random bytes on every call.
            byte[] iv = RandomNumberGenerator.GetBytes(16);

            // Derive 64-byte key (32 for AES, 32 for HMAC)
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(passphrase), 
                salt, 
                50000, 
                HashAlgorithmName.SHA256, 
                64);

            // The first 32 derived bytes key AES-256 and the last 32 key HMAC-SHA256, so one
            // PBKDF2 run (50,000 iterations) yields two separate keys.
            byte[] aesKey = new byte[32];
            byte[] hmacKey = new byte[32];
            Buffer.BlockCopy(key, 0, aesKey, 0, 32);
            Buffer.BlockCopy(key, 32, hmacKey, 0, 32);

            // Encrypt using AES-256-CBC
            byte[] ciphertext;
            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                // PKCS7 always adds one to sixteen bytes to reach a 16-byte boundary. For example,
                // 1000 bytes encrypt to 1008, and 1008 bytes encrypt to 1024.
                aes.Padding = PaddingMode.PKCS7;

                using var ms = new MemoryStream();
                using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(plaintext, 0, plaintext.Length);
                    // FlushFinalBlock writes the padded last block before the memory stream is
                    // read.
                    cs.FlushFinalBlock();
                }
                ciphertext = ms.ToArray();
            }

            // Construct Signed Packet: MagicHeader (8) + Salt (16) + IV (16) + HMAC (32) + Ciphertext
            using var finalMs = new MemoryStream();
            finalMs.Write(MagicHeader, 0, MagicHeader.Length);
            finalMs.Write(salt, 0, salt.Length);
            finalMs.Write(iv, 0, iv.Length);

            // Calculate HMAC over MagicHeader + Salt + IV + Ciphertext
            byte[] computedHmac;
            using (var hmac = new HMACSHA256(hmacKey))
            {
                // The MAC covers the header, salt and IV as well as the ciphertext, so altering
                // any of them fails verification.
                hmac.TransformBlock(MagicHeader, 0, MagicHeader.Length, null, 0);
                hmac.TransformBlock(salt, 0, salt.Length, null, 0);
                hmac.TransformBlock(iv, 0, iv.Length, null, 0);
                hmac.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                computedHmac = hmac.Hash!;
            }

            // The MAC is stored ahead of the ciphertext it covers, which is why the packet is
            // assembled in two steps around the HMAC computation.
            finalMs.Write(computedHmac, 0, computedHmac.Length);
            finalMs.Write(ciphertext, 0, ciphertext.Length);
            return finalMs.ToArray();
        }

        /// <summary>
        /// Throws InvalidDataException for short or wrongly headed input and CryptographicException
        /// for a MAC mismatch. RestoreBackup turns any of these into a failed result.
        /// </summary>
        private static byte[] DecryptPayload(byte[] fileBytes, string passphrase)
        {
            // 8 + 16 + 16 + 32 = 72 bytes. A file of exactly 72 bytes passes this check with an
            // empty ciphertext.
            int minSize = MagicHeader.Length + 16 + 16 + 32;
            if (fileBytes.Length < minSize)
            {
                throw new InvalidDataException("File is too small to be a valid .56kbackup file.");
            }

            // Verify MagicHeader
            for (int i = 0; i < MagicHeader.Length; i++)
            {
                if (fileBytes[i] != MagicHeader[i])
                {
                    throw new InvalidDataException("Invalid backup file header. Not a valid TELROVEL-GSM backup archive.");
                }
            }

            // Offsets follow EncryptPayload: salt at 8, IV at 24, MAC at 40, and ciphertext from
            // 72 to the end.
            int offset = MagicHeader.Length;
            byte[] salt = new byte[16];
            Buffer.BlockCopy(fileBytes, offset, salt, 0, 16);
            offset += 16;

            byte[] iv = new byte[16];
            Buffer.BlockCopy(fileBytes, offset, iv, 0, 16);
            offset += 16;

            byte[] expectedHmac = new byte[32];
            Buffer.BlockCopy(fileBytes, offset, expectedHmac, 0, 32);
            offset += 32;

            int ciphertextLen = fileBytes.Length - offset;
            byte[] ciphertext = new byte[ciphertextLen];
            Buffer.BlockCopy(fileBytes, offset, ciphertext, 0, ciphertextLen);

            // Derive 64-byte key (32 for AES, 32 for HMAC)
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(passphrase),
                salt,
                50000,
                HashAlgorithmName.SHA256,
                64);

            byte[] aesKey = new byte[32];
            byte[] hmacKey = new byte[32];
            Buffer.BlockCopy(key, 0, aesKey, 0, 32);
            Buffer.BlockCopy(key, 32, hmacKey, 0, 32);

            // Verify HMAC
            using (var hmac = new HMACSHA256(hmacKey))
            {
                // The MAC is checked before any decryption, so a wrong passphrase shows up as an
                // integrity failure rather than a padding error.
                hmac.TransformBlock(MagicHeader, 0, MagicHeader.Length, null, 0);
                hmac.TransformBlock(salt, 0, salt.Length, null, 0);
                hmac.TransformBlock(iv, 0, iv.Length, null, 0);
                hmac.TransformFinalBlock(ciphertext, 0, ciphertext.Length);

                var computedHmac = hmac.Hash!;
                // FixedTimeEquals takes the same time wherever the first differing byte lies.
                if (!CryptographicOperations.FixedTimeEquals(computedHmac, expectedHmac))
                {
                    throw new CryptographicException("HMAC integrity check failed. The backup file is corrupted or the passphrase is incorrect.");
                }
            }

            // Decrypt using AES-256-CBC
            using var aes = Aes.Create();
            aes.Key = aesKey;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var ms = new MemoryStream(ciphertext);
            using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var outMs = new MemoryStream();
            // Reading through the decrypting CryptoStream strips the PKCS7 padding from the final
            // block.
            cs.CopyTo(outMs);
            return outMs.ToArray();
        }
    }

    /// <summary>
    /// Serialized as manifest.json. On restore only DbSha256 is checked; the other fields are
    /// returned for display.
    /// </summary>
    public class MasterNodeBackupManifest
    {
        public int Version { get; set; } = 1;
        public string AppVersion { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
        public string NodeName { get; set; } = string.Empty;
        public int UserCount { get; set; }
        public int TeamCount { get; set; }
        public string DbSha256 { get; set; } = string.Empty;
    }

    /// <summary>
    /// Error is set only when Success is false. On failure, FilePath, FileName and FileSizeMB keep
    /// their defaults.
    /// </summary>
    public class BackupExportResult
    {
        public bool Success { get; set; }
        public string FilePath { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public double FileSizeMB { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// On failure, Message stays empty and Error holds the reason. On success, Manifest is the one
    /// read from the archive.
    /// </summary>
    public class BackupRestoreResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public MasterNodeBackupManifest? Manifest { get; set; }
        public string? Error { get; set; }
    }
}
