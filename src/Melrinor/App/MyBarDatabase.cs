/*
 * Keeps one SQLite connection to the bar's database file and runs the queries for schema setup,
 * seeding, backups, users, shifts, the catalogue, open table orders, sales, purchases, expenses,
 * settings and the audit log. The constructor opens the connection. Initialize has to run next so
 * that the tables, added columns and seed rows exist. Every statement goes through Command,
 * Execute and Scalar, which enlist it in the shared _transaction field whenever a multi-step
 * method has set it. Open orders stay in orders and order_lines until CloseSale copies them into
 * sales and sale_lines and deletes the order.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using System.Linq;

namespace Melrinor.App;

/// <summary>
/// Owns _connection from construction until Dispose, and every method here runs its SQL on that
/// single connection.
/// </summary>
public sealed class MyBarDatabase : IDisposable
{
    /// <summary>
    /// The database file and the default backup folder both sit under this directory, which
    /// LicenseService supplies.
    /// </summary>
    public static string DataDir => LicenseService.AppDataDir;
    /// <summary>
    /// The same file name, mybar.sqlite, is used for the legacy copy and for the entry inside each
    /// backup zip.
    /// </summary>
    public static string DatabasePath => Path.Combine(DataDir, "mybar.sqlite");

    /// <summary>
    /// Opened in the constructor and left open for the lifetime of the instance, so later calls
    /// never reopen it.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Non-null only while ImportProducts, AddToOrder, CloseSale or AddProductPurchase is running,
    /// and each of them resets it in its finally. Microsoft.Data.Sqlite rejects a command whose
    /// Transaction does not match the connection's pending transaction, so Command attaches this
    /// value to every command it builds in the meantime.
    /// </summary>
    private SqliteTransaction? _transaction;

    /// <summary>
    /// Order matters here. The directory has to exist before the legacy copy or SQLite can create a
    /// file in it, and the copy has to happen before Open.
    /// </summary>
    public MyBarDatabase()
    {
        // CreateDirectory does nothing when the folder already exists, so this is harmless on
        // every start.
        Directory.CreateDirectory(DataDir);
        var dbPath = DatabasePath;
        // This runs before Open because opening a missing SQLite file creates an empty one, and
        // the File.Exists check in the migration would then skip the copy.
        MigrateLegacyDatabase(dbPath);
        // No pooling option is set here, unlike the backup target connection in CreateBackup.
        _connection = new SqliteConnection($"Data Source={dbPath}");
        _connection.Open();
    }

    private static void MigrateLegacyDatabase(string dbPath)
    {
        // E migrojme njehere bazen nga vendndodhja e vjeter ne ate te re qe te mos humbasin te dhenat.
        var legacyPath = Path.Combine(LicenseService.LegacyAppDataDir, "mybar.sqlite");
        // The copy happens only when the new path has no file and the legacy path does. The legacy
        // file is left where it was.
        if (!File.Exists(dbPath) && File.Exists(legacyPath))
        {
            // Passing overwrite false means an existing target file is never replaced, even if one
            // appeared after the check.
            File.Copy(legacyPath, dbPath, false);
        }
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS leaves existing tables as they are, so calling this again is
    /// harmless, but it never adds columns to an older file. The EnsureColumn calls cover that, and
    /// Seed runs last so it can rely on every column.
    /// </summary>
    public void Initialize()
    {
        // SQLite turns foreign_keys on per connection, and this connection stays open, so the
        // setting lasts for the whole instance. It makes deleting an orders row cascade to its
        // order_lines and deleting a sales row cascade to its sale_lines. The batch runs all of
        // its statements in one ExecuteNonQuery call.
        Execute("""
PRAGMA foreign_keys = ON;
CREATE TABLE IF NOT EXISTS users (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    username TEXT NOT NULL UNIQUE,
    password_hash TEXT NOT NULL,
    display_name TEXT NOT NULL,
    is_admin INTEGER NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS categories (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE,
    department TEXT NOT NULL DEFAULT 'Banak',
    is_active INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS products (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    category_id INTEGER NOT NULL,
    department TEXT NOT NULL,
    price REAL NOT NULL,
    cost REAL NOT NULL DEFAULT 0,
    unit TEXT NOT NULL DEFAULT 'cope',
    stock REAL NOT NULL DEFAULT 0,
    used_amount REAL NOT NULL DEFAULT 1,
    is_active INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY(category_id) REFERENCES categories(id)
);
CREATE TABLE IF NOT EXISTS tables (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    section TEXT NOT NULL DEFAULT 'Salla',
    is_active INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS orders (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    table_id INTEGER NOT NULL UNIQUE,
    user_id INTEGER NOT NULL,
    opened_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS order_lines (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    order_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    quantity INTEGER NOT NULL,
    printed_quantity INTEGER NOT NULL DEFAULT 0,
    cancelled_quantity INTEGER NOT NULL DEFAULT 0,
    price REAL NOT NULL,
    cost REAL NOT NULL,
    used_amount REAL NOT NULL,
    FOREIGN KEY(order_id) REFERENCES orders(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS sales (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    invoice_no INTEGER NOT NULL UNIQUE,
    table_name TEXT NOT NULL,
    waiter TEXT NOT NULL,
    user_id INTEGER NOT NULL,
    shift_id INTEGER,
    payment_method TEXT NOT NULL,
    total REAL NOT NULL,
    cost_total REAL NOT NULL,
    currency_code TEXT NOT NULL DEFAULT 'ALL',
    currency_symbol TEXT NOT NULL DEFAULT 'L',
    currency_rate REAL NOT NULL DEFAULT 1,
    converted_total REAL NOT NULL DEFAULT 0,
    status TEXT NOT NULL,
    closed_at TEXT NOT NULL,
    cancelled_by TEXT,
    cancelled_at TEXT
);
CREATE TABLE IF NOT EXISTS sale_lines (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id INTEGER NOT NULL,
    product_id INTEGER NOT NULL,
    product_name TEXT NOT NULL,
    department TEXT NOT NULL,
    quantity INTEGER NOT NULL,
    price REAL NOT NULL,
    cost REAL NOT NULL,
    FOREIGN KEY(sale_id) REFERENCES sales(id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS purchases (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    description TEXT NOT NULL,
    amount REAL NOT NULL,
    created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS expenses (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    description TEXT NOT NULL,
    amount REAL NOT NULL,
    created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS settings (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS currencies (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    code TEXT NOT NULL UNIQUE,
    name TEXT NOT NULL,
    symbol TEXT NOT NULL,
    rate_to_lek REAL NOT NULL DEFAULT 1,
    is_default INTEGER NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1
);
CREATE TABLE IF NOT EXISTS audit_log (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    action TEXT NOT NULL,
    user_name TEXT NOT NULL,
    details TEXT,
    created_at TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS shifts (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    user_id INTEGER NOT NULL,
    username TEXT NOT NULL,
    opened_at TEXT NOT NULL,
    closed_at TEXT,
    opening_cash REAL NOT NULL DEFAULT 0,
    closing_cash REAL,
    note TEXT
);
""");
        // Most of these columns are already in the CREATE statements, so on a new file the check
        // finds them and returns. users.section and the four purchases columns appear only here,
        // so every database gets those columns through this step.
        EnsureColumn("sales", "shift_id", "INTEGER");
        EnsureColumn("order_lines", "printed_quantity", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("order_lines", "cancelled_quantity", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn("purchases", "product_id", "INTEGER");
        EnsureColumn("purchases", "quantity", "REAL NOT NULL DEFAULT 0");
        EnsureColumn("purchases", "unit_cost", "REAL NOT NULL DEFAULT 0");
        EnsureColumn("purchases", "user_name", "TEXT NOT NULL DEFAULT ''");
        EnsureColumn("sales", "currency_code", "TEXT NOT NULL DEFAULT 'ALL'");
        EnsureColumn("sales", "currency_symbol", "TEXT NOT NULL DEFAULT 'L'");
        EnsureColumn("sales", "currency_rate", "REAL NOT NULL DEFAULT 1");
        EnsureColumn("sales", "converted_total", "REAL NOT NULL DEFAULT 0");
        EnsureColumn("categories", "is_active", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn("users", "section", "TEXT NOT NULL DEFAULT ''");
        // Seed comes after the column checks because it reads and writes the tables through the
        // normal methods, and those reference the added columns.
        Seed();
    }

    private void EnsureColumn(string table, string column, string definition)
    {
        using var cmd = Command($"PRAGMA table_info({table})");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // SQLite column names are case-insensitive, so the comparison ignores case to avoid
            // adding a column that is already present under different casing.
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // SQLite allows ADD COLUMN with NOT NULL only when a non-null default is given, which is
        // why each NOT NULL definition passed in carries a DEFAULT.
        Execute($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
    }

    /// <summary>
    /// Every step checks before it writes, so running Initialize again adds no duplicate users,
    /// settings, currencies or tables.
    /// </summary>
    private void Seed()
    {
        // The admin account is created only when the users table is completely empty. Once any
        // user exists, this step is skipped even if that user is not an admin.
        if (Scalar<long>("SELECT COUNT(*) FROM users") == 0)
        {
            // The admin row gets is_admin 1, and is_active falls back to its column default of 1.
            // The password column holds the Security.Sha256 output, which is the same form Login
            // and ValidateUserPassword compare against.
            Execute("INSERT INTO users(username,password_hash,display_name,is_admin) VALUES ($u,$p,$d,1)",
                ("$u", "admin"),
                ("$p", Security.Sha256("1234")),
                ("$d", "Admin"));
        }

        // SetDefault inserts only missing keys, so values changed later through SetSetting survive
        // restarts.
        SetDefault("business_name", "Melrinor");
        SetDefault("receipt_footer", "Ju faleminderit, Thanks, Grazie");
        SetDefault("printer_receipt", "");
        SetDefault("printer_bar", "");
        SetDefault("printer_kitchen", "");
        // Backup automatik i databazes. Frequency: Off | Daily | Weekly.
        SetDefault("backup_frequency", "Daily");
        // This default is the same path that CreateBackup falls back to when the setting is blank.
        SetDefault("backup_folder", Path.Combine(DataDir, "Backups"));
        // An empty value fails DateTime.TryParse in RunScheduledBackup, so the first scheduled run
        // after seeding backs up right away.
        SetDefault("backup_last", "");
        if (Scalar<long>("SELECT COUNT(*) FROM currencies") == 0)
        {
            // Id 0 makes SaveCurrency insert a row. A rate of 1 means CloseSale's converted total
            // equals the total for this currency, for example 1500 / 1 = 1500.00.
            SaveCurrency(0, "ALL", "Lek", "L", 1m, true, true);
        }

        // Runs on every Initialize, not only on the first one, so it also repairs a database where
        // every table has been deactivated.
        EnsureVisibleTables();
    }

    /// <summary>
    /// Behet backup automatik e databazes sipas frequencise se konfiguruar
    /// (Off / Daily / Weekly). Backup ruhet via CreateBackup.
    /// </summary>
    public void RunScheduledBackup()
    {
        // The whole body sits inside the try, so a failed backup or settings read is written to
        // AppLogger and never reaches the caller.
        try
        {
            var frequency = Setting("backup_frequency");
            // Only "Off", in any casing, stops the backup. Any other value goes on, and every
            // value except "Weekly" uses the daily rule below.
            if (string.Equals(frequency, "Off", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var now = DateTime.Now;
            var lastRaw = Setting("backup_last");
            var due = true;
            // backup_last is stored with the "O" round-trip format, which TryParse reads back. A
            // blank or unreadable value leaves due as true.
            if (DateTime.TryParse(lastRaw, out var last))
            {
                // Only calendar days are compared, not times. Daily: a backup at 23:59 makes one
                // at 00:01 the next day due. Weekly: a backup made on a Monday is next due on the
                // following Monday, seven days later.
                due = string.Equals(frequency, "Weekly", StringComparison.OrdinalIgnoreCase)
                    ? (now.Date - last.Date).TotalDays >= 7
                    : now.Date > last.Date;
            }

            if (!due)
            {
                return;
            }

            // backup_last is written only after CreateBackup returns. If the backup throws, the
            // timestamp stays unchanged and the next call tries again.
            CreateBackup("scheduled");
            SetSetting("backup_last", now.ToString("O"));
        }
        catch (Exception ex)
        {
            AppLogger.Write("backup_failed", "system", ex.Message);
        }
    }

    /// <summary>
    /// Krijon nje backup te databazes (.zip) ne folderin e konfiguruar.
    /// </summary>
    public string CreateBackup(string reason = "manual")
    {
        // Perdoret folderi i konfiguruar; nese s'eshte, folderi "Backups" brenda DataDir.
        var backupFolder = Setting("backup_folder");
        // Setting returns an empty string for a missing key, so a missing setting and a blank one
        // both fall back to the Backups folder under DataDir.
        if (string.IsNullOrWhiteSpace(backupFolder))
        {
            backupFolder = Path.Combine(DataDir, "Backups");
        }

        Directory.CreateDirectory(backupFolder);
        // The stamp has one-second resolution, so two backups made in the same second get the same
        // file names. That is why both paths are cleared first.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The snapshot is written to a temporary SQLite file first and compressed afterwards. The
        // live database file itself is never copied directly.
        var tempCopy = Path.Combine(Path.GetTempPath(), $"melrinor-backup-{stamp}.sqlite");
        var zipPath = Path.Combine(backupFolder, $"melrinor-db-{stamp}.zip");

        try
        {
            if (File.Exists(tempCopy))
            {
                File.Delete(tempCopy);
            }

            // ZipFile.Open in Create mode fails when the file already exists, so an older zip with
            // the same stamp is removed before the archive is opened.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // Pooling=False lets the temporary file's handle close when this connection is
            // disposed. The FileStream below and the delete in finally both need that file to be
            // released.
            using (var destination = new SqliteConnection($"Data Source={tempCopy};Pooling=False"))
            {
                destination.Open();
                // BackupDatabase uses SQLite's online backup API to copy the live database through
                // the open _connection into the empty temporary file.
                _connection.BackupDatabase(destination);
            }

            using (var archive = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
            {
                // The single entry takes the same name as the live database file, so extracting
                // the archive gives a file named like DatabasePath.
                var entry = archive.CreateEntry("mybar.sqlite", System.IO.Compression.CompressionLevel.Optimal);
                using (var entryStream = entry.Open())
                using (var source = new FileStream(tempCopy, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // FileShare.ReadWrite lets the read go ahead even if something else still
                    // holds the temporary file open.
                    source.CopyTo(entryStream);
                }
            }

            // Pruning runs only after the new zip is complete, and the new zip counts toward the
            // 90 files kept.
            PruneBackups(backupFolder, 90);
            // The audit row is written after the snapshot has been taken, so the archive never
            // contains the entry that records its own creation.
            Audit("backup", "system", $"{reason}: {zipPath}");
            return zipPath;
        }
        finally
        {
            // This cleanup runs on both success and failure. The empty catch stops a failed delete
            // of the temporary file from hiding the original exception or the path being returned.
            try
            {
                if (File.Exists(tempCopy))
                {
                    File.Delete(tempCopy);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Only files matching the melrinor-db-*.zip name that CreateBackup writes are considered. They
    /// are ordered newest first by creation time, and everything after the first keepLast is
    /// deleted. For example, 92 files with keepLast 90 removes the two oldest. A file that cannot
    /// be deleted is skipped and the loop continues.
    /// </summary>
    private static void PruneBackups(string backupFolder, int keepLast)
    {
        var backups = Directory.GetFiles(backupFolder, "melrinor-db-*.zip")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.CreationTimeUtc);

        foreach (var old in backups.Skip(keepLast))
        {
            try
            {
                old.Delete();
            }
            catch
            {
            }
        }
    }

    private void EnsureVisibleTables()
    {
        // An empty tables table gets 16 rows. Numbers 1 to 10 go into section "Salla" and 11 to 16
        // into "Jashte", and all 16 are active by default.
        if (Scalar<long>("SELECT COUNT(*) FROM tables") == 0)
        {
            for (var i = 1; i <= 16; i++)
            {
                Execute("INSERT INTO tables(name,section) VALUES ($n,$s)",
                    ("$n", $"Tavolina {i}"),
                    ("$s", i <= 10 ? "Salla" : "Jashte"));
            }

            // Freshly inserted tables are all active, so the reactivation check below is not
            // needed in this branch.
            return;
        }

        // When rows exist but none is active, every table is reactivated. GetTables defaults to
        // active tables only and would otherwise return nothing.
        if (Scalar<long>("SELECT COUNT(*) FROM tables WHERE is_active=1") == 0)
        {
            Execute("UPDATE tables SET is_active=1");
        }
    }

    private void SetDefault(string key, string value)
    {
        // A key that already exists keeps its stored value, including an empty one.
        if (Scalar<long>("SELECT COUNT(*) FROM settings WHERE key=$k", ("$k", key)) == 0)
        {
            Execute("INSERT INTO settings(key,value) VALUES ($k,$v)", ("$k", key), ("$v", value));
        }
    }

    /// <summary>
    /// Looks up the category by its exact name, then inserts the product with is_active left at its
    /// column default of 1.
    /// </summary>
    private void AddProduct(string name, string category, string dep, decimal price, decimal cost, string unit, decimal stock, decimal used)
    {
        // When no category has this name, Scalar returns default(long), which is 0.
        var categoryId = Scalar<long>("SELECT id FROM categories WHERE name=$n", ("$n", category));
        Execute("""
INSERT INTO products(name,category_id,department,price,cost,unit,stock,used_amount)
VALUES ($n,$c,$d,$p,$cost,$u,$s,$used)
""", ("$n", name), ("$c", categoryId), ("$d", dep), ("$p", price), ("$cost", cost), ("$u", unit), ("$s", stock), ("$used", used));
    }

    public AppUser? Login(string username, string password)
    {
        // The username and the hash of the supplied password are both matched in SQL, and inactive
        // users never match. An unknown user, a wrong password and a disabled account all produce
        // the same null result. COALESCE turns a NULL section into an empty string for the AppUser
        // constructor.
        using var cmd = Command("SELECT id,username,display_name,is_admin,is_active,COALESCE(section,'') FROM users WHERE username=$u AND password_hash=$p AND is_active=1", ("$u", username), ("$p", Security.Sha256(password)));
        using var r = cmd.ExecuteReader();
        // Only the first matching row is read. Because username is UNIQUE, at most one row can
        // match.
        return r.Read()
            ? new AppUser(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) == 1, r.GetInt64(4) == 1, r.GetString(5))
            : null;
    }

    public bool ValidateUserPassword(long userId, string password, bool requireAdmin = false)
    {
        // When requireAdmin is false, $admin is 0 and the is_admin test always passes. When it is
        // true, only admins can validate. The user must also be active and the hash must match.
        using var cmd = Command("""
SELECT COUNT(*) FROM users
WHERE id=$id AND password_hash=$p AND is_active=1 AND ($admin=0 OR is_admin=1)
""", ("$id", userId), ("$p", Security.Sha256(password)), ("$admin", requireAdmin ? 1 : 0));
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Kthen ID-ne e turnit aktiv te hapur per userin. Nese nuk ka, krijon nje turn te ri.
    /// </summary>
    public long OpenShift(AppUser user)
    {
        // COALESCE turns "no open shift" into 0. If the user has several open shifts, the one with
        // the highest id is reused.
        var existing = Scalar<long>("SELECT COALESCE((SELECT id FROM shifts WHERE user_id=$u AND closed_at IS NULL ORDER BY id DESC LIMIT 1),0)", ("$u", user.Id));
        if (existing != 0)
        {
            return existing;
        }

        // The shift stores the display name in its username column, and GetShifts shows that
        // column. opened_at uses the "O" format, so its first ten characters are the day.
        Execute("INSERT INTO shifts(user_id,username,opened_at) VALUES($u,$n,$dt)",
            ("$u", user.Id), ("$n", user.DisplayName), ("$dt", DateTime.Now.ToString("O")));
        // last_insert_rowid is tracked per connection, so on this single connection it gives the
        // id of the shift just inserted.
        var id = Scalar<long>("SELECT last_insert_rowid()");
        Audit("open_shift", user.DisplayName, $"Turni {id}");
        return id;
    }

    /// <summary>
    /// OpenShift is reused to find the current shift. With no open shift, one is created first and
    /// then closed right away with the given cash and note.
    /// </summary>
    public void CloseShift(AppUser user, decimal closingCash, string note)
    {
        var shiftId = OpenShift(user);
        Execute("UPDATE shifts SET closed_at=$dt,closing_cash=$cash,note=$note WHERE id=$id",
            ("$dt", DateTime.Now.ToString("O")), ("$cash", closingCash), ("$note", note), ("$id", shiftId));
        Audit("close_shift", user.DisplayName, $"Turni {shiftId}, cash {closingCash}");
    }

    public List<ShiftSummary> GetShifts(DateTime date)
    {
        // The LEFT JOIN keeps shifts without any sales, and COALESCE makes their sums 0. Only
        // sales with status 'OK' are counted, so sales that CancelSale marked 'ANULLUAR' are left
        // out. Every payment method other than 'Cash' goes into card_total. A shift belongs to the
        // day it opened, so sales made after midnight in an evening shift count toward the earlier
        // day's row.
        using var cmd = Command("""
SELECT sh.id, sh.username, sh.opened_at, sh.closed_at,
       COALESCE(SUM(CASE WHEN s.payment_method='Cash' AND s.status='OK' THEN s.total ELSE 0 END),0) AS cash_total,
       COALESCE(SUM(CASE WHEN s.payment_method<>'Cash' AND s.status='OK' THEN s.total ELSE 0 END),0) AS card_total,
       COALESCE(SUM(CASE WHEN s.status='OK' THEN s.total ELSE 0 END),0) AS grand_total
FROM shifts sh
LEFT JOIN sales s ON s.shift_id=sh.id
WHERE substr(sh.opened_at,1,10)=date($d)
GROUP BY sh.id, sh.username, sh.opened_at, sh.closed_at
ORDER BY sh.id DESC
""", ("$d", date.ToString("yyyy-MM-dd")));
        using var r = cmd.ExecuteReader();
        var result = new List<ShiftSummary>();
        while (r.Read())
        {
            // An open shift has a NULL closed_at, which is mapped to null instead of parsed.
            result.Add(new ShiftSummary(r.GetInt64(0), r.GetString(1), DateTime.Parse(r.GetString(2)), r.IsDBNull(3) ? null : DateTime.Parse(r.GetString(3)), r.GetDecimal(4), r.GetDecimal(5), r.GetDecimal(6)));
        }
        return result;
    }

    public List<AppUser> GetUsers(bool activeOnly = false)
    {
        // activeOnly only adds the WHERE clause. Admins are listed first, then users are ordered
        // by username.
        using var cmd = Command("SELECT id,username,display_name,is_admin,is_active,COALESCE(section,'') FROM users " + (activeOnly ? "WHERE is_active=1" : "") + " ORDER BY is_admin DESC, username");
        using var r = cmd.ExecuteReader();
        var users = new List<AppUser>();
        while (r.Read())
        {
            users.Add(new AppUser(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) == 1, r.GetInt64(4) == 1, r.GetString(5)));
        }
        return users;
    }

    /// <summary>
    /// Id 0 inserts a new user and requires a password. For an existing user, a blank password
    /// keeps the stored hash, and a non-blank one replaces it. A username that is already taken
    /// breaks the UNIQUE constraint, and the insert or update throws.
    /// </summary>
    public void SaveUser(long id, string username, string displayName, string password, bool isAdmin, bool isActive, string section = "")
    {
        section = section.Trim();
        if (id == 0)
        {
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new InvalidOperationException("Fjalekalimi duhet plotesuar.");
            }
            Execute("INSERT INTO users(username,password_hash,display_name,is_admin,is_active,section) VALUES($u,$p,$d,$a,$active,$section)",
                ("$u", username), ("$p", Security.Sha256(password)), ("$d", displayName), ("$a", isAdmin ? 1 : 0), ("$active", isActive ? 1 : 0), ("$section", section));
        }
        else if (string.IsNullOrWhiteSpace(password))
        {
            Execute("UPDATE users SET username=$u,display_name=$d,is_admin=$a,is_active=$active,section=$section WHERE id=$id",
                ("$id", id), ("$u", username), ("$d", displayName), ("$a", isAdmin ? 1 : 0), ("$active", isActive ? 1 : 0), ("$section", section));
        }
        else
        {
            Execute("UPDATE users SET username=$u,password_hash=$p,display_name=$d,is_admin=$a,is_active=$active,section=$section WHERE id=$id",
                ("$id", id), ("$u", username), ("$p", Security.Sha256(password)), ("$d", displayName), ("$a", isAdmin ? 1 : 0), ("$active", isActive ? 1 : 0), ("$section", section));
        }
    }

    /// <summary>Seksionet ekzistuese te tavolinave (per dropdown te userit).</summary>
    public List<string> GetSections()
    {
        // Sections are trimmed before DISTINCT, so " Salla" and "Salla" become one entry, and
        // blank sections are left out.
        using var cmd = Command("SELECT DISTINCT TRIM(section) FROM tables WHERE TRIM(section)<>'' ORDER BY TRIM(section)");
        using var r = cmd.ExecuteReader();
        var sections = new List<string>();
        while (r.Read())
        {
            sections.Add(r.GetString(0));
        }
        return sections;
    }

    /// <summary>
    /// Id 0 inserts a row and any other id updates that row. The UNIQUE constraint on name makes a
    /// duplicate name throw.
    /// </summary>
    public void SaveCategory(long id, string name, string department, bool isActive)
    {
        if (id == 0)
        {
            Execute("INSERT INTO categories(name,department,is_active) VALUES($n,$d,$a)",
                ("$n", name), ("$d", department), ("$a", isActive ? 1 : 0));
        }
        else
        {
            Execute("UPDATE categories SET name=$n,department=$d,is_active=$a WHERE id=$id",
                ("$id", id), ("$n", name), ("$d", department), ("$a", isActive ? 1 : 0));
        }
    }

    /// <summary>
    /// Id 0 inserts a row and any other id updates it. Table names are not unique, so duplicates
    /// are accepted.
    /// </summary>
    public void SaveTable(long id, string name, string section, bool isActive)
    {
        if (id == 0)
        {
            Execute("INSERT INTO tables(name,section,is_active) VALUES($n,$s,$a)",
                ("$n", name), ("$s", section), ("$a", isActive ? 1 : 0));
        }
        else
        {
            Execute("UPDATE tables SET name=$n,section=$s,is_active=$a WHERE id=$id",
                ("$id", id), ("$n", name), ("$s", section), ("$a", isActive ? 1 : 0));
        }
    }

    public List<CurrencyInfo> GetCurrencies(bool activeOnly = false)
    {
        // The default currency comes first, then the rest by code. With activeOnly false, inactive
        // currencies are included.
        using var cmd = Command("SELECT id,code,name,symbol,rate_to_lek,is_default,is_active\nFROM currencies\n"
            + (activeOnly ? "WHERE is_active=1" : "")
            + "\nORDER BY is_default DESC, code");
        using var r = cmd.ExecuteReader();
        var currencies = new List<CurrencyInfo>();
        while (r.Read())
        {
            currencies.Add(new CurrencyInfo(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetDecimal(4), r.GetInt64(5) == 1, r.GetInt64(6) == 1));
        }

        return currencies;
    }

    public void SaveCurrency(long id, string code, string name, string symbol, decimal rateToLek, bool isDefault, bool isActive)
    {
        // The code is trimmed and upper-cased before validation, so " eur" is stored as "EUR" and
        // still matches the same UNIQUE row later.
        code = code.Trim().ToUpperInvariant();
        name = name.Trim();
        symbol = symbol.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new InvalidOperationException("Kodi i valutes duhet plotesuar.");
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Emri i valutes duhet plotesuar.");
        }
        // A blank symbol takes the code instead. For example, a currency saved with code "EUR" and
        // no symbol gets "EUR" as its symbol.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            symbol = code;
        }
        // The rate has to be positive because CloseSale divides the total by it.
        if (rateToLek <= 0)
        {
            throw new InvalidOperationException("Kursi duhet te jete me i madh se 0.");
        }

        // Every existing default is cleared before the save, so the row written below ends up as
        // the only one with is_default 1.
        if (isDefault)
        {
            Execute("UPDATE currencies SET is_default=0");
        }

        if (id == 0)
        {
            // With id 0, saving a code that already exists updates that row through ON
            // CONFLICT(code) instead of failing.
            Execute("""
INSERT INTO currencies(code,name,symbol,rate_to_lek,is_default,is_active)
VALUES($c,$n,$s,$r,$d,$a)
ON CONFLICT(code) DO UPDATE SET name=$n,symbol=$s,rate_to_lek=$r,is_default=$d,is_active=$a
""", ("$c", code), ("$n", name), ("$s", symbol), ("$r", rateToLek), ("$d", isDefault ? 1 : 0), ("$a", isActive ? 1 : 0));
        }
        else
        {
            Execute("UPDATE currencies SET code=$c,name=$n,symbol=$s,rate_to_lek=$r,is_default=$d,is_active=$a WHERE id=$id",
                ("$id", id), ("$c", code), ("$n", name), ("$s", symbol), ("$r", rateToLek), ("$d", isDefault ? 1 : 0), ("$a", isActive ? 1 : 0));
        }

        // When no currency is default, for example after the only default was saved with isDefault
        // false, the ALL row is made default. If no ALL row exists, nothing changes.
        if (Scalar<long>("SELECT COUNT(*) FROM currencies WHERE is_default=1") == 0)
        {
            Execute("UPDATE currencies SET is_default=1 WHERE code='ALL'");
        }
    }

    public void DeleteUser(long id, AppUser actor)
    {
        // GetUsers(false) includes inactive users, so an inactive account can be found and
        // deleted.
        var target = GetUsers(false).FirstOrDefault(u => u.Id == id)
            ?? throw new InvalidOperationException("Useri nuk u gjet.");

        if (id == actor.Id)
        {
            throw new InvalidOperationException("Nuk mund te fshish userin me te cilin je futur.");
        }

        // The admin count also includes inactive admins. Deletion is refused only when this user
        // is the last admin row of any kind.
        if (target.IsAdmin && Scalar<long>("SELECT COUNT(*) FROM users WHERE is_admin=1") <= 1)
        {
            throw new InvalidOperationException("Duhet te kete te pakten nje admin ne program.");
        }

        // Any orders row opened under this user blocks deletion. Closed sales keep the waiter name
        // as text, so they are not affected.
        if (Scalar<long>("SELECT COUNT(*) FROM orders WHERE user_id=$id", ("$id", id)) > 0)
        {
            throw new InvalidOperationException("Ky user ka tavolina te hapura. Mbylli ose transferoji para fshirjes.");
        }

        Execute("DELETE FROM users WHERE id=$id", ("$id", id));
        Audit("delete_user", actor.DisplayName, target.Username);
    }

    public void DeleteCategory(long id, AppUser actor)
    {
        // COALESCE returns an empty string for a missing id, and the check below treats that as
        // not found.
        var name = Scalar<string>("SELECT COALESCE((SELECT name FROM categories WHERE id=$id),'')", ("$id", id));
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Kategoria nuk u gjet.");
        }

        // Inactive products count too. A category with any product at all cannot be deleted.
        if (Scalar<long>("SELECT COUNT(*) FROM products WHERE category_id=$id", ("$id", id)) > 0)
        {
            throw new InvalidOperationException("Kategoria ka produkte. Zhvendos produktet ose beje kategorine Jo Aktiv.");
        }

        Execute("DELETE FROM categories WHERE id=$id", ("$id", id));
        Audit("delete_category", actor.DisplayName, name);
    }

    public void DeleteTable(long id, AppUser actor)
    {
        // GetTables(false) includes inactive tables, so those can be deleted as well. IsOpen comes
        // from whether an orders row exists for the table.
        var table = GetTables(false).FirstOrDefault(t => t.Id == id)
            ?? throw new InvalidOperationException("Tavolina nuk u gjet.");

        if (table.IsOpen)
        {
            throw new InvalidOperationException("Kjo tavoline ka porosi te hapur. Mbylle ose transferoje para fshirjes.");
        }

        Execute("DELETE FROM tables WHERE id=$id", ("$id", id));
        Audit("delete_table", actor.DisplayName, $"{table.Name} / {table.Section}");
    }

    public void DeleteCurrency(long id, AppUser actor)
    {
        var currency = GetCurrencies(false).FirstOrDefault(c => c.Id == id)
            ?? throw new InvalidOperationException("Monedha nuk u gjet.");

        // The default currency is protected. Another currency has to be made default through
        // SaveCurrency before this one can be deleted.
        if (currency.IsDefault)
        {
            throw new InvalidOperationException("Monedha baze nuk mund te fshihet. Vendos nje monedhe tjeter si baze fillimisht.");
        }

        // Sales reference currencies by code, not by id, so the check uses the code.
        if (Scalar<long>("SELECT COUNT(*) FROM sales WHERE currency_code=$c", ("$c", currency.Code)) > 0)
        {
            throw new InvalidOperationException("Kjo monedhe eshte perdorur ne fatura. Per historikun, beje Jo Aktiv.");
        }

        Execute("DELETE FROM currencies WHERE id=$id", ("$id", id));
        Audit("delete_currency", actor.DisplayName, currency.Code);
    }

    public void DeleteProduct(long id, AppUser actor)
    {
        // GetProducts(null, false) includes inactive products and inactive categories. Its inner
        // join to categories still requires the product's category row to exist.
        var product = GetProducts(null, false).FirstOrDefault(p => p.Id == id)
            ?? throw new InvalidOperationException("Produkti nuk u gjet.");

        // Any reference from an open order line or a past sale line blocks deletion.
        if (Scalar<long>("SELECT COUNT(*) FROM order_lines WHERE product_id=$id", ("$id", id)) > 0
            || Scalar<long>("SELECT COUNT(*) FROM sale_lines WHERE product_id=$id", ("$id", id)) > 0)
        {
            throw new InvalidOperationException("Produkti eshte perdorur ne porosi ose fatura. Per historikun, beje Jo Aktiv.");
        }

        Execute("DELETE FROM products WHERE id=$id", ("$id", id));
        Audit("delete_product", actor.DisplayName, product.Name);
    }

    public List<TableInfo> GetTables(bool activeOnly = true)
    {
        // Because orders.table_id is UNIQUE, each table joins to at most one order, and grouping
        // gives one row per table. A free table gets is_open 0, a total of 0, a NULL user_id and
        // an empty waiter. The total is the sum of quantity × price over the current lines, for
        // example 2 × 150 + 1 × 80 = 380.
        using var cmd = Command("""
SELECT t.id,t.name,t.section,
       CASE WHEN o.id IS NULL THEN 0 ELSE 1 END AS is_open,
       COALESCE(SUM(ol.quantity * ol.price),0) AS total,
       o.user_id,
       COALESCE(u.display_name,'') AS waiter,
       t.is_active
FROM tables t
LEFT JOIN orders o ON o.table_id=t.id
LEFT JOIN order_lines ol ON ol.order_id=o.id
LEFT JOIN users u ON u.id=o.user_id
WHERE ($active=0 OR t.is_active=1)
GROUP BY t.id,t.name,t.section,o.id,o.user_id,u.display_name,t.is_active
ORDER BY t.id
""", ("$active", activeOnly ? 1 : 0));
        using var r = cmd.ExecuteReader();
        var list = new List<TableInfo>();
        while (r.Read())
        {
            // A free table has a NULL user_id, so it is mapped to null instead of read as a
            // number.
            list.Add(new TableInfo(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) == 1, r.GetDecimal(4), r.IsDBNull(5) ? null : r.GetInt64(5), r.GetString(6), r.GetInt64(7) == 1));
        }
        return list;
    }

    public List<Category> GetCategories(bool activeOnly = false)
    {
        // Categories are ordered by name, and inactive ones are included unless activeOnly is set.
        using var cmd = Command("SELECT id,name,department,is_active FROM categories " + (activeOnly ? "WHERE is_active=1" : "") + " ORDER BY name");
        using var r = cmd.ExecuteReader();
        var list = new List<Category>();
        while (r.Read())
        {
            list.Add(new Category(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3) == 1));
        }
        return list;
    }

    public List<Product> GetProducts(long? categoryId = null, bool activeOnly = true)
    {
        // A NULL $cat disables the category filter. With activeOnly, both the product and its
        // category must be active. The inner join leaves out products whose category row does not
        // exist.
        var sql = """
SELECT p.id,p.name,p.category_id,c.name,p.department,p.price,p.cost,p.unit,p.stock,p.used_amount,p.is_active
FROM products p JOIN categories c ON c.id=p.category_id
WHERE ($cat IS NULL OR p.category_id=$cat) AND ($active=0 OR p.is_active=1) AND ($active=0 OR c.is_active=1)
ORDER BY p.name
""";
        // A null categoryId becomes DBNull in Command, which makes "$cat IS NULL" true.
        using var cmd = Command(sql, ("$cat", categoryId), ("$active", activeOnly ? 1 : 0));
        using var r = cmd.ExecuteReader();
        var list = new List<Product>();
        while (r.Read())
        {
            list.Add(new Product(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetString(4), r.GetDecimal(5), r.GetDecimal(6), r.GetString(7), r.GetDecimal(8), r.GetDecimal(9), r.GetInt64(10) == 1));
        }
        return list;
    }

    public List<TopProduct> GetTopProducts(int limit = 15)
    {
        // Quantities are summed only from sales with status 'OK'. The LEFT JOINs give unsold
        // active products a total of 0, so they fill the list in name order after the products
        // that sold, up to the limit.
        using var cmd = Command("""
SELECT p.id,p.name,p.category_id,c.name,p.department,p.price,p.cost,p.unit,p.stock,p.used_amount,p.is_active,
       COALESCE(SUM(CASE WHEN s.status='OK' THEN sl.quantity ELSE 0 END),0) AS sold_qty
FROM products p
JOIN categories c ON c.id=p.category_id
LEFT JOIN sale_lines sl ON sl.product_id=p.id
LEFT JOIN sales s ON s.id=sl.sale_id
WHERE p.is_active=1
GROUP BY p.id,p.name,p.category_id,c.name,p.department,p.price,p.cost,p.unit,p.stock,p.used_amount,p.is_active
ORDER BY sold_qty DESC, p.name
LIMIT $limit
""", ("$limit", limit));
        using var r = cmd.ExecuteReader();
        var list = new List<TopProduct>();
        while (r.Read())
        {
            var product = new Product(r.GetInt64(0), r.GetString(1), r.GetInt64(2), r.GetString(3), r.GetString(4), r.GetDecimal(5), r.GetDecimal(6), r.GetString(7), r.GetDecimal(8), r.GetDecimal(9), r.GetInt64(10) == 1);
            // The sold total is read as Int64 and narrowed to int for TopProduct.
            list.Add(new TopProduct(product, Convert.ToInt32(r.GetInt64(11))));
        }
        return list;
    }

    /// <summary>
    /// Every column is written, including stock, so an update replaces the stored stock with the
    /// value passed in.
    /// </summary>
    public void SaveProduct(long id, string name, long categoryId, string department, decimal price, decimal cost, string unit, decimal stock, decimal usedAmount, bool isActive)
    {
        if (id == 0)
        {
            Execute("INSERT INTO products(name,category_id,department,price,cost,unit,stock,used_amount,is_active) VALUES($n,$c,$d,$p,$cost,$u,$s,$used,$a)",
                ("$n", name), ("$c", categoryId), ("$d", department), ("$p", price), ("$cost", cost), ("$u", unit), ("$s", stock), ("$used", usedAmount), ("$a", isActive ? 1 : 0));
        }
        else
        {
            Execute("UPDATE products SET name=$n,category_id=$c,department=$d,price=$p,cost=$cost,unit=$u,stock=$s,used_amount=$used,is_active=$a WHERE id=$id",
                ("$id", id), ("$n", name), ("$c", categoryId), ("$d", department), ("$p", price), ("$cost", cost), ("$u", unit), ("$s", stock), ("$used", usedAmount), ("$a", isActive ? 1 : 0));
        }
    }

    /// <summary>
    /// All valid rows are written in a single transaction. If any statement throws, the using
    /// disposes the uncommitted transaction and SQLite rolls back every row and the audit entry.
    /// </summary>
    public (int Added, int Updated, int NewCategories) ImportProducts(IEnumerable<ProductImportRow> rows, AppUser user)
    {
        var added = 0;
        var updated = 0;
        var newCategories = 0;

        using var transaction = _connection.BeginTransaction();
        // This is set before the first query so that every Scalar and Execute inside the loop,
        // including the ones in SaveProduct, is enlisted.
        _transaction = transaction;
        try
        {
            // Rows that carry an Error text are skipped and do not count toward any of the totals.
            foreach (var row in rows.Where(r => string.IsNullOrWhiteSpace(r.Error)))
            {
                // Categories are matched by name without regard to case. SQLite's built-in lower
                // only folds ASCII letters. A new category takes the department of the first row
                // that names it.
                var categoryId = Scalar<long>("SELECT COALESCE((SELECT id FROM categories WHERE lower(name)=lower($n) LIMIT 1),0)", ("$n", row.Category));
                if (categoryId == 0)
                {
                    Execute("INSERT INTO categories(name,department,is_active) VALUES($n,$d,1)", ("$n", row.Category), ("$d", row.Department));
                    categoryId = Scalar<long>("SELECT last_insert_rowid()");
                    newCategories++;
                }

                // Products are also matched case-insensitively by name. If two rows in one import
                // have the same name, the first is counted as added and the second as updated.
                var productId = Scalar<long>("SELECT COALESCE((SELECT id FROM products WHERE lower(name)=lower($n) LIMIT 1),0)", ("$n", row.Name));
                // A product id of 0 makes SaveProduct insert a row, and an existing id overwrites
                // that product's price, cost, stock and other fields with the row's values.
                SaveProduct(productId, row.Name, categoryId, row.Department, row.Price, row.Cost, row.Unit, row.Stock, row.UsedAmount, row.IsActive);
                if (productId == 0)
                {
                    added++;
                }
                else
                {
                    updated++;
                }
            }

            Audit("import_products", user.DisplayName, $"Shtuar {added}, perditesuar {updated}, kategori te reja {newCategories}");
            // The audit row is written before the commit, so it exists only if the import itself
            // commits.
            transaction.Commit();
            return (added, updated, newCategories);
        }
        finally
        {
            _transaction = null;
        }
    }

    public void AddToOrder(long tableId, long userId, Product product)
    {
        // Creating the order and the line happen in one transaction, so a failure cannot leave an
        // empty order holding a table.
        using var transaction = _connection.BeginTransaction();
        _transaction = transaction;
        try
        {
            var orderId = Scalar<long>("SELECT COALESCE((SELECT id FROM orders WHERE table_id=$t),0)", ("$t", tableId));
            // The user who adds the first item becomes the order's owner. MarkOrderSent and
            // CloseSale check that owner.
            if (orderId == 0)
            {
                Execute("INSERT INTO orders(table_id,user_id,opened_at) VALUES($t,$u,$dt)", ("$t", tableId), ("$u", userId), ("$dt", DateTime.Now.ToString("O")));
                orderId = Scalar<long>("SELECT last_insert_rowid()");
            }

            var lineId = Scalar<long>("SELECT COALESCE((SELECT id FROM order_lines WHERE order_id=$o AND product_id=$p),0)", ("$o", orderId), ("$p", product.Id));
            if (lineId == 0)
            {
                // A new line stores the product's current price, cost and used_amount, so later
                // catalogue edits do not change items already ordered.
                Execute("INSERT INTO order_lines(order_id,product_id,quantity,price,cost,used_amount) VALUES($o,$p,1,$price,$cost,$used)",
                    ("$o", orderId), ("$p", product.Id), ("$price", product.Price), ("$cost", product.Cost), ("$used", product.UsedAmount));
            }
            else
            {
                // Repeat taps increase the single line. Tapping the same product three times gives
                // one line with quantity 3.
                Execute("UPDATE order_lines SET quantity=quantity+1 WHERE id=$id", ("$id", lineId));
            }

            transaction.Commit();
        }
        finally
        {
            _transaction = null;
        }
    }

    public List<OrderLine> GetOrderLines(long tableId)
    {
        // Price, cost and used amount come from the order line. Name and department come from the
        // current product row. Lines are ordered by id, which is the order they were added in.
        using var cmd = Command("""
SELECT p.id,p.name,p.department,ol.price,ol.cost,ol.used_amount,ol.quantity,ol.printed_quantity,ol.cancelled_quantity
FROM orders o JOIN order_lines ol ON ol.order_id=o.id JOIN products p ON p.id=ol.product_id
WHERE o.table_id=$t ORDER BY ol.id
""", ("$t", tableId));
        using var r = cmd.ExecuteReader();
        var list = new List<OrderLine>();
        while (r.Read())
        {
            list.Add(new OrderLine(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5), r.GetInt32(6), r.GetInt32(7), r.GetInt32(8)));
        }
        return list;
    }

    public void MarkOrderSent(long tableId, AppUser user)
    {
        // A table without an order has nothing to send, and the call returns without an audit
        // entry.
        var orderId = Scalar<long>("SELECT COALESCE((SELECT id FROM orders WHERE table_id=$t),0)", ("$t", tableId));
        if (orderId == 0)
        {
            return;
        }

        var table = GetTables(true).First(t => t.Id == tableId);
        // Only an admin or the user who opened the order may send it.
        if (!user.IsAdmin && table.UserId != user.Id)
        {
            throw new InvalidOperationException($"Kjo tavoline eshte hapur nga {table.Waiter}. Vetem ai kamarjer ose admini mund te dergoje porosine.");
        }

        // Lines with unsent additions or pending cancellations are marked fully printed and their
        // cancellations cleared. Lines that are already in sync are left alone.
        Execute("UPDATE order_lines SET printed_quantity=quantity,cancelled_quantity=0 WHERE order_id=$o AND (quantity>printed_quantity OR cancelled_quantity>0)", ("$o", orderId));
        // This runs after the update, so a line whose quantity dropped to 0 and whose cancellation
        // has just been cleared is removed now. For example, quantity 0, printed 0 and cancelled 1
        // becomes cancelled 0, and the line is deleted.
        Execute("DELETE FROM order_lines WHERE order_id=$o AND quantity<=0 AND cancelled_quantity<=0", ("$o", orderId));
        // When the send removes the last line, the order is deleted too, which frees the table.
        if (Scalar<long>("SELECT COUNT(*) FROM order_lines WHERE order_id=$o", ("$o", orderId)) == 0)
        {
            Execute("DELETE FROM orders WHERE id=$o", ("$o", orderId));
        }

        Audit("send_order", user.DisplayName, table.Name ?? "");
    }

    public void ChangeQuantity(long tableId, long productId, int delta)
    {
        var orderId = Scalar<long>("SELECT COALESCE((SELECT id FROM orders WHERE table_id=$t),0)", ("$t", tableId));
        if (orderId == 0)
        {
            return;
        }

        // When the reduction removes an item that has already been printed (every unit is
        // printed), one cancellation is recorded and printed drops by one, never below 0. The next
        // send can then report it. When unprinted units exist, only quantity drops.
        if (delta < 0)
        {
            var printed = Scalar<long>("SELECT COALESCE((SELECT printed_quantity FROM order_lines WHERE order_id=$o AND product_id=$p),0)", ("$o", orderId), ("$p", productId));
            var current = Scalar<long>("SELECT COALESCE((SELECT quantity FROM order_lines WHERE order_id=$o AND product_id=$p),0)", ("$o", orderId), ("$p", productId));
            if (printed >= current)
            {
                Execute("UPDATE order_lines SET cancelled_quantity=cancelled_quantity+1,printed_quantity=MAX(0,printed_quantity-1) WHERE order_id=$o AND product_id=$p", ("$o", orderId), ("$p", productId));
            }
        }

        // The delta is applied as given. For example, quantity 3, printed 3 and delta -1 becomes
        // quantity 2, printed 2 and cancelled 1.
        Execute("UPDATE order_lines SET quantity=quantity+$d WHERE order_id=$o AND product_id=$p",
            ("$d", delta), ("$o", orderId), ("$p", productId));
        // A line at zero with no pending cancellation is deleted. If quantity 1, printed 1 drops
        // to 0, it keeps cancelled 1 and stays until MarkOrderSent. If quantity 1, printed 0 drops
        // to 0, it is deleted now.
        Execute("DELETE FROM order_lines WHERE order_id=$o AND quantity<=0 AND cancelled_quantity<=0", ("$o", orderId));
        // Deleting an empty order frees the table, just as in MarkOrderSent.
        if (Scalar<long>("SELECT COUNT(*) FROM order_lines WHERE order_id=$o", ("$o", orderId)) == 0)
        {
            Execute("DELETE FROM orders WHERE id=$o", ("$o", orderId));
        }
    }

    public void TransferTable(long fromTableId, long toTableId)
    {
        // A source table without an order has nothing to move.
        var fromOrderId = Scalar<long>("SELECT COALESCE((SELECT id FROM orders WHERE table_id=$t),0)", ("$t", fromTableId));
        if (fromOrderId == 0)
        {
            return;
        }

        var toOrderId = Scalar<long>("SELECT COALESCE((SELECT id FROM orders WHERE table_id=$t),0)", ("$t", toTableId));
        // When the target table is free, the whole order, with its owner and opening time, just
        // moves to the target table.
        if (toOrderId == 0)
        {
            Execute("UPDATE orders SET table_id=$to WHERE id=$o", ("$to", toTableId), ("$o", fromOrderId));
            return;
        }

        // A product already on the target table joins its line there, as AddToOrder keeps one line
        // a product.
        Execute("""
UPDATE order_lines AS t SET quantity=t.quantity+f.quantity,printed_quantity=t.printed_quantity+f.printed_quantity,cancelled_quantity=t.cancelled_quantity+f.cancelled_quantity
FROM order_lines AS f WHERE t.order_id=$to AND f.order_id=$from AND f.product_id=t.product_id
""", ("$to", toOrderId), ("$from", fromOrderId));
        // This runs after the merge has read the source quantities. It removes the source lines
        // whose products are now already on the target table, so the move below cannot create a
        // second line for the same product.
        Execute("DELETE FROM order_lines WHERE order_id=$from AND product_id IN (SELECT product_id FROM order_lines WHERE order_id=$to)", ("$to", toOrderId), ("$from", fromOrderId));
        // The remaining source lines carry products the target table did not have. For example,
        // source coffee 2 and target coffee 1 plus water 1 end up as one order with coffee 3 and
        // water 1.
        Execute("UPDATE order_lines SET order_id=$to WHERE order_id=$from", ("$to", toOrderId), ("$from", fromOrderId));
        // The source order has no lines left by this point, so deleting it frees the source table.
        Execute("DELETE FROM orders WHERE id=$from", ("$from", fromOrderId));
    }

    public long CloseSale(long tableId, AppUser user, string payment, CurrencyInfo currency)
    {
        var lines = GetOrderLines(tableId);
        // A table without lines produces no sale, and 0 is returned instead of a sale id.
        if (lines.Count == 0)
        {
            return 0;
        }

        var table = GetTables(true).First(t => t.Id == tableId);
        // A refusal is recorded in the audit log before the exception is thrown.
        if (!user.IsAdmin && table.UserId != user.Id)
        {
            Audit("close_invoice_denied", user.DisplayName, $"{table.Name} eshte e kamarjerit {table.Waiter}");
            throw new InvalidOperationException($"Kjo tavoline eshte hapur nga {table.Waiter}. Vetem ai kamarjer ose admini mund ta mbylle.");
        }

        var total = lines.Sum(l => l.Total);
        // Cost is the cost snapshot taken when each line was added, times the line's quantity.
        var costTotal = lines.Sum(l => l.Cost * l.Quantity);
        // The total is divided by the currency's rate to lek and rounded to two decimals. For
        // example, a total of 1000 at rate 100 gives 10.00.
        var convertedTotal = Math.Round(total / currency.RateToLek, 2);
        // The invoice number is one above the highest so far, so the first sale gets 1. The column
        // is UNIQUE.
        var invoiceNo = Scalar<long>("SELECT COALESCE(MAX(invoice_no),0)+1 FROM sales");

        using var transaction = _connection.BeginTransaction();
        _transaction = transaction;
        try
        {
            // Inside the transaction, a missing shift is created as part of the same commit. The
            // sale is then linked to the shift that GetShifts sums.
            var shiftId = OpenShift(user);
            // The waiter stored on the sale is the user closing it, and the status starts as 'OK',
            // which the reports and CancelSale look for.
            Execute("""
INSERT INTO sales(invoice_no,table_name,waiter,user_id,shift_id,payment_method,total,cost_total,currency_code,currency_symbol,currency_rate,converted_total,status,closed_at)
VALUES($no,$table,$waiter,$uid,$shift,$pay,$total,$cost,$cc,$cs,$rate,$conv,'OK',$dt)
""",
                ("$no", invoiceNo),
                ("$table", table.Name),
                ("$waiter", user.DisplayName),
                ("$uid", user.Id),
                ("$shift", shiftId),
                ("$pay", payment),
                ("$total", total),
                ("$cost", costTotal),
                ("$cc", currency.Code),
                ("$cs", currency.Symbol),
                ("$rate", currency.RateToLek),
                ("$conv", convertedTotal),
                ("$dt", DateTime.Now.ToString("O")));
            // The id returned here is the row id, not the invoice number.
            var saleId = Scalar<long>("SELECT last_insert_rowid()");

            foreach (var line in lines)
            {
                Execute("INSERT INTO sale_lines(sale_id,product_id,product_name,department,quantity,price,cost) VALUES($s,$p,$n,$d,$q,$price,$cost)",
                    ("$s", saleId), ("$p", line.ProductId), ("$n", line.ProductName), ("$d", line.Department), ("$q", line.Quantity), ("$price", line.Price), ("$cost", line.Cost));
                // Stock drops by quantity × the line's used amount. For example, 3 units with a
                // used amount of 0.05 take 0.15 off stock.
                Execute("UPDATE products SET stock=stock-($q*$used) WHERE id=$p", ("$q", line.Quantity), ("$used", line.UsedAmount), ("$p", line.ProductId));
            }

            // Deleting the order frees the table, and the foreign-key cascade removes its
            // order_lines.
            Execute("DELETE FROM orders WHERE table_id=$t", ("$t", tableId));
            Audit("close_invoice", user.DisplayName, $"Fatura {invoiceNo}, total {total} L, valuta {convertedTotal:0.##} {currency.Symbol}");
            transaction.Commit();
            return saleId;
        }
        finally
        {
            _transaction = null;
        }
    }

    public List<SaleSummary> GetSales(DateTime date)
    {
        // Sales are chosen by the day they closed. Cancelled sales are included, and their status
        // tells them apart.
        using var cmd = Command("SELECT id,invoice_no,closed_at,table_name,waiter,payment_method,total,currency_code,converted_total,status FROM sales WHERE substr(closed_at,1,10)=date($d) ORDER BY id DESC", ("$d", date.ToString("yyyy-MM-dd")));
        using var r = cmd.ExecuteReader();
        var list = new List<SaleSummary>();
        while (r.Read())
        {
            list.Add(new SaleSummary(r.GetInt64(0), r.GetInt64(1), DateTime.Parse(r.GetString(2)), r.GetString(3), r.GetString(4), r.GetString(5), r.GetDecimal(6), r.GetString(7), r.GetDecimal(8), r.GetString(9)));
        }
        return list;
    }

    public (long InvoiceNo, DateTime ClosedAt, string Status) GetSaleState(long saleId)
    {
        // Throws instead of returning a default when the id has no row.
        using var cmd = Command("SELECT invoice_no,closed_at,status FROM sales WHERE id=$id", ("$id", saleId));
        using var r = cmd.ExecuteReader();
        if (!r.Read())
        {
            throw new InvalidOperationException("Fatura nuk u gjet.");
        }

        return (r.GetInt64(0), DateTime.Parse(r.GetString(1)), r.GetString(2));
    }

    public List<SaleDetailLine> GetSaleDetails(long saleId)
    {
        using var cmd = Command("""
SELECT product_name,department,quantity,price
FROM sale_lines
WHERE sale_id=$id
ORDER BY id
""", ("$id", saleId));
        using var r = cmd.ExecuteReader();
        var list = new List<SaleDetailLine>();
        while (r.Read())
        {
            var qty = r.GetInt32(2);
            var price = r.GetDecimal(3);
            // The line total is computed here as quantity × price. For example, 2 × 150 = 300.
            list.Add(new SaleDetailLine(r.GetString(0), r.GetString(1), qty, price, qty * price));
        }
        return list;
    }

    public void CancelSale(long saleId, AppUser user, bool confirmedAfter12Hours = false)
    {
        var sale = GetSaleState(saleId);
        // The stock that CloseSale took is given back once, while the sale is still valid.
        if (sale.Status == "OK")
        {
            // Each product in the sale gets back its used_amount times the quantity summed over
            // this sale's lines for that product. Products that are not in the sale are untouched.
            Execute("UPDATE products SET stock=stock+used_amount*(SELECT SUM(quantity) FROM sale_lines WHERE sale_id=$id AND product_id=products.id) WHERE id IN (SELECT product_id FROM sale_lines WHERE sale_id=$id)",
                ("$id", saleId));
        }

        // This runs even for a sale that is already cancelled. A second call rewrites cancelled_by
        // and cancelled_at but does not restore stock again.
        Execute("UPDATE sales SET status='ANULLUAR',cancelled_by=$u,cancelled_at=$dt WHERE id=$id",
            ("$id", saleId), ("$u", user.DisplayName), ("$dt", DateTime.Now.ToString("O")));
        // The method does not check how much time has passed. The flag only chooses the audit
        // action name and the text logged.
        Audit(confirmedAfter12Hours ? "cancel_invoice_after_12h" : "cancel_invoice", user.DisplayName, $"Fatura {sale.InvoiceNo}, SaleId {saleId}, krijuar {sale.ClosedAt:g}, konfirmim ekstra {confirmedAfter12Hours}");
    }

    public (decimal Income, decimal Purchases, decimal Expenses, decimal Balance) Balance(DateTime date)
    {
        // All four sums select rows by the day at the start of their ISO timestamps. Only sales
        // with status 'OK' count. For example, income 5000, costs 2000 and expenses 500 give a
        // balance of 2500. A purchase total of 1200 is returned but not subtracted.
        var d = date.ToString("yyyy-MM-dd");
        var income = Scalar<decimal>("SELECT COALESCE(SUM(total),0) FROM sales WHERE status='OK' AND substr(closed_at,1,10)=date($d)", ("$d", d));
        var costs = Scalar<decimal>("SELECT COALESCE(SUM(cost_total),0) FROM sales WHERE status='OK' AND substr(closed_at,1,10)=date($d)", ("$d", d));
        var purchases = Scalar<decimal>("SELECT COALESCE(SUM(amount),0) FROM purchases WHERE substr(created_at,1,10)=date($d)", ("$d", d));
        var expenses = Scalar<decimal>("SELECT COALESCE(SUM(amount),0) FROM expenses WHERE substr(created_at,1,10)=date($d)", ("$d", d));
        // Bilanci i vertete = te ardhura - kostot e produkteve te shitur - shpenzimet
        return (income, purchases, expenses, income - costs - expenses);
    }

    public void AddPurchase(string description, decimal amount)
    {
        // This writes a purchase with no product, so quantity and unit_cost take their column
        // defaults of 0 and user_name stays empty.
        Execute("INSERT INTO purchases(description,amount,created_at) VALUES($d,$a,$dt)", ("$d", description), ("$a", amount), ("$dt", DateTime.Now.ToString("O")));
    }

    public void AddProductPurchase(long productId, decimal quantity, decimal unitCost, string note, AppUser user)
    {
        // Both checks run before any read or write, so invalid input changes nothing.
        if (quantity <= 0)
        {
            throw new InvalidOperationException("Sasia duhet te jete me e madhe se 0.");
        }

        if (unitCost < 0)
        {
            throw new InvalidOperationException("Kosto nuk mund te jete negative.");
        }

        var product = GetProducts(null, false).FirstOrDefault(p => p.Id == productId)
            ?? throw new InvalidOperationException("Produkti nuk u gjet.");
        var lineTotal = quantity * unitCost;
        var newStock = product.Stock + quantity;
        // The new figures are computed from the product as read before the transaction begins,
        // then written as absolute values instead of increments.
        var newCost = CalculateAverageCost(product.Stock, product.Cost, quantity, unitCost);

        using var transaction = _connection.BeginTransaction();
        _transaction = transaction;
        try
        {
            // The stock update, the purchase row and the audit entry commit together or not at
            // all.
            Execute("UPDATE products SET stock=$stock,cost=$cost WHERE id=$id",
                ("$stock", newStock), ("$cost", newCost), ("$id", productId));
            Execute("""
INSERT INTO purchases(description,amount,created_at,product_id,quantity,unit_cost,user_name)
VALUES($d,$a,$dt,$p,$q,$cost,$u)
""",
                ("$d", string.IsNullOrWhiteSpace(note) ? product.Name : $"{product.Name} - {note}"),
                ("$a", lineTotal),
                ("$dt", DateTime.Now.ToString("O")),
                ("$p", productId),
                ("$q", quantity),
                ("$cost", unitCost),
                ("$u", user.DisplayName));
            Audit("purchase_product", user.DisplayName, $"{product.Name}, sasia {quantity}, kosto blerje {unitCost}, kosto mesatare {newCost:0.####}, gjendje {newStock:0.##}, total {lineTotal}");
            transaction.Commit();
        }
        finally
        {
            _transaction = null;
        }
    }

    /// <summary>
    /// A stock of zero or less ignores the old cost and takes the purchase cost. Otherwise the
    /// result is the quantity-weighted average rounded to four places. For example, 10 in stock at
    /// 100 plus 30 bought at 120 gives (1000 + 3600) / 40 = 115.
    /// </summary>
    private static decimal CalculateAverageCost(decimal currentStock, decimal currentCost, decimal purchaseQuantity, decimal purchaseCost)
    {
        if (currentStock <= 0)
        {
            return purchaseCost;
        }

        var combinedStock = currentStock + purchaseQuantity;
        // This guards the division below against a combined stock of zero or less.
        if (combinedStock <= 0)
        {
            return purchaseCost;
        }

        return Math.Round(((currentStock * currentCost) + (purchaseQuantity * purchaseCost)) / combinedStock, 4);
    }

    public List<PurchaseSummary> GetPurchases(DateTime date)
    {
        // Rows from AddPurchase show quantity and unit cost as 0 and an empty user name.
        using var cmd = Command("""
SELECT id,created_at,description,quantity,unit_cost,amount,user_name
FROM purchases
WHERE substr(created_at,1,10)=date($d)
ORDER BY id DESC
""", ("$d", date.ToString("yyyy-MM-dd")));
        using var r = cmd.ExecuteReader();
        var list = new List<PurchaseSummary>();
        while (r.Read())
        {
            list.Add(new PurchaseSummary(r.GetInt64(0), DateTime.Parse(r.GetString(1)), r.GetString(2), r.GetDecimal(3), r.GetDecimal(4), r.GetDecimal(5), r.GetString(6)));
        }
        return list;
    }

    public void AddExpense(string description, decimal amount)
    {
        // Expenses are only summed into the balance. They never change stock or product costs.
        Execute("INSERT INTO expenses(description,amount,created_at) VALUES($d,$a,$dt)", ("$d", description), ("$a", amount), ("$dt", DateTime.Now.ToString("O")));
    }

    public List<ExpenseSummary> GetExpenses(DateTime date)
    {
        using var cmd = Command("""
SELECT id,created_at,description,amount
FROM expenses
WHERE substr(created_at,1,10)=date($d)
ORDER BY id DESC
""", ("$d", date.ToString("yyyy-MM-dd")));
        using var r = cmd.ExecuteReader();
        var list = new List<ExpenseSummary>();
        while (r.Read())
        {
            list.Add(new ExpenseSummary(r.GetInt64(0), DateTime.Parse(r.GetString(1)), r.GetString(2), r.GetDecimal(3)));
        }
        return list;
    }

    /// <summary>
    /// A missing key and an empty value both come back as an empty string.
    /// </summary>
    public string Setting(string key) => Scalar<string>("SELECT COALESCE((SELECT value FROM settings WHERE key=$k),'')", ("$k", key));

    public void SetSetting(string key, string value)
    {
        // The upsert replaces an existing value and inserts a missing key, unlike SetDefault,
        // which never overwrites.
        Execute("INSERT INTO settings(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v", ("$k", key), ("$v", value));
    }

    public void Audit(string action, string user, string details)
    {
        // Inside a transaction this row commits or rolls back with it. The AppLogger line below is
        // written either way.
        Execute("INSERT INTO audit_log(action,user_name,details,created_at) VALUES($a,$u,$d,$dt)",
            ("$a", action), ("$u", user), ("$d", details), ("$dt", DateTime.Now.ToString("O")));
        AppLogger.Write(action, user, details);
    }

    public List<AuditEntry> GetAudit(DateTime date)
    {
        using var cmd = Command("""
SELECT created_at,action,user_name,COALESCE(details,'')
FROM audit_log
WHERE substr(created_at,1,10)=date($d)
ORDER BY id DESC
LIMIT 100
""", ("$d", date.ToString("yyyy-MM-dd")));
        using var r = cmd.ExecuteReader();
        var list = new List<AuditEntry>();
        while (r.Read())
        {
            list.Add(new AuditEntry(DateTime.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), r.GetString(3)));
        }
        return list;
    }

    /// <summary>
    /// The caller owns and disposes the returned command. A null parameter value is bound as DBNull
    /// so that SQL NULL tests such as "$cat IS NULL" work.
    /// </summary>
    private SqliteCommand Command(string sql, params (string, object?)[] parameters)
    {
        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        // Attaching the pending transaction keeps nested helper calls inside the caller's
        // transaction.
        if (_transaction is not null)
        {
            cmd.Transaction = _transaction;
        }
        foreach (var (name, value) in parameters)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return cmd;
    }

    private void Execute(string sql, params (string, object?)[] parameters)
    {
        using var cmd = Command(sql, parameters);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// No row, or a NULL value, gives default(T): 0 for numbers and null for string. That is why
    /// the string lookups wrap their subquery in COALESCE. Otherwise Convert.ChangeType converts
    /// the raw value, for example a COUNT Int64 to long or a REAL SUM double to decimal.
    /// </summary>
    private T Scalar<T>(string sql, params (string, object?)[] parameters)
    {
        using var cmd = Command(sql, parameters);
        var value = cmd.ExecuteScalar();
        return value is null || value is DBNull ? default! : (T)Convert.ChangeType(value, typeof(T));
    }

    public void Dispose()
    {
        // Closes the shared connection. Each transactional method disposes its own transaction
        // before returning, so none is left pending here.
        _connection.Dispose();
    }
}
