/*
 * Runs MyBarDatabase's order and money paths on a fresh database for each test. It covers adding
 * products to a table, sending and cancelling lines, moving orders between tables, and closing and
 * cancelling sales. It also covers shifts, purchases, expenses, the day balance, settings and the
 * audit log. Users and products come from TestData, so only the seeded tables and the lek currency
 * exist at the start.
 */
using Melrinor.App;
using Microsoft.Data.Sqlite;

namespace Melrinor.Tests;

public class OrderAndSaleTests
{
    [Fact]
    public void TableOrdersAreAddedSentAndShownOnTheTable()
    {
        using var db = TestData.FreshDatabase();
        var ana = TestData.Waiter(db, "ana");
        var beer = TestData.Product(db, "Birre", 300);
        var table = db.GetTables()[0].Id;
        // Adding the same product twice raises the quantity on one line instead of adding a second
        // line, and the waiter who adds the first item becomes the table's owner.
        db.AddToOrder(table, ana.Id, beer);
        db.AddToOrder(table, ana.Id, beer);

        var line = Assert.Single(db.GetOrderLines(table));
        Assert.Equal((2, 600m), (line.Quantity, line.Total));
        var info = db.GetTables().Single(t => t.Id == table);
        Assert.Equal((true, 600m, ana.Id, "ana"), (info.IsOpen, info.Total, info.UserId, info.Waiter));

        // Only the owning waiter or an admin may send a table's order; another waiter gets
        // InvalidOperationException. A send marks every unit as printed.
        Assert.Throws<InvalidOperationException>(() => db.MarkOrderSent(table, TestData.Waiter(db, "ben")));
        db.MarkOrderSent(table, ana);
        Assert.Equal(2, db.GetOrderLines(table)[0].PrintedQuantity);
        db.MarkOrderSent(table, TestData.Admin(db));
    }

    [Fact]
    public void LoweringASentLineCountsItCancelled()
    {
        using var db = TestData.FreshDatabase();
        var ana = TestData.Waiter(db, "ana");
        var beer = TestData.Product(db, "Birre", 300);
        var table = db.GetTables()[0].Id;
        db.AddToOrder(table, ana.Id, beer);
        db.AddToOrder(table, ana.Id, beer);
        db.MarkOrderSent(table, ana);
        db.AddToOrder(table, ana.Id, beer);

        // Three beers, two of them sent. The first decrement takes the unsent unit, giving (2, 2,
        // 0) with nothing cancelled. The second goes below the printed count, so printed drops to
        // 1 and one unit counts as cancelled.
        db.ChangeQuantity(table, beer.Id, -1);
        Assert.Equal((2, 2, 0), Counts(db.GetOrderLines(table)[0]));
        db.ChangeQuantity(table, beer.Id, -1);
        Assert.Equal((1, 1, 1), Counts(db.GetOrderLines(table)[0]));
        // After this send, the last decrement shows one cancelled unit, not two, so the cancelled
        // count starts again after a send. The emptied line keeps the table open until the next
        // send removes the line and frees the table.
        db.MarkOrderSent(table, ana);
        db.ChangeQuantity(table, beer.Id, -1);
        Assert.Equal((0, 0, 1), Counts(db.GetOrderLines(table)[0]));
        Assert.True(db.GetTables()[0].IsOpen);

        db.MarkOrderSent(table, ana);
        Assert.Empty(db.GetOrderLines(table));
        Assert.False(db.GetTables()[0].IsOpen);

        static (int, int, int) Counts(OrderLine l) => (l.Quantity, l.PrintedQuantity, l.CancelledQuantity);
    }

