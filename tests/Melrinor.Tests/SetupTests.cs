/*
 * Covers what MyBarDatabase does at start-up and for upkeep. This includes seeding a new database
 * and taking over one left in the legacy folder while filling in the columns it lacks. It also
 * covers zip backups with pruning, scheduled backups and the tab-separated log file.
 */
using Melrinor.App;
using Microsoft.Data.Sqlite;

namespace Melrinor.Tests;

public class SetupTests
{
    [Fact]
    public void NewDatabaseSeedsAdminSettingsCurrencyAndTables()
    {
        using var db = TestData.FreshDatabase();

        Assert.True(TestData.Admin(db).IsAdmin);
        Assert.Equal("Daily", db.Setting("backup_frequency"));
        Assert.Equal("Melrinor", db.Setting("business_name"));
        var currency = Assert.Single(db.GetCurrencies());
        Assert.Equal(("ALL", true, 1m), (currency.Code, currency.IsDefault, currency.RateToLek));
        Assert.Equal(16, db.GetTables().Count);
        Assert.Equal(10, db.GetTables().Count(t => t.Section == "Salla"));

        // A second start adds nothing; tables that were all made inactive become active again.
        foreach (var table in db.GetTables()) db.SaveTable(table.Id, table.Name, table.Section, false);
        db.Initialize();
        Assert.Equal(16, db.GetTables().Count);
        // Initialize on the existing database does not seed a second admin.
        Assert.Single(db.GetUsers());
    }

    [Fact]
    public void LegacyDatabaseIsCopiedAndGetsTheAddedColumns()
    {
        // Pooled connections keep the file open. The pools are therefore cleared before the
        // data-folder file is deleted, and again after the legacy file is written, before
        // MyBarDatabase opens it.
        SqliteConnection.ClearAllPools();
        File.Delete(MyBarDatabase.DatabasePath);
        Directory.CreateDirectory(LicenseService.LegacyAppDataDir);
        var legacy = Path.Combine(LicenseService.LegacyAppDataDir, "mybar.sqlite");
        File.Delete(legacy);
        using (var old = new SqliteConnection($"Data Source={legacy}"))
        {
            old.Open();
            using var cmd = old.CreateCommand();
            // This schema has no user section, no category active flag and no sale currency. After
            // Initialize these read as an empty section, an active category and ALL.
            cmd.CommandText = $"""
CREATE TABLE users (id INTEGER PRIMARY KEY AUTOINCREMENT, username TEXT NOT NULL UNIQUE, password_hash TEXT NOT NULL,
    display_name TEXT NOT NULL, is_admin INTEGER NOT NULL DEFAULT 0, is_active INTEGER NOT NULL DEFAULT 1);
CREATE TABLE categories (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, department TEXT NOT NULL DEFAULT 'Banak');
CREATE TABLE sales (id INTEGER PRIMARY KEY AUTOINCREMENT, invoice_no INTEGER NOT NULL UNIQUE, table_name TEXT NOT NULL,
    waiter TEXT NOT NULL, user_id INTEGER NOT NULL, payment_method TEXT NOT NULL, total REAL NOT NULL,
    cost_total REAL NOT NULL, status TEXT NOT NULL, closed_at TEXT NOT NULL, cancelled_by TEXT, cancelled_at TEXT);
INSERT INTO users(username,password_hash,display_name,is_admin) VALUES ('ana','{Security.Sha256("55")}','Ana',1);
INSERT INTO categories(name) VALUES ('Pije');
INSERT INTO sales(invoice_no,table_name,waiter,user_id,payment_method,total,cost_total,status,closed_at)
VALUES (7,'Tavolina 1','Ana',1,'Cash',500,200,'OK','{DateTime.Now:O}');
""";
            cmd.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();

        using var db = new MyBarDatabase();
        db.Initialize();

        Assert.Equal("", db.Login("ana", "55")!.Section);
        // With users already present, no default admin is added, and the legacy invoice number 7
        // is kept.
        Assert.Null(db.Login("admin", "1234"));
        Assert.True(Assert.Single(db.GetCategories()).IsActive);
        var sale = Assert.Single(db.GetSales(DateTime.Today));
        Assert.Equal((7L, "ALL"), (sale.InvoiceNo, sale.CurrencyCode));
        File.Delete(legacy);
    }

    [Fact]
    public void ManualBackupZipsTheDatabaseAndKeepsTheNewest90()
    {
        using var db = TestData.FreshDatabase();
        var folder = db.Setting("backup_folder");
        Directory.CreateDirectory(folder);
        // Ninety older archives, each created a day after the one before, so the file ending 0000
        // is the oldest.
        for (var i = 0; i < 90; i++)
        {
            var old = Path.Combine(folder, $"melrinor-db-2020{i:0000}.zip");
            File.WriteAllText(old, "");
            File.SetCreationTimeUtc(old, new DateTime(2020, 1, 1).AddDays(i));
        }

        // The new archive holds the database as mybar.sqlite. That makes 91 files, so the oldest
        // is removed and 90 remain. The audit entry names the manual backup and its path.
        var zip = db.CreateBackup();

        using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
        {
            Assert.True(archive.GetEntry("mybar.sqlite")!.Length > 0);
        }
        Assert.Equal(90, Directory.GetFiles(folder).Length);
        Assert.False(File.Exists(Path.Combine(folder, "melrinor-db-20200000.zip")));
        Assert.Contains(db.GetAudit(DateTime.Today), a => a.Action == "backup" && a.Details == $"manual: {zip}");
    }

    [Fact]
    public void ScheduledBackupFollowsFrequencyAndLastRun()
    {
        using var db = TestData.FreshDatabase();
        int Backups() => db.GetAudit(DateTime.Today).Count(a => a.Action == "backup");

        // With the seeded Daily frequency and no last run, the first call backs up and stores the
        // time in backup_last; a second call on the same day does nothing.
        db.RunScheduledBackup();
        Assert.Equal(1, Backups());
        Assert.Equal(DateTime.Today, DateTime.Parse(db.Setting("backup_last")).Date);
        db.RunScheduledBackup();
        Assert.Equal(1, Backups());

        // Weekly waits seven full days from backup_last: six days skip and seven run. Off skips
        // even when backup_last is empty.
        db.SetSetting("backup_frequency", "Weekly");
        db.SetSetting("backup_last", DateTime.Now.AddDays(-6).ToString("O"));
        db.RunScheduledBackup();
        Assert.Equal(1, Backups());
        db.SetSetting("backup_last", DateTime.Now.AddDays(-7).ToString("O"));
        db.RunScheduledBackup();
        Assert.Equal(2, Backups());

        db.SetSetting("backup_frequency", "Off");
        db.SetSetting("backup_last", "");
        db.RunScheduledBackup();
        Assert.Equal(2, Backups());
    }

    [Fact]
    public void AuditEventsAndExceptionsGoToTheLogFile()
    {
        using var db = TestData.FreshDatabase();
        db.Audit("test_event", "Ana", "detaje");
        AppLogger.WriteException(new InvalidOperationException("gabim"));

        // Each log line is tab-separated and ends with action, user and details. An exception is
        // logged with action exception, user system, then its type and message.
        var lines = File.ReadAllLines(AppLogger.LogPath);
        Assert.EndsWith("\ttest_event\tAna\tdetaje", lines.Last(l => l.Contains("test_event")));
        Assert.Contains("\texception\tsystem\tSystem.InvalidOperationException: gabim", lines.Last(l => l.Contains("\texception\t")));
    }
}
