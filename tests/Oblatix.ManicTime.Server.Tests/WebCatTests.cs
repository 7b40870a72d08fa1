/*
 * Tests which WebCat API key provider the container picks and what key it gives. The internal
 * provider builds a key from the files under documents/QuickData-key in the data directory, keyed
 * by the UTC day of the oldest file's last write. It gives no key without a licence or without any
 * file. Once multitenancy is saved and the container restarts over the same data directory, the
 * cloud provider is used instead and returns the key from settings.
 */
using Oblatix.ManicTime.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;
using Xunit;

namespace Oblatix.ManicTime.Server.Tests;

public class WebCatTests
{
    /// <summary>
    /// The write time is set explicitly because the provider goes by the files' write times, not by
    /// the order they are created.
    /// </summary>
    private static void WriteDocument(TestContainer c, string name, DateTime updatedUtc)
    {
        var dir = Directory.CreateDirectory(Path.Combine(c.DataDir, "documents", "QuickData-key")).FullName;
        File.WriteAllText(Path.Combine(dir, name), "{}");
        File.SetLastWriteTimeUtc(Path.Combine(dir, name), updatedUtc);
    }

    [Fact]
    public async Task InternalProvider_NoLicenceGivesNoKey()
    {
        using var c = await TestContainer.CreateAsync(trial: false);
        // A document exists, yet without a licence the internal provider still returns null.
        WriteDocument(c, "1", new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc));
        Assert.IsType<InternalWebCatApiKeyProvider>(c.Get<IWebCatApiKeyProvider>());
        Assert.Null(await c.Get<IWebCatApiKeyProvider>().GetApiKeyAsync());
    }

    [Fact]
    public async Task InternalProvider_TrialKeyIsTheOldestDocumentsDayToken()
    {
        using var c = await TestContainer.CreateAsync();
        WriteDocument(c, "new", new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc));
        // The file written later has the older write time, so it is the oldest; its time lies late
        // in the UTC day, and the key uses that UTC date.
        WriteDocument(c, "old", new DateTime(2024, 3, 1, 23, 0, 0, DateTimeKind.Utc));
        var provider = c.Get<IWebCatApiKeyProvider>();

        var key = await provider.GetApiKeyAsync();

        // The key is the Base64 of the day number's bytes, then " + ", then Base64 that decodes to
        // 32 bytes.
        var day = Convert.ToBase64String(BitConverter.GetBytes(new DateOnly(2024, 3, 1).DayNumber));
        Assert.StartsWith(day + " + ", key);
        Assert.Equal(32, Convert.FromBase64String(key![(day.Length + 3)..]).Length);
        // Adding an even older file afterwards does not change the key, so the first key obtained
        // is kept.
        WriteDocument(c, "older", new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        Assert.Equal(key, await provider.GetApiKeyAsync());

        // A fresh container with no documents gives no key even under the trial.
        using var empty = await TestContainer.CreateAsync();
        Assert.Null(await empty.Get<IWebCatApiKeyProvider>().GetApiKeyAsync());
    }

    [Fact]
    public async Task CloudProvider_FollowsTheSetting()
    {
        string dataDir;
        // The first container is disposed before the second opens the same directory, so the saved
        // settings are read at the next startup.
        using (var first = await TestContainer.CreateAsync())
        {
            dataDir = first.DataDir;
            await first.SetAsync("multitenancy.enabled", true);
            await first.SetAsync("automaticCategoryAssignment.apiKey", "key-1");
        }

        using var c = await TestContainer.CreateAsync(dataDir: dataDir);
        var provider = Assert.IsType<CloudWebCatApiKeyProvider>(c.Get<IWebCatApiKeyProvider>());
        Assert.Equal("key-1", await provider.GetApiKeyAsync());
        // A changed key setting is returned without restarting the container.
        await c.SetAsync("automaticCategoryAssignment.apiKey", "key-2");
        Assert.Equal("key-2", await provider.GetApiKeyAsync());
    }
}
