/*
 * Tests the administration side of MyBarDatabase. This includes saving and validating staff, and
 * deleting users, categories, products, tables and currencies only when nothing depends on them.
 * It also covers keeping a single default currency and importing products from parsed rows.
 * Refusals surface as InvalidOperationException.
 */
using Melrinor.App;

namespace Melrinor.Tests;

public class StaffAndCatalogueTests
{
    [Fact]
    public void StaffAccountsAreSavedValidatedAndListed()
    {
        using var db = TestData.FreshDatabase();
        // A new user needs a non-blank password, and the section is stored trimmed.
        Assert.Throws<InvalidOperationException>(() => db.SaveUser(0, "ana", "Ana", " ", false, true));
        db.SaveUser(0, "ana", "Ana", "11", false, true, " Salla ");
        var ana = db.GetUsers().Single(u => u.Username == "ana");
        Assert.Equal("Salla", ana.Section);

        // On an existing user, an empty password keeps the old one and a non-empty one replaces
        // it. With requireAdmin set, ValidateUserPassword refuses a correct password from a
        // non-admin.
        db.SaveUser(ana.Id, "ana", "Ana B", "", false, true);
        Assert.Equal("Ana B", db.Login("ana", "11")!.DisplayName);
        db.SaveUser(ana.Id, "ana", "Ana B", "22", false, true);
        Assert.Null(db.Login("ana", "11"));
        Assert.True(db.ValidateUserPassword(ana.Id, "22"));
        Assert.False(db.ValidateUserPassword(ana.Id, "22", requireAdmin: true));
        Assert.True(db.ValidateUserPassword(TestData.Admin(db).Id, "1234", requireAdmin: true));

        // An inactive user drops out of GetUsers(true); GetSections still gives just Jashte and
        // Salla, in that order.
        db.SaveUser(ana.Id, "ana", "Ana B", "", false, false);
        Assert.DoesNotContain(db.GetUsers(true), u => u.Username == "ana");
        Assert.Equal(["Jashte", "Salla"], db.GetSections());
    }

    [Fact]
    public void DeleteUserRefusesSelfLastAdminAndOpenTables()
    {
        using var db = TestData.FreshDatabase();
        var admin = TestData.Admin(db);
        var ana = TestData.Waiter(db, "ana");
        var beer = TestData.Product(db, "Birre", 300);
        var table = db.GetTables()[0].Id;
        db.AddToOrder(table, ana.Id, beer);

        // Refused: deleting oneself, deletion by a non-admin, and deleting a waiter who still owns
        // an open table.
        Assert.Throws<InvalidOperationException>(() => db.DeleteUser(admin.Id, admin));
        Assert.Throws<InvalidOperationException>(() => db.DeleteUser(admin.Id, ana));
        Assert.Throws<InvalidOperationException>(() => db.DeleteUser(ana.Id, admin));

        // The only unit was never sent, so lowering it removes the line and frees the table. The
        // delete then goes through and is audited with the username.
        db.ChangeQuantity(table, beer.Id, -1);
        db.DeleteUser(ana.Id, admin);
        Assert.Single(db.GetUsers());
        Assert.Contains(db.GetAudit(DateTime.Today), a => a.Action == "delete_user" && a.Details == "ana");
    }

    [Fact]
    public void CatalogueItemsAreSavedListedAndDeleted()
    {
        using var db = TestData.FreshDatabase();
        var admin = TestData.Admin(db);
        db.SaveCategory(0, "Ushqim", "Kuzhina", true);
        var category = db.GetCategories().Single();
        db.SaveProduct(0, "Pica", category.Id, "Kuzhina", 600, 250, "cope", 0, 1, true);
        var product = Assert.Single(db.GetProducts(category.Id));
        Assert.Equal(("Ushqim", 600m), (product.CategoryName, product.Price));
        db.SaveTable(0, "Bar 1", "Banak", true);
        var table = db.GetTables().Single(t => t.Name == "Bar 1");
        // The code is trimmed and upper-cased, and an empty symbol falls back to the code.
        db.SaveCurrency(0, " eur ", "Euro", "", 100, false, true);
        var euro = db.GetCurrencies().Single(c => c.Code == "EUR");
        Assert.Equal("EUR", euro.Symbol);

        db.DeleteProduct(product.Id, admin);
        db.DeleteCategory(category.Id, admin);
        db.DeleteTable(table.Id, admin);
        db.DeleteCurrency(euro.Id, admin);
        Assert.Empty(db.GetCategories());
        Assert.Empty(db.GetProducts(null, false));
        Assert.Equal(16, db.GetTables().Count);
        Assert.Single(db.GetCurrencies());
    }

