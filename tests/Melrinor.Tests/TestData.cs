/*
 * Shared set-up for the tests: every test gets a fresh database file in the data folder, as the
 * program creates it, and a backup folder of its own. Tests run one at a time, as they share that
 * folder.
 */
using Melrinor.App;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melrinor.Tests;

internal static class TestData
{
    /// <summary>
    /// Clearing the pools releases open file handles so the file can be deleted. The legacy copy is
    /// removed too, or Initialize would take it over. Each call gets a new backup folder under the
    /// temp path.
    /// </summary>
    public static MyBarDatabase FreshDatabase()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(MyBarDatabase.DatabasePath);
        File.Delete(Path.Combine(LicenseService.LegacyAppDataDir, "mybar.sqlite"));
        var db = new MyBarDatabase();
        db.Initialize();
        db.SetSetting("backup_folder", Path.Combine(Path.GetTempPath(), $"melrinor-tests-{Guid.NewGuid():N}"));
        return db;
    }

    /// <summary>
    /// The seeded admin signs in with 1234; a failed login yields null, which fails the test at
    /// first use.
    /// </summary>
    public static AppUser Admin(MyBarDatabase db) => db.Login("admin", "1234")!;

    public static AppUser Waiter(MyBarDatabase db, string name)
    {
        db.SaveUser(0, name, name, "1111", false, true);
        return db.Login(name, "1111")!;
    }

    /// <summary>
    /// Puts every product in one Pije category, created on first use; usedAmount is what one sold
    /// unit takes from stock.
    /// </summary>
    public static Product Product(MyBarDatabase db, string name, decimal price, decimal cost = 0, decimal stock = 0, decimal usedAmount = 1)
    {
        if (!db.GetCategories().Any(c => c.Name == "Pije")) db.SaveCategory(0, "Pije", "Banak", true);
        db.SaveProduct(0, name, db.GetCategories().Single(c => c.Name == "Pije").Id, "Banak", price, cost, "cope", stock, usedAmount, true);
        return db.GetProducts().Single(p => p.Name == name);
    }

    public static long Sell(MyBarDatabase db, AppUser user, Product product, int quantity, string payment = "Cash")
    {
        // Picks the first free table, so an order already open in the test is not mixed in, and
        // closes in the default currency.
        var table = db.GetTables().First(t => !t.IsOpen).Id;
        for (var i = 0; i < quantity; i++) db.AddToOrder(table, user.Id, product);
        return db.CloseSale(table, user, payment, db.GetCurrencies().Single(c => c.IsDefault));
    }

    /// <summary>
    /// Depth-first, each control before its children; Button uses Single, so exactly one button may
    /// carry the text.
    /// </summary>
    public static IEnumerable<Control> AllControls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => AllControls(c).Prepend(c));

    public static Button Button(Control root, string text) =>
        AllControls(root).OfType<Button>().Single(b => b.Text == text);
}
