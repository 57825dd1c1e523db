using LibVLCSharp.Shared;
using Resources = App.Resources;

namespace Capture2;

/// <summary>受け取ったデータを VLC で再生する</summary>
internal sealed class VlcPlayer : IDisposable
{
    private MediaPlayer? player;
    private Media? media;
    private StreamMediaInput? input;
    private readonly QueueStream queue = new();

    /// <summary>再生を始める</summary>
    public bool Start(Action<string, string> log)
    {
        var libVlc = LibVlcHost.Instance;
        // Without LibVLC nothing is created: the reason is logged and false is returned.
        if (libVlc is null)
        {
            log(Resources.FormatStrings.LibVlcUnavailable(), LibVlcHost.FailureReason);
            return false;
        }
        input = new StreamMediaInput(queue);
        media = new Media(libVlc, input,
            Resources.FormatStrings.MediaOption1(),
            Resources.FormatStrings.MediaOption2(),
            Resources.FormatStrings.MediaOption3(),
            Resources.FormatStrings.MediaOption4(),
            Resources.FormatStrings.MediaOption5());
        player = new MediaPlayer(media);
        return player.Play();
    }

    /// <summary>データを1つ渡す</summary>
    public void FeedFrame(byte[] data)
    {
        queue.Enqueue(data);
    }

    /// <summary>消音</summary>
    public bool Muted
    {
        set
        {
            var p = player;
            if (p is not null)
            {
                p.Mute = value;
            }
        }
    }

    public void Dispose()
    {
        // Completing first lets a Read that is blocked on the empty queue return 0, which ends the
        // stream so Stop can finish.
        queue.CompleteAdding();
        var p = player;
        var m = media;
        var i = input;
        // Only player is cleared, so Muted does nothing after Dispose.
        player = null;
        // Stopping and releasing run on a worker thread, so the caller does not block.
        _ = Task.Run(() =>
        {
            p?.Stop();
            p?.Dispose();
            m?.Dispose();
            i?.Dispose();
        });
    }

    /// <summary>キューから読み出すだけのストリーム</summary>
    private sealed class QueueStream : Stream
    {
        /// <summary>
        /// Capacity counts arrays, not bytes.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<byte[]> frames = new(512);
        private byte[] current = Array.Empty<byte>();
        private int offset;

        /// <summary>満杯なら一番古いものを捨てて積む</summary>
        public void Enqueue(byte[] data)
        {
            // After completion the data is dropped. When all 512 slots are full, the oldest array
            // is removed to make room.
            if (!frames.IsAddingCompleted && !frames.TryAdd(data))
            {
                frames.TryTake(out _);
                frames.TryAdd(data);
            }
        }

        public void CompleteAdding()
        {
            frames.CompleteAdding();
        }

        public override int Read(byte[] buffer, int index, int count)
        {
            if (offset >= current.Length)
            {
                // Blocks until data arrives. Returns 0 only once adding is complete and the queue
                // is empty.
                if (!frames.TryTake(out var next, Timeout.Infinite))
                {
                    return 0;
                }
                current = next;
                offset = 0;
            }
            // One call never spans two arrays: with 1000 bytes left and count 4096, it returns
            // 1000.
            var n = Math.Min(count, current.Length - offset);
            Buffer.BlockCopy(current, offset, buffer, index, n);
            offset += n;
            return n;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => 0L;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