    [Fact]
    public void CatalogueDeletesRefuseWhatIsInUse()
    {
        using var db = TestData.FreshDatabase();
        var admin = TestData.Admin(db);
        var beer = TestData.Product(db, "Birre", 300);
        var table = db.GetTables()[0].Id;
        db.AddToOrder(table, admin.Id, beer);

        // Each delete is refused while in use: a category with a product, a table with an open
        // order, a product on an order, and the lone seeded currency.
        Assert.Throws<InvalidOperationException>(() => db.DeleteCategory(beer.CategoryId, admin));
        Assert.Throws<InvalidOperationException>(() => db.DeleteTable(table, admin));
        Assert.Throws<InvalidOperationException>(() => db.DeleteProduct(beer.Id, admin));
        Assert.Throws<InvalidOperationException>(() => db.DeleteCurrency(db.GetCurrencies().Single().Id, admin));

        db.SaveCurrency(0, "EUR", "Euro", "€", 100, false, true);
        // Once a sale is closed in euro, that currency and the sold product cannot be deleted,
        // even though the order is gone.
        db.CloseSale(table, admin, "Cash", db.GetCurrencies().Single(c => c.Code == "EUR"));
        Assert.Throws<InvalidOperationException>(() => db.DeleteCurrency(db.GetCurrencies().Single(c => c.Code == "EUR").Id, admin));
        Assert.Throws<InvalidOperationException>(() => db.DeleteProduct(beer.Id, admin));
    }

    [Fact]
    public void CurrencyChecksAndOneDefault()
    {
        using var db = TestData.FreshDatabase();
        Assert.Throws<InvalidOperationException>(() => db.SaveCurrency(0, " ", "Euro", "€", 100, false, true));
        Assert.Throws<InvalidOperationException>(() => db.SaveCurrency(0, "EUR", " ", "€", 100, false, true));
        Assert.Throws<InvalidOperationException>(() => db.SaveCurrency(0, "EUR", "Euro", "€", 0, false, true));

        // Code, name and a positive rate are required. Making EUR the default takes the flag from
        // ALL, and clearing it on EUR gives it back to ALL, so one default always remains.
        db.SaveCurrency(0, "EUR", "Euro", "€", 100, true, true);
        Assert.Equal("EUR", db.GetCurrencies().Single(c => c.IsDefault).Code);
        var euro = db.GetCurrencies().Single(c => c.Code == "EUR");
        db.SaveCurrency(euro.Id, "EUR", "Euro", "€", 100, false, true);
        Assert.Equal("ALL", db.GetCurrencies().Single(c => c.IsDefault).Code);
    }

    [Fact]
    public void ImportSkipsErrorRowsAddsNewAndUpdatesSameName()
    {
        using var db = TestData.FreshDatabase();
        TestData.Product(db, "Kafe", 80);
        ProductImportRow[] rows =
        [
            new("kafe", "Pije", "Banak", 100, 30, "cope", 50, 1, true, null),
            new("Pica", "Ushqim", "Kuzhina", 600, 250, "cope", 0, 1, true, ""),
            new("Tost", "Mengjes", "Kuzhina", 0, 0, "cope", 0, 1, true, "Cmimi mungon")
        ];

        // Pica is added, kafe updates the existing product and Tost is skipped for its error. An
        // empty Error string counts as no error.
        Assert.Equal((1, 1, 1), db.ImportProducts(rows, TestData.Admin(db)));
        // Name matching ignores case, so the existing Kafe is renamed kafe with price 100. The
        // list puts Pica before kafe, which matches sorting by character code. Ushqim is created
        // for Pica; the skipped row's category is not created.
        Assert.Equal(["Pica", "kafe"], db.GetProducts().Select(p => p.Name));
        Assert.Equal(100m, db.GetProducts()[1].Price);
        Assert.Equal(["Pije", "Ushqim"], db.GetCategories().Select(c => c.Name));
    }
}
