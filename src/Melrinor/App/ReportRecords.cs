/*
 * Immutable positional records carry sale, shift, purchase and expense rows to lists and reports;
 * they hold no logic, compare by value, and none refers to another.
 */
namespace Melrinor.App;

/// <summary>
/// Total and ConvertedTotal arrive side by side with CurrencyCode; nothing here derives one from
/// the other.
/// </summary>
public sealed record SaleSummary(long Id, long InvoiceNo, DateTime ClosedAt, string TableName, string Waiter, string PaymentMethod, decimal Total, string CurrencyCode, decimal ConvertedTotal, string Status);

public sealed record SaleDetailLine(string ProductName, string Department, int Quantity, decimal Price, decimal Total);

/// <summary>
/// GrandTotal is passed in, not computed from CashTotal and CardTotal; ClosedAt may be null.
/// </summary>
public sealed record ShiftSummary(long Id, string Username, DateTime OpenedAt, DateTime? ClosedAt, decimal CashTotal, decimal CardTotal, decimal GrandTotal);

public sealed record PurchaseSummary(long Id, DateTime CreatedAt, string Description, decimal Quantity, decimal UnitCost, decimal Amount, string UserName);

public sealed record ExpenseSummary(long Id, DateTime CreatedAt, string Description, decimal Amount);