    [Fact]
    public void TransferMovesToAFreeTableAndMergesIntoAnOpenOne()
    {
        using var db = TestData.FreshDatabase();
        var ana = TestData.Waiter(db, "ana");
        var beer = TestData.Product(db, "Birre", 300);
        var coffee = TestData.Product(db, "Kafe", 100);
        var tables = db.GetTables().Select(t => t.Id).ToList();
        db.AddToOrder(tables[0], ana.Id, beer);
        db.AddToOrder(tables[2], ana.Id, coffee);
        db.AddToOrder(tables[3], ana.Id, beer);

        // Moving to a free table carries the whole order across. Moving onto an open table merges
        // the two orders, frees the source table and adds the totals: 300 + 100 = 400.
        db.TransferTable(tables[0], tables[1]);
        Assert.Empty(db.GetOrderLines(tables[0]));
        Assert.Single(db.GetOrderLines(tables[1]));

        db.TransferTable(tables[1], tables[2]);
        Assert.False(db.GetTables()[1].IsOpen);
        Assert.Equal(["Birre", "Kafe"], db.GetOrderLines(tables[2]).Select(l => l.ProductName));
        Assert.Equal(400m, db.GetTables()[2].Total);

        // A merged product joins the line already there: one beer from each table plus one more
        // gives 3.
        db.TransferTable(tables[3], tables[2]);
        db.ChangeQuantity(tables[2], beer.Id, 1);
        Assert.Equal([("Birre", 3), ("Kafe", 1)], db.GetOrderLines(tables[2]).Select(l => (l.ProductName, l.Quantity)));
    }

    [Fact]
    public void CloseSaleChecksTheWaiterNumbersConvertsAndLowersStock()
    {
        using var db = TestData.FreshDatabase();
        var ana = TestData.Waiter(db, "ana");
        var beer = TestData.Product(db, "Birre", 500, 200, 10);
        var vodka = TestData.Product(db, "Vodka", 250, 100, 1, 0.05m);
        db.SaveCurrency(0, "EUR", "Euro", "€", 100, false, true);
        var euro = db.GetCurrencies().Single(c => c.Code == "EUR");
        var table = db.GetTables()[0].Id;
        db.AddToOrder(table, ana.Id, beer);
        db.AddToOrder(table, ana.Id, beer);
        db.AddToOrder(table, ana.Id, vodka);

        // A waiter who does not own the table cannot close it, and the refusal is itself audited.
        Assert.Throws<InvalidOperationException>(() => db.CloseSale(table, TestData.Waiter(db, "ben"), "Cash", euro));
        Assert.Contains(db.GetAudit(DateTime.Today), a => a.Action == "close_invoice_denied");
        var saleId = db.CloseSale(table, ana, "Cash", euro);

        // The total is 2 × 500 + 250 = 1250 lek, and with the euro at 100 lek the converted total
        // is 1250 / 100 = 12.5. Stock falls by quantity times used amount: beer 10 − 2 × 1 = 8,
        // vodka 1 − 1 × 0.05 = 0.95.
        var sale = Assert.Single(db.GetSales(DateTime.Today));
        Assert.Equal((saleId, 1L, 1250m, "EUR", 12.5m), (sale.Id, sale.InvoiceNo, sale.Total, sale.CurrencyCode, sale.ConvertedTotal));
        Assert.Equal([8m, 0.95m], db.GetProducts().Select(p => p.Stock));
        Assert.False(db.GetTables()[0].IsOpen);
        // OpenShift returns the waiter's shift that is already open, and its grand total holds the
        // sale's 1250 lek.
        Assert.Equal(1250m, db.GetShifts(DateTime.Today).Single(s => s.Id == db.OpenShift(ana)).GrandTotal);
        Assert.Contains(db.GetAudit(DateTime.Today), a => a.Action == "close_invoice");
        // Closing a table with no order returns 0 instead of a sale ID. The next sale gets invoice
        // 2, and an admin may close another waiter's table.
        Assert.Equal(0, db.CloseSale(table, ana, "Cash", euro));

        db.AddToOrder(table, ana.Id, beer);
        var second = db.CloseSale(table, TestData.Admin(db), "Card", db.GetCurrencies()[0]);
        Assert.Equal(2L, db.GetSaleState(second).InvoiceNo);
    }

