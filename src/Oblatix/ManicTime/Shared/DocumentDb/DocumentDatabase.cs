using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.DocumentDb;

public class DocumentQuery
{
    public static DocumentQuery All { get; } = new();
}

public record DocumentMetadata(string Name, DateTime UpdatedUtcTime);

/// <summary>
/// Documents are files under &lt;DataDir&gt;/documents/&lt;name&gt;/; a document's update time is
/// its file's last write time.
/// </summary>
public class DocumentDatabase(IGlobalAppSettingsSnapshot snapshot)
{
    public async IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentName, DocumentQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var dir = new DirectoryInfo(Path.Combine(snapshot.DataDir(), "documents", documentName));
        if (!dir.Exists)
        {
            yield break;
        }

        foreach (var file in dir.EnumerateFiles())
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new DocumentMetadata(file.Name, file.LastWriteTimeUtc);
        }
    }
}
