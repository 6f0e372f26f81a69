/*
 * Wraps a stream as HTTP request content, copying it to the outgoing stream in buffer-sized chunks
 * and reporting progress as a percentage of the bytes that were left when sending began.
 */
using System.Net;

namespace LorraTix.Utilities.IO;

/// <summary>
/// Sends a stream in chunks of the given size and reports the share sent, from 0 to 100.
/// </summary>
public class ProgressableStreamContent : HttpContent
{
    private readonly Stream _content;
    private readonly int _bufferSize;
    private readonly IProgress<double> _progress;

    public ProgressableStreamContent(Stream content, int bufferSize, IProgress<double> progress)
    {
        _content = content;
        _bufferSize = bufferSize;
        _progress = progress;
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        var buffer = new byte[_bufferSize];
        // This is the bytes left from the current position, or -1 when the stream cannot seek, in
        // which case only 0 and 100 are reported. With 1000 bytes left and a 256-byte buffer, the
        // reports are 0, 25.6, 51.2, 76.8, 100 and 100.
        var total = _content.CanSeek ? _content.Length - _content.Position : -1;
        long sent = 0;
        _progress.Report(0);
        int read;
        while ((read = await _content.ReadAsync(buffer)) > 0)
        {
            await stream.WriteAsync(buffer.AsMemory(0, read));
            sent += read;
            if (total > 0)
                _progress.Report(Math.Min(100, sent * 100.0 / total));
        }
        _progress.Report(100);
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _content.CanSeek ? _content.Length - _content.Position : -1;
        return _content.CanSeek;
    }

    protected override void Dispose(bool disposing)
    {
        // This content owns the wrapped stream, so disposing the content also closes that stream.
        if (disposing)
            _content.Dispose();
        base.Dispose(disposing);
    }
}