    [Fact]
    public void SalesHistoryShowsDetailsCancelsAndRanksProducts()
    {
        using var db = TestData.FreshDatabase();
        var admin = TestData.Admin(db);
        var beer = TestData.Product(db, "Birre", 300, 0, 10);
        TestData.Product(db, "Kafe", 100);
        var saleId = TestData.Sell(db, admin, beer, 2);

        var detail = Assert.Single(db.GetSaleDetails(saleId));
        Assert.Equal(("Birre", 2, 300m, 600m), (detail.ProductName, detail.Quantity, detail.Price, detail.Total));
        Assert.Equal("OK", db.GetSaleState(saleId).Status);
        Assert.Equal(("Birre", 2), (db.GetTopProducts()[0].Product.Name, db.GetTopProducts()[0].SoldQuantity));

        // A cancelled sale shows status ANULLUAR, puts its stock back and drops out of the sold
        // counts. Cancelling it again must not return the stock twice, so beer is back at 10, not
        // 12.
        db.CancelSale(saleId, admin);
        Assert.Equal("ANULLUAR", db.GetSales(DateTime.Today).Single().Status);
        db.CancelSale(saleId, admin);
        Assert.Equal(10m, db.GetProducts().Single(p => p.Name == "Birre").Stock);
        Assert.Equal(0, db.GetTopProducts().Single(p => p.Product.Name == "Birre").SoldQuantity);
        Assert.Contains(db.GetAudit(DateTime.Today), a => a.Action == "cancel_invoice");
        Assert.Throws<InvalidOperationException>(() => db.GetSaleState(saleId + 1));
    }

    [Fact]
    public void ShiftsAreReusedClosedAndTotalValidSales()
    {
        using var db = TestData.FreshDatabase();
        var ana = TestData.Waiter(db, "ana");
        var beer = TestData.Product(db, "Birre", 100);
        // OpenShift reuses the user's open shift until CloseShift, after which the next call
        // starts a new one.
        var shift = db.OpenShift(ana);
        Assert.Equal(shift, db.OpenShift(ana));
        TestData.Sell(db, ana, beer, 5);
        TestData.Sell(db, ana, beer, 3, "Card");
        db.CancelSale(TestData.Sell(db, ana, beer, 2), ana);

        // Shift totals count only valid sales: cash 5 × 100 = 500, card 3 × 100 = 300, grand total
        // 800. The cancelled 200 is left out.
        db.CloseShift(ana, 500, "ne rregull");
        var summary = db.GetShifts(DateTime.Today).Single(s => s.Id == shift);
        Assert.Equal((500m, 300m, 800m), (summary.CashTotal, summary.CardTotal, summary.GrandTotal));
        Assert.NotNull(summary.ClosedAt);
        Assert.NotEqual(shift, db.OpenShift(ana));
    }

    [Fact]
    public void ProductPurchaseRaisesStockAndAveragesCost()
    {
        using var db = TestData.FreshDatabase();
        var admin = TestData.Admin(db);
        var beer = TestData.Product(db, "Birre", 300, 100, 10);
        var coffee = TestData.Product(db, "Kafe", 100, 50, 0);

        // Cost becomes the stock-weighted average: (10 × 100 + 10 × 200) / 20 = 150. With no
        // earlier stock, coffee simply takes the new 80. The purchase row joins product name and
        // supplier, its amount is 10 × 200 = 2000, and UserName is the display name.
        db.AddProductPurchase(beer.Id, 10, 200, "Furnitori", admin);
        db.AddProductPurchase(coffee.Id, 5, 80, "", admin);
        Assert.Equal([(20m, 150m), (5m, 80m)], db.GetProducts().Select(p => (p.Stock, p.Cost)));
        var purchase = db.GetPurchases(DateTime.Today).Last();
        Assert.Equal(("Birre - Furnitori", 10m, 200m, 2000m, "Admin"), (purchase.Description, purchase.Quantity, purchase.UnitCost, purchase.Amount, purchase.UserName));

        // A zero quantity, a negative unit cost and an unknown product ID are each refused.
        Assert.Throws<InvalidOperationException>(() => db.AddProductPurchase(beer.Id, 0, 200, "", admin));
        Assert.Throws<InvalidOperationException>(() => db.AddProductPurchase(beer.Id, 1, -1, "", admin));
        Assert.Throws<InvalidOperationException>(() => db.AddProductPurchase(999, 1, 1, "", admin));
    }

