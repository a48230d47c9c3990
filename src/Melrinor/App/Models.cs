/*
 * Immutable positional records that MyBarDatabase reads from and hands to the point-of-sale:
 * users, currencies, tables, categories, products, order lines, audit entries and import rows.
 */
namespace Melrinor.App;

public sealed record AppUser(long Id, string Username, string DisplayName, bool IsAdmin, bool IsActive, string Section);

/// <summary>
/// RateToLek is how many lek one unit of the currency is worth.
/// </summary>
public sealed record CurrencyInfo(long Id, string Code, string Name, string Symbol, decimal RateToLek, bool IsDefault, bool IsActive);

/// <summary>
/// UserId is the waiter who opened the table's order, or null when the table is free.
/// </summary>
public sealed record TableInfo(long Id, string Name, string Section, bool IsOpen, decimal Total, long? UserId, string Waiter, bool IsActive);

public sealed record Category(long Id, string Name, string Department, bool IsActive);

public sealed record Product(long Id, string Name, long CategoryId, string CategoryName, string Department, decimal Price, decimal Cost, string Unit, decimal Stock, decimal UsedAmount, bool IsActive);

public sealed record TopProduct(Product Product, int SoldQuantity);

public sealed record OrderLine(long ProductId, string ProductName, string Department, decimal Price, decimal Cost, decimal UsedAmount, int Quantity, int PrintedQuantity, int CancelledQuantity)
{
    public decimal Total => Price * Quantity;
}

public sealed record AuditEntry(DateTime CreatedAt, string Action, string UserName, string Details);

/// <summary>
/// A row read from an import file; a row whose Error is set is skipped by ImportProducts.
/// </summary>
public sealed record ProductImportRow(string Name, string Category, string Department, decimal Price, decimal Cost, string Unit, decimal Stock, decimal UsedAmount, bool IsActive, string? Error);
