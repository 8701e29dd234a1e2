namespace LorraNix;

/// <summary>
/// A response body that tells how many bytes each read took off the wire, so
/// the meter moves while bytes travel and a retry knows what to take back.
/// Read-only, and the body goes when it goes.
/// </summary>
sealed class Counted : Stream
{
    readonly Stream _body;
    readonly Action<long> _read;

    public Counted(Stream body, Action<long> read)
    {
        _body = body;
        _read = read;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int taken = _body.Read(buffer, offset, count);
        _read(taken);
        return taken;
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
    {
        int taken = await _body.ReadAsync(buffer, cancel);
        _read(taken);
        return taken;
    }

    // The array form goes the same way as the memory form rather than through a blocking read.
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancel) =>
        ReadAsync(buffer.AsMemory(offset, count), cancel).AsTask();

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    // DisposeAsync comes here too, so either way the body closes with this stream.
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _body.Dispose();
        }

        base.Dispose(disposing);
    }
}