    [Fact]
    public void PurchasesAndExpensesAreListedByDay()
    {
        using var db = TestData.FreshDatabase();
        db.AddPurchase("Akull", 300);
        db.AddExpense("Drita", 1000);

        Assert.Equal(("Akull", 300m), (db.GetPurchases(DateTime.Today).Single().Description, db.GetPurchases(DateTime.Today).Single().Amount));
        Assert.Equal(("Drita", 1000m), (db.GetExpenses(DateTime.Today).Single().Description, db.GetExpenses(DateTime.Today).Single().Amount));
        Assert.Empty(db.GetExpenses(DateTime.Today.AddDays(-1)));

        // Just after midnight on a machine at UTC+01:00 the expense still belongs to that day.
        using (var raw = new SqliteConnection($"Data Source={MyBarDatabase.DatabasePath}"))
        {
            raw.Open();
            using var cmd = raw.CreateCommand();
            cmd.CommandText = "UPDATE expenses SET created_at='2026-12-18T00:30:00.0000000+01:00'";
            cmd.ExecuteNonQuery();
        }
        // Converted to UTC, this timestamp falls on the previous day. The day filter therefore
        // goes by the stored local time and offset, both for the list and for the balance.
        Assert.Single(db.GetExpenses(new DateTime(2026, 12, 18)));
        Assert.Equal(1000m, db.Balance(new DateTime(2026, 12, 18)).Expenses);
    }

    [Fact]
    public void BalanceIsIncomeLessCostOfGoodsSoldAndExpenses()
    {
        using var db = TestData.FreshDatabase();
        var admin = TestData.Admin(db);
        var beer = TestData.Product(db, "Birre", 500, 200);
        TestData.Sell(db, admin, beer, 3);
        db.CancelSale(TestData.Sell(db, admin, beer, 1), admin);
        db.AddPurchase("Akull", 300);
        db.AddExpense("Drita", 100);

        // The last item is the 1500 income from the three valid beers, less the cost of goods 3 ×
        // 200 = 600 and the 100 expense, which gives 800. The 300 in the second item matches the
        // purchase, which is not subtracted; the cancelled sale adds nothing.
        Assert.Equal((1500m, 300m, 100m, 800m), db.Balance(DateTime.Today));
    }

    [Fact]
    public void SettingsAreReadAndOverwritten()
    {
        using var db = TestData.FreshDatabase();
        // A missing key reads as an empty string, and a second SetSetting on the same key
        // overwrites the first.
        Assert.Equal("", db.Setting("printer_bar"));
        db.SetSetting("printer_bar", "Epson");
        db.SetSetting("printer_bar", "Star");
        Assert.Equal("Star", db.Setting("printer_bar"));
        Assert.Equal("", db.Setting("nuk_ekziston"));
    }

    [Fact]
    public void AuditEntriesAreListedNewestFirst()
    {
        using var db = TestData.FreshDatabase();
        db.Audit("first", "Ana", "1");
        db.Audit("second", "Ben", "2");

        var entries = db.GetAudit(DateTime.Today);
        // GetAudit lists the newest entry first and returns only entries from the given day.
        Assert.Equal(("second", "Ben", "2"), (entries[0].Action, entries[0].UserName, entries[0].Details));
        Assert.Equal("first", entries[1].Action);
        Assert.Empty(db.GetAudit(DateTime.Today.AddDays(-1)));
    }
}
