/*
 * Declares a single async operation that duplicates filters, given a map from original dashboard
 * item keys to the new items.
 */
using System.Collections.Generic;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.Interfaces;
public interface IDashboardItemFilterService
{
	Task DuplicateFilterAsync(
		IReadOnlyDictionary<int, DashboardItem> originalToNewDashboardItemMapping, CancellationToken cToken = default);
}
