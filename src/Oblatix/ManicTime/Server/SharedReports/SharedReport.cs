namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>
/// A report shared through a link; BillableFilterType selects billable, non-billable or all time.
/// </summary>
public record SharedReport(int Id, string Hash, string Name, string[] TagCombinations, int BillableFilterType);
