/*
 * Keeps named tag combination lists in a table of the settings snapshot; DeleteAllForTenantAsync
 * matches every row and so empties the table.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public record TagCombinationList(int Id, string Name, string[] TagCombinations);

public class TagCombinationListDatabase(IGlobalAppSettingsSnapshot snapshot)
{
    private readonly JsonFileTable<TagCombinationList> _lists = new(snapshot, "tagCombinationLists");

    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => _lists.RemoveAllAsync(_ => true);
}
