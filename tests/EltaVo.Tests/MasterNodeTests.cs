/*
 * Tests MasterNodeDbService, a shared singleton, against a fresh SQLite file in a per-test temp
 * folder: users, permissions, the audit log, and backup export and restore with a passphrase. Each
 * test instance initialises the service on its own path in the constructor and removes the folder
 * in Dispose.
 */
using EltaVo.Daemon;
using Microsoft.Data.Sqlite;
using Xunit;

public class MasterNodeTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "eltavo_masternode_" + Guid.NewGuid().ToString("N"));
    private readonly MasterNodeDbService _db = MasterNodeDbService.Instance;

    public MasterNodeTests() => _db.Initialize(Path.Combine(_dir, "master_node.db"));

    public void Dispose()
    {
        // Pooled connections keep the database file open, so they are released before the folder
        // is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Users_Permissions_And_Audit()
    {
        var user = _db.CreateUser("Alice", "s3cret", "operator");
        // The user was created as "Alice" and validates as "alice", so the username match ignores
        // case.
        Assert.Equal(user.Id, _db.ValidateCredentials("alice", "s3cret")?.Id);
        Assert.Null(_db.ValidateCredentials("alice", "wrong"));

        _db.SetPermission(new LocalPermission { UserId = user.Id, ServerId = "3", CanStart = true });
        Assert.True(_db.CheckPermission(user.Id, "3", "start"));
        // Action names ignore case, and STOP is refused because only CanStart was granted.
        Assert.False(_db.CheckPermission(user.Id, "3", "STOP"));
        // The permission applies to server 3 only, not to server 4.
        Assert.False(_db.CheckPermission(user.Id, "4", "START"));

        _db.LogAudit("alice", "127.0.0.1", "START", "3", "Started server 3");
        // Audit logs are filtered by server ID, here with a limit of 10 and an offset of 0.
        var entry = Assert.Single(_db.GetAuditLogs(10, 0, "3"));
        Assert.Equal(("alice", "START", "Started server 3"), (entry.ActorUsername, entry.Action, entry.Details));
    }

    [Fact]
    public void Backup_ExportThenRestore_NeedsTheSamePassphrase()
    {
        var user = _db.CreateUser("bob", "pw");
        string file = Path.Combine(_dir, "node.56kbackup");
        Assert.True(MasterNodeBackupService.ExportBackup(file, "correct horse").Success);
        // Deleting the user after export makes the effect of the restore visible.
        _db.DeleteUser(user.Id);

        var wrong = MasterNodeBackupService.RestoreBackup(file, "battery staple");
        Assert.False(wrong.Success);
        // A wrong passphrase fails the HMAC check and leaves the database untouched, so the user
        // stays absent.
        Assert.Contains("HMAC", wrong.Error);
        Assert.Null(_db.GetUserByUsername("bob"));

        var restored = MasterNodeBackupService.RestoreBackup(file, "correct horse");
        Assert.True(restored.Success, restored.Error);
        // The manifest counts the single user present at export time.
        Assert.Equal(1, restored.Manifest!.UserCount);
        Assert.Equal(user.Id, _db.GetUserByUsername("bob")?.Id);
    }
}
