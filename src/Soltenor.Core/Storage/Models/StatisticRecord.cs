namespace Soltenor.Core.Storage.Models;

/// <summary>
/// One row of the DNS request log as shown in the statistics views.
/// </summary>
public class StatisticRecord
{
    public int Id { get; set; }

    /// <summary>
    /// Nullable, like BlockReason; views must handle rows that have no value.
    /// </summary>
    public string? Url { get; set; }

    public DateTime Date { get; set; }

    public Status Status { get; set; }

    public bool NotACustomer { get; set; }

    public string? BlockReason { get; set; }
}
