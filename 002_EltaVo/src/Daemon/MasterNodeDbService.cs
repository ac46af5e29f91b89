/*
 * Owns the master node's local SQLite store: schema creation, user and team accounts, per-server
 * permission rows, an audit log and telemetry samples. One lazily created instance holds the
 * database path and an initialized flag. Every data method first calls EnsureInitialized, then
 * takes the instance lock, opens a short-lived connection from CreateConnection and disposes it
 * before returning. Initialize must succeed before connections point at a real file, and it is
 * rerun on demand while IsInitialized is false. Passwords are stored via HashPassword and checked
 * by VerifyPassword, which also accepts two older stored forms. Several write operations append an
 * audit row through LogAudit while still holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using EltaVo.Functions;

namespace EltaVo.Daemon
{
    /// <summary>
    /// Mirrors a local_teams row; CreatedAt is Unix seconds in UTC.
    /// </summary>
    public class LocalTeam
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public long CreatedAt { get; set; }
    }

    /// <summary>
    /// Mirrors a local_users row as built by ReadUser. PasswordHash holds the stored string in any
    /// of the forms VerifyPassword accepts.
    /// </summary>
    public class LocalUser
    {
        public string Id { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        /// <summary>
        /// Matches the column default on local_users.role.
        /// </summary>
        public string Role { get; set; } = "viewer";
        public string? TeamId { get; set; }
        public bool IsActive { get; set; } = true;
        public long CreatedAt { get; set; }
        public long? LastLoginAt { get; set; }

        /// <summary>
        /// A null or non-positive value shows 'Never'. Otherwise the Unix seconds are converted to
        /// the machine's local time and formatted.
        /// </summary>
        public string DisplayLastLogin => LastLoginAt.HasValue && LastLoginAt.Value > 0
            ? DateTimeOffset.FromUnixTimeSeconds(LastLoginAt.Value).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : "Never";
    }

    /// <summary>
    /// One row per user and server. CheckPermission treats ServerId '*' as covering every server,
    /// and each flag is stored as 0 or 1.
    /// </summary>
    public class LocalPermission
    {
        public int Id { get; set; }
        public string UserId { get; set; } = string.Empty;
        public string ServerId { get; set; } = "*";
        public bool CanStart { get; set; }
        public bool CanStop { get; set; }
        public bool CanRestart { get; set; }
        public bool CanConsoleRead { get; set; }
        public bool CanConsoleSend { get; set; }
        public bool CanFileBrowse { get; set; }
        public bool CanFileEdit { get; set; }
        public bool CanInstallMods { get; set; }
    }

    /// <summary>
    /// Timestamp is Unix seconds set by LogAudit; ServerId '*' marks entries not tied to a single
    /// server.
    /// </summary>
    public class LocalAuditLog
    {
        public int Id { get; set; }
        public long Timestamp { get; set; }
        public string ActorUsername { get; set; } = string.Empty;
        public string? ActorIp { get; set; }
        public string Action { get; set; } = string.Empty;
        public string? ServerId { get; set; } = string.Empty;
        public string? Details { get; set; }

        /// <summary>
        /// Converts stored UTC seconds to local time in the same format as DisplayLastLogin.
        /// </summary>
        public string DisplayTimestamp => DateTimeOffset.FromUnixTimeSeconds(Timestamp)
            .ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// One sample written by RecordTelemetry; any metric is null when the caller did not supply it.
    /// </summary>
    public class LocalTelemetryHistory
    {
        public int Id { get; set; }
        public string ServerId { get; set; } = string.Empty;
        public long Timestamp { get; set; }
        public double? CpuPercent { get; set; }
        public long? MemoryMb { get; set; }
        public int? PlayerCount { get; set; }
    }

    /// <summary>
    /// Provides a native, thread-safe Singleton database microservice using Microsoft.Data.Sqlite.
    /// Handles all database access, table creation, user auth verification, and logging.
    /// </summary>
    public class MasterNodeDbService
    {
        /// <summary>
        /// One lock guards every database call on the instance. C# locks are re-entrant, so methods
        /// that call LogAudit while already holding it do not deadlock.
        /// </summary>
        private readonly object _dbLock = new object();
        /// <summary>
        /// Lazy in its default mode creates exactly one instance even when several threads read
        /// Instance at once.
        /// </summary>
        private static readonly Lazy<MasterNodeDbService> _instance =
            new(() => new MasterNodeDbService());

        public static MasterNodeDbService Instance => _instance.Value;

        /// <summary>
        /// Gets the database file location. 
        /// </summary>
        public string DbPath { get; private set; } = string.Empty;

        /// <summary>
        /// Gets a value indicating whether the database has been successfully initialized.
        /// </summary>
        public bool IsInitialized { get; private set; }


        /// <summary>
        /// Recomputed on every read, so it follows the current value of the base path.
        /// </summary>
        public static string DefaultDbPath => Path.Combine(ServerPath.BRAVANIA_PATH, "Data", "master_node.db");

        /// <summary>
        /// Initializes the database with a custom path if provided, or uses the default absolute path.
        /// </summary>
        /// <param name="customDbPath">Optional custom path for the database file.</param>
        public void Initialize(string? customDbPath = null)
        {
            // Holding the lock stops DbPath and IsInitialized from changing while another call is
            // mid-query.
            lock (_dbLock)
            {
                try
                {
                    // A blank argument selects DefaultDbPath. Anything else is made absolute, so
                    // 'data/x.db' resolves against the current directory.
                    DbPath = string.IsNullOrWhiteSpace(customDbPath) ? DefaultDbPath : Path.GetFullPath(customDbPath);
                    string? folder = Path.GetDirectoryName(DbPath);
                    if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }

                    // This connection is used only for setup and is closed before the method
                    // returns.
                    using (var connection = CreateConnection())
                    {
                        connection.Open();

                        // Enable Write-Ahead Logging (WAL) for concurrent reads/writes and crash protection
                        using (var walCmd = connection.CreateCommand())
                        {
                            // WAL mode is recorded in the database file itself. Checkpoint folds
                            // the WAL back into the main file so the file alone can be copied.
                            walCmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON;";
                            walCmd.ExecuteNonQuery();
                        }

                        // Create tables if they don't exist
                        using (var command = connection.CreateCommand())
                        {
                            // Every statement uses IF NOT EXISTS, so running Initialize against an
                            // existing or just-restored database keeps its data and only adds
                            // missing tables and indexes. A column added to a CREATE TABLE here is
                            // not added to a table that already exists.
                            command.CommandText = @"
                            CREATE TABLE IF NOT EXISTS local_teams (
                                id TEXT PRIMARY KEY,
                                name TEXT NOT NULL,
                                created_at INTEGER NOT NULL
                            );

                            CREATE TABLE IF NOT EXISTS local_users (
                                id TEXT PRIMARY KEY,
                                team_id TEXT,
                                username TEXT UNIQUE NOT NULL,
                                password_hash TEXT NOT NULL,
                                role TEXT NOT NULL DEFAULT 'viewer',
                                is_active INTEGER NOT NULL DEFAULT 1,
                                created_at INTEGER NOT NULL,
                                last_login_at INTEGER,
                                FOREIGN KEY(team_id) REFERENCES local_teams(id) ON DELETE SET NULL
                            );

                            CREATE TABLE IF NOT EXISTS local_permissions (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                user_id TEXT NOT NULL,
                                server_id TEXT NOT NULL,
                                can_start INTEGER NOT NULL DEFAULT 0,
                                can_stop INTEGER NOT NULL DEFAULT 0,
                                can_restart INTEGER NOT NULL DEFAULT 0,
                                can_console_read INTEGER NOT NULL DEFAULT 0,
                                can_console_send INTEGER NOT NULL DEFAULT 0,
                                can_file_browse INTEGER NOT NULL DEFAULT 0,
                                can_file_edit INTEGER NOT NULL DEFAULT 0,
                                can_install_mods INTEGER NOT NULL DEFAULT 0,
                                FOREIGN KEY(user_id) REFERENCES local_users(id) ON DELETE CASCADE
                            );

                            CREATE TABLE IF NOT EXISTS local_audit_log (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                timestamp INTEGER NOT NULL,
                                actor_username TEXT NOT NULL,
                                actor_ip TEXT,
                                action TEXT NOT NULL,
                                server_id TEXT NOT NULL,
                                details TEXT
                            );

                            CREATE TABLE IF NOT EXISTS local_telemetry_history (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                timestamp INTEGER NOT NULL,
                                server_id TEXT NOT NULL,
                                cpu_percent REAL,
                                memory_mb INTEGER,
                                player_count INTEGER
                            );

                            CREATE INDEX IF NOT EXISTS idx_users_username ON local_users(username);
                            CREATE INDEX IF NOT EXISTS idx_permissions_user_id ON local_permissions(user_id);
                            CREATE INDEX IF NOT EXISTS idx_audit_log_timestamp ON local_audit_log(timestamp);
                            CREATE INDEX IF NOT EXISTS idx_telemetry_server_timestamp ON local_telemetry_history(server_id, timestamp);
                        ";
                            command.ExecuteNonQuery();
                        }

                        // Set only after the schema step succeeds. EnsureInitialized and IsOnline
                        // keep retrying Initialize while this is false.
                        IsInitialized = true;
                        Logger.Log("", $"[MasterNode] Local SQLite database initialized at {DbPath}");
                    }
                }
                catch (Exception ex)
                {
                    // The exception is rethrown, so any method that goes through EnsureInitialized
                    // surfaces the failure, except LogAudit and RecordTelemetry, which catch it.
                    IsInitialized = false;
                    Logger.LogError($"[MasterNode] Failed to initialize SQLite database at {DbPath}", ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates a thread-safe, pooled SQLite connection.
        /// </summary>
        public SqliteConnection CreateConnection()
        {
            // Shared cache lets connections in this process share one page cache. ReadWriteCreate
            // creates the file if it is missing, so an unexpected DbPath yields a new empty
            // database rather than an error.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = DbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            // The caller owns the returned connection and must open and dispose it.
            return new SqliteConnection(builder.ConnectionString);
        }

        /// <summary>
        /// Checks if the local SQLite database is reachable and initialized.
        /// </summary>
        public bool IsOnline()
        {
            // An uninitialized service gets one Initialize attempt here; if that throws, the
            // result is offline instead of an exception.
            if (!IsInitialized)
            {
                try
                {
                    Initialize(DbPath);
                }
                catch
                {
                    return false;
                }
            }

            try
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT 1;";
                        var result = command.ExecuteScalar();
                        // The probe must return the integer 1. Any exception while opening or
                        // querying also reports offline.
                        return result != null && Convert.ToInt32(result) == 1;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Performs a SQLite WAL checkpoint to merge WAL log files back into the main database file,
        /// then clears all pooled connections so that file handles (.sqlite-wal / .sqlite-shm) are released.
        /// This is critical on Windows, where connection pooling can leave shared file locks in place.
        /// </summary>
        public void Checkpoint()
        {
            // Runs under the same lock as queries, so no write can slip in between the checkpoint
            // and the pool clear.
            lock (_dbLock)
            {
                try
                {
                    using (var connection = CreateConnection())
                    {
                        connection.Open();
                        using (var command = connection.CreateCommand())
                        {
                            // TRUNCATE copies all WAL frames into the main file and then cuts the
                            // WAL to zero bytes.
                            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                            command.ExecuteNonQuery();
                            // Force-close all pooled connection handles so file locks are released.
                            SqliteConnection.ClearAllPools();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged, not thrown, so ExportBackup and RestoreBackup carry on
                    // even if the checkpoint failed.
                    Logger.LogError($"[MasterNode] Checkpoint error", ex);
                }
            }
        }

        // ==================================
        // USER MANAGEMENT
        // ==================================

        /// <summary>
        /// Creates a new user account with the specified username, password, and role.
        /// </summary>
        public LocalUser CreateUser(string username, string password, string role = "viewer", string? teamId = null)
        {
            EnsureInitialized();
            // Trimming happens before the empty check and the insert, so ' bob ' is stored as
            // 'bob'. A null username throws from Trim.
            username = username.Trim();
            if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username cannot be empty.");
            if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Password cannot be empty.");

            // 'usr_' plus the first 12 hex characters of a new GUID, 16 characters in all.
            string id = "usr_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // The PBKDF2 hash (100,000 iterations) is computed before the lock is taken, so other
            // callers are not held up while it runs.
            string hash = HashPassword(password);
            long createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = @"
                    INSERT INTO local_users (id, team_id, username, password_hash, role, is_active, created_at, last_login_at)
                    VALUES (@id, @team_id, @username, @password_hash, @role, 1, @created_at, NULL);
                ";
                        command.Parameters.AddWithValue("@id", id);
                        // A null team becomes SQL NULL.
                        command.Parameters.AddWithValue("@team_id", (object?)teamId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@username", username);
                        command.Parameters.AddWithValue("@password_hash", hash);
                        command.Parameters.AddWithValue("@role", role);
                        command.Parameters.AddWithValue("@created_at", createdAt);
                        // A username already present under the UNIQUE constraint makes this throw
                        // a SqliteException before any audit row is written.
                        command.ExecuteNonQuery();

                        LogAudit("OWNER", "127.0.0.1", "USER_CREATE", "*", $"Created user '{username}' with role '{role}'");
                        // The returned object is built from the values just inserted, not re-read
                        // from the table.
                        return new LocalUser
                        {
                            Id = id,
                            TeamId = teamId,
                            Username = username,
                            PasswordHash = hash,
                            Role = role,
                            IsActive = true,
                            CreatedAt = createdAt,
                            LastLoginAt = null
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves a user account by their case-insensitive username.
        /// </summary>
        public LocalUser? GetUserByUsername(string username)
        {
            EnsureInitialized();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // COLLATE NOCASE makes the comparison ignore case for ASCII letters, so
                        // 'Admin' finds 'admin'.
                        command.CommandText = "SELECT id, team_id, username, password_hash, role, is_active, created_at, last_login_at FROM local_users WHERE username = @username COLLATE NOCASE LIMIT 1;";
                        // Trimmed the same way CreateUser trims names before storing them.
                        command.Parameters.AddWithValue("@username", username.Trim());
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return ReadUser(reader);
                            }
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves a user account by their ID.
        /// </summary>
        public LocalUser? GetUserById(string id)
        {
            EnsureInitialized();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT id, team_id, username, password_hash, role, is_active, created_at, last_login_at FROM local_users WHERE id = @id LIMIT 1;";
                        command.Parameters.AddWithValue("@id", id);
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return ReadUser(reader);
                            }
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a list of all users in the local database.
        /// </summary>
        public List<LocalUser> GetAllUsers()
        {
            EnsureInitialized();
            var users = new List<LocalUser>();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // Sorted by username. The length of this list is also what ExportBackup
                        // records as the manifest's user count.
                        command.CommandText = "SELECT id, team_id, username, password_hash, role, is_active, created_at, last_login_at FROM local_users ORDER BY username ASC;";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                users.Add(ReadUser(reader));
                            }
                        }
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Updates basic details (team, role, active status) of an existing user.
        /// </summary>
        public void UpdateUser(LocalUser user)
        {
            EnsureInitialized();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // Username and created_at are not written. password_hash is stored exactly
                        // as given, with no hashing in this method.
                        command.CommandText = @"
                    UPDATE local_users 
                    SET team_id = @team_id, role = @role, is_active = @is_active, password_hash = @password_hash, last_login_at = @last_login_at
                    WHERE id = @id;
                ";
                        command.Parameters.AddWithValue("@team_id", (object?)user.TeamId ?? DBNull.Value);
                        command.Parameters.AddWithValue("@role", user.Role);
                        command.Parameters.AddWithValue("@is_active", user.IsActive ? 1 : 0);
                        command.Parameters.AddWithValue("@password_hash", user.PasswordHash);
                        command.Parameters.AddWithValue("@last_login_at", (object?)user.LastLoginAt ?? DBNull.Value);
                        command.Parameters.AddWithValue("@id", user.Id);
                        // An id that matches no row updates nothing and raises no error; the audit
                        // row is still written.
                        command.ExecuteNonQuery();
                        LogAudit("OWNER", "127.0.0.1", "USER_UPDATE", "*", $"Updated user '{user.Username}'");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a user account and all associated project permission records.
        /// </summary>
        public void DeleteUser(string id)
        {
            EnsureInitialized();
            // The lookup supplies the username for the audit text. An unknown id returns quietly
            // without touching the table or the log.
            var user = GetUserById(id);
            if (user == null) return;

            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "DELETE FROM local_users WHERE id = @id;";
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                        LogAudit("OWNER", "127.0.0.1", "USER_DELETE", "*", $"Deleted user '{user.Username}'");
                    }
                }
            }
        }

        /// <summary>
        /// Validates user credentials by verifying the provided password against the stored hash.
        /// </summary>
        public LocalUser? ValidateCredentials(string username, string authPayload)
        {
            EnsureInitialized();
            // Unknown and inactive users both return null, the same result as a wrong password, so
            // callers cannot tell the cases apart.
            var user = GetUserByUsername(username);
            if (user == null || !user.IsActive)
                return null;

            // authPayload is checked in whichever of the three formats the stored value uses.
            if (VerifyPassword(authPayload, user.PasswordHash))
            {
                // Update last login time
                long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The in-memory user is updated as well, so the returned object already shows this
                // login time.
                user.LastLoginAt = nowUnix;
                lock (_dbLock)
                {
                    using var connection = CreateConnection();
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE local_users SET last_login_at = @last_login_at WHERE id = @id;";
                        command.Parameters.AddWithValue("@last_login_at", nowUnix);
                        command.Parameters.AddWithValue("@id", user.Id);
                        command.ExecuteNonQuery();
                    }
                }
                return user;
            }

            return null;
        }

        /// <summary>
        /// Column positions 0 to 7 must match the SELECT lists of the three user queries. is_active
        /// counts as true only when it equals 1.
        /// </summary>
        private static LocalUser ReadUser(SqliteDataReader reader)
        {
            return new LocalUser
            {
                Id = reader.GetString(0),
                TeamId = reader.IsDBNull(1) ? null : reader.GetString(1),
                Username = reader.GetString(2),
                PasswordHash = reader.GetString(3),
                Role = reader.GetString(4),
                IsActive = reader.GetInt32(5) == 1,
                CreatedAt = reader.GetInt64(6),
                LastLoginAt = reader.IsDBNull(7) ? null : reader.GetInt64(7)
            };
        }

        // ==================================
        // TEAM MANAGEMENT
        // ==================================

        /// <summary>
        /// Creates a new team with the specified name.
        /// </summary>
        public LocalTeam CreateTeam(string name)
        {
            EnsureInitialized();
            // Trimming happens before the check, so a name made only of spaces is rejected.
            name = name.Trim();
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Team name cannot be empty.");

            // 'team_' plus the first 12 hex characters of a new GUID.
            string id = "team_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            long createdAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "INSERT INTO local_teams (id, name, created_at) VALUES (@id, @name, @created_at);";
                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@name", name);
                        command.Parameters.AddWithValue("@created_at", createdAt);
                        command.ExecuteNonQuery();
                        LogAudit("OWNER", "127.0.0.1", "TEAM_CREATE", "*", $"Created team '{name}'");
                        return new LocalTeam { Id = id, Name = name, CreatedAt = createdAt };
                    }
                }
            }
        }

        /// <summary>
        /// Returns a list of all teams in the local database.
        /// </summary>
        public List<LocalTeam> GetTeams()
        {
            EnsureInitialized();
            var teams = new List<LocalTeam>();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // Sorted by name. The length of this list is what ExportBackup records as
                        // the manifest's team count.
                        command.CommandText = "SELECT id, name, created_at FROM local_teams ORDER BY name ASC;";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                teams.Add(new LocalTeam { Id = reader.GetString(0), Name = reader.GetString(1), CreatedAt = reader.GetInt64(2) });
                            }
                        }
                    }
                }
            }
            return teams;
        }

        /// <summary>
        /// Deletes a team by its ID.
        /// </summary>
        public void DeleteTeam(string id)
        {
            EnsureInitialized();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "DELETE FROM local_teams WHERE id = @id;";
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                        // The audit detail records the id, not the team name, because the name is
                        // never looked up here.
                        LogAudit("OWNER", "127.0.0.1", "TEAM_DELETE", "*", $"Deleted team '{id}'");
                    }
                }
            }
        }

        // ==================================
        // PERMISSIONS MANAGEMENT
        // ==================================

        /// <summary>
        /// Retrieves all permissions for a user.
        /// </summary>
        public List<LocalPermission> GetPermissionsForUser(string userId)
        {
            EnsureInitialized();
            var list = new List<LocalPermission>();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // Returns every row for the user across all servers, including '*' rows;
                        // CheckPermission does the filtering.
                        command.CommandText = @"
                    SELECT id, user_id, server_id, can_start, can_stop, can_restart, 
                           can_console_read, can_console_send, can_file_browse, can_file_edit, can_install_mods 
                    FROM local_permissions 
                    WHERE user_id = @user_id;";
                        command.Parameters.AddWithValue("@user_id", userId);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each flag is true only for a stored value of exactly 1.
                                list.Add(new LocalPermission
                                {
                                    Id = reader.GetInt32(0),
                                    UserId = reader.GetString(1),
                                    ServerId = reader.GetString(2),
                                    CanStart = reader.GetInt32(3) == 1,
                                    CanStop = reader.GetInt32(4) == 1,
                                    CanRestart = reader.GetInt32(5) == 1,
                                    CanConsoleRead = reader.GetInt32(6) == 1,
                                    CanConsoleSend = reader.GetInt32(7) == 1,
                                    CanFileBrowse = reader.GetInt32(8) == 1,
                                    CanFileEdit = reader.GetInt32(9) == 1,
                                    CanInstallMods = reader.GetInt32(10) == 1
                                });
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Sets or updates a permission record for a user on a specific server.
        /// </summary>
        public void SetPermission(LocalPermission perm)
        {
            EnsureInitialized();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var checkCommand = connection.CreateCommand())
                    {
                        // The schema has no unique constraint on (user_id, server_id). This
                        // lookup, done under the lock, is how the method updates an existing pair
                        // instead of adding a second row.
                        checkCommand.CommandText = "SELECT id FROM local_permissions WHERE user_id = @user_id AND server_id = @server_id LIMIT 1;";
                        checkCommand.Parameters.AddWithValue("@user_id", perm.UserId);
                        checkCommand.Parameters.AddWithValue("@server_id", perm.ServerId);
                        var existingId = checkCommand.ExecuteScalar();

                        // ExecuteScalar returns null when no row matches, which leads to the
                        // insert branch.
                        if (existingId != null && existingId != DBNull.Value)
                        {
                            // Update existing permission
                            using (var updateCommand = connection.CreateCommand())
                            {
                                // Only the eight flags change; the matched row keeps its user and
                                // server.
                                updateCommand.CommandText = @"
                            UPDATE local_permissions 
                            SET can_start = @start, can_stop = @stop, can_restart = @restart,
                                can_console_read = @cread, can_console_send = @csend,
                                can_file_browse = @fbrowse, can_file_edit = @fedit, can_install_mods = @mods
                            WHERE id = @id;
                        ";
                                updateCommand.Parameters.AddWithValue("@start", perm.CanStart ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@stop", perm.CanStop ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@restart", perm.CanRestart ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@cread", perm.CanConsoleRead ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@csend", perm.CanConsoleSend ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@fbrowse", perm.CanFileBrowse ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@fedit", perm.CanFileEdit ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@mods", perm.CanInstallMods ? 1 : 0);
                                updateCommand.Parameters.AddWithValue("@id", existingId);
                                updateCommand.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            // Insert new permission
                            using (var insertCommand = connection.CreateCommand())
                            {
                                // perm.Id is not used here; SQLite assigns the new row id.
                                insertCommand.CommandText = @"
                    INSERT INTO local_permissions (user_id, server_id, can_start, can_stop, can_restart,
                                                   can_console_read, can_console_send, can_file_browse, can_file_edit, can_install_mods)
                    VALUES (@user_id, @server_id, @start, @stop, @restart, @cread, @csend, @fbrowse, @fedit, @mods);
                ";
                                insertCommand.Parameters.AddWithValue("@user_id", perm.UserId);
                                insertCommand.Parameters.AddWithValue("@server_id", perm.ServerId);
                                insertCommand.Parameters.AddWithValue("@start", perm.CanStart ? 1 : 0);
                                insertCommand.Parameters.AddWithValue("@stop", perm.CanStop ? 1 : 0);
                                insertCommand.Parameters.AddWithValue("@restart", perm.CanRestart ? 1 : 0);
                                insertCommand.Parameters.AddWithValue("@cread", perm.CanConsoleRead ? 1 : 0);
                                insertCommand.Parameters.AddWithValue("@csend", perm.CanConsoleSend ? 1 : 0);
                                insertCommand.Parameters.AddWithValue("@fbrowse", perm.CanFileBrowse ? 1 : 0);
                                insertCommand.Parameters.AddWithValue("@fedit", perm.CanFileEdit ? 1 : 0);
                                insertCommand.Parameters.AddWithValue("@mods", perm.CanInstallMods ? 1 : 0);
                                insertCommand.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes a server permission assignment by its row ID.
        /// </summary>
        public void DeletePermission(int id)
        {
            EnsureInitialized();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // Deletes by row id only, and no audit entry is written.
                        command.CommandText = "DELETE FROM local_permissions WHERE id = @id;";
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether a specific user has a given action permission on a target server.
        /// Admin users automatically bypass all permission checks.
        /// </summary>
        public bool CheckPermission(string userId, string serverId, string action)
        {
            EnsureInitialized();
            var user = GetUserById(userId);
            // Unknown or inactive users are denied before their role or permission rows are looked
            // at.
            if (user == null || !user.IsActive) return false;

            // Admins have global access to all actions
            if (string.Equals(user.Role, "admin", StringComparison.OrdinalIgnoreCase))
            {
                // Role 'admin' in any letter case returns here without consulting permission rows
                // or the action name.
                return true;
            }

            // Example: ' restart ' becomes 'RESTART'. serverId is not normalized but is compared
            // ignoring case in the filter below, while '*' must match exactly.
            string act = action.Trim().ToUpperInvariant();

            // Resolve specific server permissions or global permissions ("*")
            List<LocalPermission> perms = GetPermissionsForUser(userId).FindAll(p =>
                p.ServerId == "*" || string.Equals(p.ServerId, serverId, StringComparison.OrdinalIgnoreCase));

            // A non-admin with no matching rows is denied every action.
            if (perms.Count == 0) return false;

            // Evaluate action against aggregated permissions
            foreach (var p in perms)
            {
                // Rows are tried in turn, and the first row with the needed flag grants access, so
                // a '*' row and a server-specific row combine as a union. Several action names
                // share one flag. For example, STOP and KILL both use CanStop, and ADD_BAN,
                // REMOVE_BAN and UPDATE all use CanInstallMods.
                switch (act)
                {
                    case "START":
                        if (p.CanStart) return true;
                        break;
                    case "STOP":
                    case "KILL":
                        if (p.CanStop) return true;
                        break;
                    case "RESTART":
                        if (p.CanRestart) return true;
                        break;
                    case "GET_CONSOLE":
                    case "CONSOLE_READ":
                    case "CONSOLE_OUTPUT":
                        if (p.CanConsoleRead) return true;
                        break;
                    case "RCON":
                    case "SEND_COMMAND":
                    case "EXECUTE_COMMAND":
                    case "CONSOLE_COMMAND":
                        if (p.CanConsoleSend) return true;
                        break;
                    case "FILE_BROWSE":
                    case "LIST_FILES":
                    case "READ_FILE":
                        if (p.CanFileBrowse) return true;
                        break;
                    case "SAVE_CONFIG":
                    case "SAVE_GAMECONFIG":
                    case "WRITE_FILE":
                    case "FILE_EDIT":
                        if (p.CanFileEdit) return true;
                        break;
                    case "ADD_BAN":
                    case "INSTALL_MOD":
                    case "INSTALL_MODS":
                    case "REMOVE_BAN":
                    case "UPDATE":
                        if (p.CanInstallMods) return true;
                        break;
                    // An unlisted action returns false at once for a non-admin, without checking
                    // the remaining rows.
                    default:
                        // Unknown command defaults to requiring admin status
                        return false;
                }
            }

            // Reached only when every matching row lacks the flag the action needs.
            return false;
        }

        // ==================================
        // AUDIT & TELEMETRY LOGGING
        // ==================================

        /// <summary>
        /// Logs an audit event into the local_audit_log table.
        /// </summary>
        public void LogAudit(string actorUsername, string actorIp, string action, string serverId, string details)
        {
            // Failures here, including a failed initialization, are logged and swallowed, so the
            // operation that triggered the audit does not fail because of it.
            try
            {
                EnsureInitialized();
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                lock (_dbLock)
                {
                    using (var connection = CreateConnection())
                    {
                        connection.Open();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = @"
                        INSERT INTO local_audit_log (timestamp, actor_username, actor_ip, action, server_id, details)
                        VALUES (@timestamp, @actor, @ip, @action, @server_id, @details);
                    ";
                            command.Parameters.AddWithValue("@timestamp", timestamp);
                            // A blank actor is stored as 'UNKNOWN', and a blank server id as '*',
                            // which satisfies the NOT NULL constraint on server_id.
                            command.Parameters.AddWithValue("@actor", string.IsNullOrWhiteSpace(actorUsername) ? "UNKNOWN" : actorUsername);
                            // Null ip and null details are stored as SQL NULL.
                            command.Parameters.AddWithValue("@ip", (object?)actorIp ?? DBNull.Value);
                            command.Parameters.AddWithValue("@action", action);
                            command.Parameters.AddWithValue("@server_id", string.IsNullOrWhiteSpace(serverId) ? "*" : serverId);
                            command.Parameters.AddWithValue("@details", (object?)details ?? DBNull.Value);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"[MasterNode] Audit log failed for action {action}", ex);
            }
        }

        /// <summary>
        /// Returns audit log history for a given server and offset.
        /// If serverId is not provided or =="*", all server audit logs are returned.
        /// </summary>
        public List<LocalAuditLog> GetAuditLogs(int limit = 50, int offset = 0, string? serverId = null)
        {
            EnsureInitialized();
            var logs = new List<LocalAuditLog>();
            // Example: limit 0 becomes 1, limit 2000 becomes 500, and offset -10 becomes 0.
            limit = Math.Clamp(limit, 1, 500);
            offset = Math.Max(0, offset);

            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // '*' or a blank value means no filter, the same rule GetAuditLogCount
                        // uses, so page counts line up with these queries.
                        if (!string.IsNullOrWhiteSpace(serverId) && serverId != "*")
                        {
                            // Ordered by id descending, so offset 0 starts at the most recently
                            // inserted entry.
                            command.CommandText = @"
                        SELECT id, timestamp, actor_username, actor_ip, action, server_id, details
                        FROM local_audit_log
                        WHERE server_id = @sid
                        ORDER BY id DESC
                        LIMIT @limit OFFSET @offset;
                    ";
                            command.Parameters.AddWithValue("@sid", serverId);
                        }
                        else
                        {
                            command.CommandText = @"
                        SELECT id, timestamp, actor_username, actor_ip, action, server_id, details
                        FROM local_audit_log
                        ORDER BY id DESC
                        LIMIT @limit OFFSET @offset;
                    ";
                        }

                        command.Parameters.AddWithValue("@limit", limit);
                        command.Parameters.AddWithValue("@offset", offset);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // server_id is read with GetString because the column is NOT NULL,
                                // even though the property is nullable.
                                logs.Add(new LocalAuditLog
                                {
                                    Id = reader.GetInt32(0),
                                    Timestamp = reader.GetInt64(1),
                                    ActorUsername = reader.GetString(2),
                                    ActorIp = reader.IsDBNull(3) ? null : reader.GetString(3),
                                    Action = reader.GetString(4),
                                    ServerId = reader.GetString(5),
                                    Details = reader.IsDBNull(6) ? null : reader.GetString(6)
                                });
                            }
                        }
                    }
                }
            }

            return logs;
        }

        /// <summary>
        /// Returns the count of audit logs (optionally filtered by server ID).
        /// </summary>
        public int GetAuditLogCount(string? serverId = null)
        {
            EnsureInitialized();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        if (!string.IsNullOrWhiteSpace(serverId) && serverId != "*")
                        {
                            command.CommandText = "SELECT COUNT(*) FROM local_audit_log WHERE server_id = @sid;";
                            command.Parameters.AddWithValue("@sid", serverId);
                        }
                        else
                        {
                            command.CommandText = "SELECT COUNT(*) FROM local_audit_log;";
                        }

                        var result = command.ExecuteScalar();
                        // COUNT(*) returns one row; the null guard yields 0 only if nothing came
                        // back.
                        return result != null ? Convert.ToInt32(result) : 0;
                    }
                }
            }
        }

        /// <summary>
        /// Records telemetry metrics for local historical graph rendering.
        /// </summary>
        public void RecordTelemetry(string serverId, double? cpuPercent, long? memoryMb, int? playerCount)
        {
            // Every error, including initialization failures, is discarded without logging, so a
            // missed sample leaves no trace.
            try
            {
                EnsureInitialized();
                long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                lock (_dbLock)
                {
                    using (var connection = CreateConnection())
                    {
                        connection.Open();
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = @"
                        INSERT INTO local_telemetry_history (timestamp, server_id, cpu_percent, memory_mb, player_count)
                        VALUES (@timestamp, @server_id, @cpu, @mem, @players);
                    ";
                            // The timestamp is taken at call time in Unix seconds; samples in the
                            // same second still get separate rows.
                            command.Parameters.AddWithValue("@timestamp", timestamp);
                            command.Parameters.AddWithValue("@server_id", serverId);
                            command.Parameters.AddWithValue("@cpu", (object?)cpuPercent ?? DBNull.Value);
                            command.Parameters.AddWithValue("@mem", (object?)memoryMb ?? DBNull.Value);
                            command.Parameters.AddWithValue("@players", (object?)playerCount ?? DBNull.Value);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch { /* Intentionally silent */ }
        }

        /// <summary>
        /// Gets telemetry history for a given server.
        /// </summary>
        public List<LocalTelemetryHistory> GetTelemetry(string serverId, int limit = 100)
        {
            EnsureInitialized();
            var history = new List<LocalTelemetryHistory>();
            lock (_dbLock)
            {
                using (var connection = CreateConnection())
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = @"
                    SELECT id, timestamp, server_id, cpu_percent, memory_mb, player_count
                    FROM local_telemetry_history
                    WHERE server_id = @sid
                    ORDER BY id DESC
                    LIMIT @limit;
                ";
                        command.Parameters.AddWithValue("@sid", serverId);
                        // Example: limit 0 becomes 1 and 5000 becomes 1000. Rows come back newest
                        // first, so a chart drawn in time order needs the list reversed.
                        command.Parameters.AddWithValue("@limit", Math.Clamp(limit, 1, 1000));

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                history.Add(new LocalTelemetryHistory
                                {
                                    Id = reader.GetInt32(0),
                                    Timestamp = reader.GetInt64(1),
                                    ServerId = reader.GetString(2),
                                    CpuPercent = reader.IsDBNull(3) ? null : reader.GetDouble(3),
                                    MemoryMb = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                                    PlayerCount = reader.IsDBNull(5) ? null : reader.GetInt32(5)
                                });
                            }
                        }
                    }
                }
            }
            return history;
        }

        // ==================================
        // CRYPTO UTILITIES
        // ==================================

        /// <summary>
        /// Hashes a plaintext password using PBKDF2-HMAC-SHA256 with a random 16-byte salt.
        /// Re-hashes dynamically to prevent hardcoded salt weakness.
        /// </summary>
        public static string HashPassword(string password)
        {
            // A new 16-byte salt per call means the same password hashed twice gives different
            // strings.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password),
                salt,
                100000,
                HashAlgorithmName.SHA256,
                32
            );
            // The format is 'pbkdf2$iterations$salt$hash' with Base64 parts. The 16-byte salt
            // encodes to 24 characters and the 32-byte hash to 44. Base64 never contains '$', so
            // VerifyPassword can split on it into exactly four parts.
            return $"pbkdf2$100000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        /// <summary>
        /// Verifies a candidate plaintext password/authentication payload against a stored hash.
        /// </summary>
        public static bool VerifyPassword(string candidate, string storedHash)
        {
            // A null or empty value on either side fails before any format is tried.
            if (string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(candidate))
                return false;

            // 1. Check dynamic PBKDF2 format
            if (storedHash.StartsWith("pbkdf2$"))
            {
                // The iteration count and hash length come from the stored string, so hashes made
                // with other iteration counts or lengths still verify.
                string[] parts = storedHash.Split('$');
                if (parts.Length == 4 && int.TryParse(parts[1], out int iterations))
                {
                    try
                    {
                        // Bad Base64 or an unusable iteration count throws inside this try and
                        // ends in false rather than an exception.
                        byte[] salt = Convert.FromBase64String(parts[2]);
                        byte[] expectedHash = Convert.FromBase64String(parts[3]);
                        byte[] candidateHash = Rfc2898DeriveBytes.Pbkdf2(
                            Encoding.UTF8.GetBytes(candidate),
                            salt,
                            iterations,
                            HashAlgorithmName.SHA256,
                            expectedHash.Length
                        );
                        return CryptographicOperations.FixedTimeEquals(candidateHash, expectedHash);
                    }
                    catch { return false; }
                }
                // A 'pbkdf2$' prefix with the wrong number of parts or a non-numeric iteration
                // field is rejected without trying the other formats.
                return false;
            }

            // 2. Legacy fixed SHA-256 hex digest
            if (IsSha256Hex(storedHash))
            {
                try
                {
                    // Exactly 64 hex digits decode to 32 bytes, which are compared with the
                    // SHA-256 digest of the UTF-8 candidate.
                    byte[] expected = Convert.FromHexString(storedHash);
                    byte[] actual = SHA256.HashData(Encoding.UTF8.GetBytes(candidate));
                    return CryptographicOperations.FixedTimeEquals(actual, expected);
                }
                catch { return false; }
            }

            // 3. Legacy direct string match
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(candidate),
                Encoding.UTF8.GetBytes(storedHash));
        }

        private static bool IsSha256Hex(string value)
        {
            // Example: 64 characters drawn from 0-9, a-f and A-F pass. A 63-character string or
            // one containing 'g' fails and falls through to the direct comparison.
            if (value.Length != 64) return false;
            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c)) return false;
            }
            return true;
        }

        /// <summary>
        /// Not locked itself and relies on Initialize's lock. It passes the current DbPath, which
        /// is blank until the first successful Initialize and so selects DefaultDbPath.
        /// </summary>
        private void EnsureInitialized()
        {
            if (!IsInitialized)
            {
                Initialize(DbPath);
            }
        }
    }
}
