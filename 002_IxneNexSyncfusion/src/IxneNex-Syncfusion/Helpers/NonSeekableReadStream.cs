/*
 * Presents the wrapped stream as forward-only: the synchronous read and both asynchronous read
 * overloads pass straight through, while length, position, seeking, resizing and writing all throw
 * NotSupportedException, so a consumer must read sequentially and cannot buffer by size.
 */
namespace ValreDor.Helpers;

/// <summary>
/// Forwards reads to the wrapped stream but reports <see cref="CanSeek"/> and
/// <see cref="CanWrite"/> as false. Disposing this stream disposes the wrapped one.
/// </summary>
public sealed class NonSeekableReadStream : Stream
{
    private readonly Stream _inner;

    /// <summary>
    /// The inner stream is stored without a null check, so a null argument only fails when a member
    /// is first used.
    /// </summary>
    public NonSeekableReadStream(Stream inner)
    {
        _inner = inner;
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;

    /// <summary>
    /// Length and Position throw rather than forwarding, keeping them consistent with CanSeek
    /// reporting false even when the inner stream could seek.
    /// </summary>
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
        => _inner.Read(buffer, offset, count);

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => _inner.ReadAsync(buffer, offset, count, cancellationToken);

    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        => _inner.ReadAsync(buffer, cancellationToken);

    /// <summary>
    /// Empty because nothing can be written through this wrapper, so there is never anything to
    /// flush.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // The inner stream is disposed only on an explicit Dispose call, not when disposing is
        // false.
        if (disposing)
        {
            _inner.Dispose();
        }

        base.Dispose(disposing);
    }
}
