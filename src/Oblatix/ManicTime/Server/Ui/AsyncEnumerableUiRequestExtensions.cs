/*
 * Writes an async sequence to a stream as newline-delimited JSON. Each item is serialized
 * compactly, followed by one newline byte, and then the stream is flushed so a reader receives
 * each record as soon as it is written.
 */
using Oblatix.ManicTime.Shared.Ui;
using System.Text.Json;

namespace Oblatix.ManicTime.Server.Ui
{
    public static class AsyncEnumerableUiRequestExtensions
    {
        static readonly byte[] NewLine = "\n"u8.ToArray();

        public static async Task WriteToNdJsonStreamAsync<T>(this IAsyncEnumerable<T> items, Stream stream, CancellationToken cancellationToken = default)
        {
            await foreach (var item in items.WithCancellation(cancellationToken))
            {
                // Serialization gets CancellationToken.None so an item is never cut off partway.
                // Cancellation takes effect only between items, through the enumeration or the
                // newline write.
                await JsonSerializer.SerializeAsync(stream, item, typeof(T), UiRequestJsonOptions.DefaultNotIndented, CancellationToken.None);
                await stream.WriteAsync(NewLine, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
        }
    }
}
