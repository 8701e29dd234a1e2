/*
 * counts bytes from any thread and reports progress plus a speed averaged over the last two
 * seconds of Read calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace LorraNix;

// bytes-done counter with a crude speed average; good enough for a progress bar, nothing that's
// accounting for anything.
internal sealed class Meter
{
    private long _done;
    private readonly long _total;
    private readonly List<(DateTime At, long Done)> _samples;

    public Meter(long total)
    {
        _total = total;
        _samples = new();
    }

    public void Add(long bytes) => Interlocked.Add(ref _done, bytes);

    public (long Done, long PerSec) Read()
    {
        var now = DateTime.UtcNow;
        var done = Math.Max(0, Interlocked.Read(ref _done));
        lock (_samples)
        {
            _samples.Add((now, done));
            // drops samples older than two seconds; the one just added always survives, so
            // _samples[0] exists.
            _samples.RemoveAll(s => (now - s.At).TotalSeconds > 2);
            var first = _samples[0];
            var dt = (now - first.At).TotalSeconds;
            // under half a second of history reads as 0; oldest 0 bytes 1.5s ago, now 3000, gives
            // 2000/s.
            return (Math.Min(done, _total), dt <= .5 ? 0 : Math.Max(0, (long)((done - first.Done) / dt)));
        }
    }
}
