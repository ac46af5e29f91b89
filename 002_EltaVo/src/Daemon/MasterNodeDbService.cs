using System;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EltaVo.Daemon
{
    public class LocalTeam
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public long CreatedAt { get; set; }
    }

    public class LocalUser
    {
        public string Id { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        /// <summary>
        /// New users default to the "viewer" role and to active.
        /// </summary>
        public string Role { get; set; } = "viewer";
        public string? TeamId { get; set; }
        public bool IsActive { get; set; } = true;
        public long CreatedAt { get; set; }
        public long? LastLoginAt { get; set; }

        /// <summary>
        /// A null or non-positive value shows "Never". Otherwise the value is read as Unix seconds
        /// and shown in local time.
        /// </summary>
        public string DisplayLastLogin => LastLoginAt.HasValue && LastLoginAt.Value > 0
            ? DateTimeOffset.FromUnixTimeSeconds(LastLoginAt.Value).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : "Never";
    }

    public class LocalPermission
    {
        public int Id { get; set; }
        public string UserId { get; set; } = string.Empty;
        /// <summary>
        /// This defaults to "*", the same server value the backup audit entries pass.
        /// </summary>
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
        /// Timestamp is read as Unix seconds. A value of 0 shows the 1970 epoch converted to local
        /// time.
        /// </summary>
        public string DisplayTimestamp => DateTimeOffset.FromUnixTimeSeconds(Timestamp)
            .ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }

    public class LocalTelemetryHistory
    {
        public int Id { get; set; }
        public string ServerId { get; set; } = string.Empty;
        public long Timestamp { get; set; }
        public double? CpuPercent { get; set; }
        public long? MemoryMb { get; set; }
        public int? PlayerCount { get; set; }
    }
}
