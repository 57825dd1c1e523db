using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Playlists
{
    /// <summary>
    /// Streaming, phase-coherent WSOLA time compressor (Ratio &lt; 1) and expander (Ratio &gt; 1).
    ///
    /// It stretches the provided signal, which means that it keeps the same pitch but gets a different duration.
    /// The result is streamed out as soon as it is available.
    ///
    /// Architecture:
    /// The output is built from overlapping synthesis frames, spaced 256 output samples apart.
    /// Each frame covers 512 output samples and is Hann-weighted, so the per-sample gain sum is exactly 1.
    /// The source position of each frame is its output position divided by Ratio plus a displacement of at most
    /// 256 samples, chosen so that the frame continues the waveform of the already written audio.
    ///
    /// Anchors are energy onsets in the source peak envelope; output frames close to an anchor are taken from the
    /// source at the unstretched rate, so the onset is not smeared.
    ///
    /// Use:
    ///  1. Push the input and Pull the output that is ready.
    ///  2. At the end of the input call Complete, then Pull until Done.
    /// </summary>
    public sealed class AudioResampling
    {
        public const int DefaultSampleRate = 48_000;
        public const double MinRatio = 0.25;
        public const double MaxRatio = 4.0;

        const int FrameSize = 2 * Hop;
        const int Hop = 256;
        const int SearchRadius = 256;
        const double PeakTolerance = 0.2;
        const int OnsetWindow = 96;
        const int PreAttackWindow = 480;
        const int ScanStep = PreAttackWindow / 40;
        const int MinOnsetSpacing = DefaultSampleRate / 20;
        const double AttackFactor = 4;
        const double SilenceThreshold = 0.001;
        const int Lookahead = 2528;

        public AudioResampling(int channels, double ratio)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);
            // Written as negated comparisons so that NaN also fails the range check.
            if (!(ratio >= MinRatio) || !(ratio <= MaxRatio))
                throw new ArgumentOutOfRangeException(null);

            this.channels = channels;
            // stretch is output length per input length, so ratio 2 gives 0.5 and halves the
            // duration; Ratio returns this value, not the constructor argument.
            this.stretch = 1.0 / ratio;
            this.passThrough = ratio == 1.0;
            // Anchor spacing in source samples is at least one frame; when compressing (stretch <
            // 1) it grows so the anchored regions stay a frame apart in output, e.g. ratio 2 gives
            // 512 / 0.5 = 1024.
            this.minAnchorDistance = (int)Math.Ceiling(FrameSize / Math.Min(1, this.stretch));

            this.input = new float[channels][];
            this.output = new float[channels][];
            for (int ch = 0; ch < channels; ch++)
            {
                this.input[ch] = new float[65536];
                this.output[ch] = new float[65536];
            }

            this.peaks = new float[65536];
            this.cumulativeEnergy = new double[65536 + 1];
        }

        public double Ratio => this.stretch;

        public static long ScaleToFrames(long frames, double ratio) => (long)Math.Round(frames / ratio);

        public void Push(ReadOnlySpan<float> samples)
        {
            if (this.finished)
                throw new InvalidOperationException(null);
            if (samples.Length % this.channels != 0)
                throw new ArgumentException(null, paramName: null);

            int framesInBuffer = samples.Length / this.channels;
            this.EnsureInputCapacity(this.inputCount + framesInBuffer);

            // The running sum continues from the last stored prefix, so cumulativeEnergy[0] must
            // stay consistent with inputOffset across Compact.
            double sum = this.cumulativeEnergy[this.inputCount];
            for (int di = 0; di < framesInBuffer; ++di)
            {
                float peak = 0;
                for (int ch = 0; ch < this.channels; ch++)
                {
                    float v = samples[di * this.channels + ch];
                    // NaN and infinity become silence so they cannot poison the prefix energy sums
                    // or the correlation.
                    if (!float.IsFinite(v))
                        v = 0;
                    this.input[ch][this.inputCount + di] = v;

                    // Keeps the signed sample with the largest magnitude across channels, so
                    // correlation works on one mono-like envelope.
                    if (Math.Abs(v) > Math.Abs(peak))
                        peak = v;
                }

                this.peaks[this.inputCount + di] = peak;
                sum += (double)peak * peak;
                this.cumulativeEnergy[this.inputCount + di + 1] = sum; // cumulativeEnergy[k] = energy of the peaks of all frames before frame k
            }

            this.inputCount += framesInBuffer;
            this.Process();
        }

        public void Complete()
        {
            if (this.finished)
                return;

            this.finished = true;
            this.totalInput = this.inputOffset + this.inputCount;
            // Fixes the output length once; Process and Pull never report frames beyond it, e.g.
            // 48000 input frames at stretch 0.5 give 24000.
            this.totalOutput = (long)Math.Round(this.totalInput * this.stretch);
            this.Process();
        }

        /// <summary>
        /// totalOutput stays -1 until Complete, so Done is false while input can still arrive.
        /// </summary>
        public bool Done => this.totalOutput >= 0 && this.outputRead >= this.totalOutput;

        public int Pull(Span<float> destination)
        {
            long totalFrames = this.totalOutput >= 0 ? Math.Min(this.outputReady, this.totalOutput) : this.outputReady;
            // output[ch][0] always holds the sample at outputRead, so the copy below starts at
            // index 0.
            int count = (int)(Math.Min(destination.Length / this.channels, totalFrames - this.outputRead));
            if (count <= 0)
                return 0;

            for (int di = 0; di < count; di++)
            {
                for (int ch = 0; ch < this.channels; ch++)
                    destination[di * this.channels + ch] = this.output[ch][di];
            }

            // Frames still accumulating overlap-add extend up to FrameSize past outputReady, so
            // they are shifted down along with the ready ones.
            int remainingAccum = (int)(this.outputReady - this.outputRead) + FrameSize - count;
            for (int ch = 0; ch < this.channels; ch++)
            {
                Array.Copy(this.output[ch], count, this.output[ch], 0, Math.Min(remainingAccum, this.output[ch].Length - count));
                // The vacated tail is zeroed because RenderFrame adds into the buffer rather than
                // overwriting it.
                Array.Clear(this.output[ch], Math.Min(remainingAccum, this.output[ch].Length - count), this.output[ch].Length - Math.Min(remainingAccum, this.output[ch].Length - count));
            }

            this.outputRead += count;
            return count;
        }

        public static async Task<long> ResampleStreamAsync(Stream source, Stream destination, int channels, double ratio, IProgress<long>? framesRead = null, CancellationToken cancellationToken = default)
        {
            var resampler = new AudioResampling(channels, ratio);
            const int chunkFrames = 8192;
            var readBuffer = new byte[channels * 4 * chunkFrames];
            var floatBuffer = new float[channels * chunkFrames];
            var byteBuffer = new byte[floatBuffer.Length * 4];

            int demand = 0;
            long totalRead = 0, totalWritten = 0;

            while (true)
            {
                // get data
                int read = await source.ReadAsync(readBuffer.AsMemory(demand), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;

                int bytesRead = demand + read;
                // Only whole frames are pushed; the partial frame's bytes are kept in demand and
                // moved to the front for the next read.
                int usable = bytesRead - bytesRead % (channels * 4);
                // Reinterprets raw bytes as floats in machine byte order, so the stream must hold
                // 32-bit float samples in that order.
                var samples = MemoryMarshal.Cast<byte, float>(readBuffer.AsSpan(0, usable));

                // feed and exchange data
                resampler.Push(samples);
                totalRead += usable / (channels * 4);
                framesRead?.Report(totalRead);

                demand = bytesRead - usable;
                if (demand > 0)
                    Array.Copy(readBuffer, usable, readBuffer, 0, demand);

                // Drain finished output frames.
                totalWritten += await DrainAsync(resampler, destination, floatBuffer, byteBuffer, cancellationToken).ConfigureAwait(false);
            }

            // Flush the tail out of the compressor and write it.
            resampler.Complete();
            totalWritten += await DrainAsync(resampler, destination, floatBuffer, byteBuffer, cancellationToken).ConfigureAwait(false);
            await destination.FlushAsync(cancellationToken).ConfigureAwait(false);

            return totalWritten;
        }

        static async Task<long> DrainAsync(AudioResampling resampler, Stream destination, float[] floatBuffer, byte[] byteBuffer, CancellationToken cancellationToken)
        {
            long written = 0;

            while (true)
            {
                int frames = resampler.Pull(floatBuffer);
                if (frames == 0)
                    break;

                int bytes = frames * resampler.channels * 4;
                // Same reinterpretation in reverse; output is written as raw 32-bit floats,
                // interleaved by channel.
                var src = MemoryMarshal.AsBytes(floatBuffer.AsSpan(0, frames * resampler.channels));
                src.CopyTo(byteBuffer);

                await destination.WriteAsync(byteBuffer.AsMemory(0, bytes), cancellationToken).ConfigureAwait(false);
                written += frames;
            }

            return written;
        }

        void Process()
        {
            if (this.passThrough)
            {
                // No time stretching => Fast lane

                // copy data over 
                long offset = this.inputOffset - this.outputRead;
                // Pass-through output lands at the same relative position as its input, offset by
                // what Pull has already consumed.
                this.EnsureOutputCapacity(offset + this.inputCount);
                for (int ch = 0; ch < this.channels; ch++)
                {
                    Array.Copy(this.input[ch], 0, this.output[ch], offset, this.inputCount);
                }

                // shift the buffer
                this.inputOffset += this.inputCount;
                this.inputCount = 0;
                // All input is consumed here, so the energy prefix restarts at zero for the next
                // Push.
                this.cumulativeEnergy[0] = 0;

                // mark all out frames for rendering
                this.outputReady = this.inputOffset;
                return;
            }

            // Time stretching

            // find anchors
            this.FindAnchors();

            while (true)
            {
                long outPos = this.frameIndex * Hop;
                // The last frame's centre may pass the end by one hop because its first half still
                // covers the final output samples.
                if (this.totalOutput >= 0 && outPos - Hop >= this.totalOutput)
                {
                    // mark all out frames for rendering
                    this.outputReady = this.totalOutput;
                    return;
                }

                long pos = (long)Math.Round(outPos / this.stretch);
                // Waits until Lookahead source samples past this frame exist so displacement
                // search and anchor detection see complete data; once finished, missing samples
                // read as zero.
                if (!this.finished && pos + Lookahead > this.inputOffset + this.inputCount)
                    break;

                this.RenderFrame(outPos, pos);
                ++this.frameIndex;

                // mark all out frames for rendering
                this.outputReady = outPos;

                this.Compact();
            }
        }

        void RenderFrame(long outPos, long srcPos)
        {
            long source, start;

            if (this.AlignedSourcePosition(outPos) is long aligned)
            {
                // Aligned with an anchor
                source = aligned;
            }
            else
            {
                // No anchor nearby - find the best displacement
                int lower = -Hop, upper = Hop;
                foreach (long anchor in this.anchors)
                {
                    // Only anchors within two hops plus one of the nominal source position limit
                    // the displacement.
                    if (Math.Abs(srcPos - anchor) >= 2 * Hop + 1)
                        continue;

                    // Before the anchor the frame must end a hop short of it, after it begin a hop
                    // past it, so no frame smears the onset.
                    if (outPos < anchor * this.stretch)
                        upper = (int)Math.Min(upper, anchor - Hop - srcPos);
                    else
                        lower = (int)Math.Max(lower, anchor + Hop - srcPos);
                }

                if (lower > upper)
                {
                    // When the limits from two anchors cross, the displacement nearer zero is used
                    // for both.
                    int fallback = Math.Abs(lower) < Math.Abs(upper) ? lower : upper;
                    upper = fallback;
                    lower = fallback;
                }

                // The first frame has no written waveform to continue, so it takes the
                // displacement nearest zero.
                source = this.lastSource == long.MinValue ? srcPos + Math.Clamp(0, lower, upper) : srcPos + this.ChooseDisplacement(srcPos, lower, upper, this.AlignedSourcePosition(outPos + Hop));
            }

            start = outPos - Hop - this.outputRead;
            this.EnsureOutputCapacity(start + FrameSize);

            for (int ch = 0; ch < this.channels; ch++)
            {
                float[] bfr = this.output[ch];
                float[] src = this.input[ch];

                for (int j = 0; j < FrameSize; j++)
                {
                    long target = start + j;
                    // Frames are centred on source, so they read from source - Hop; samples
                    // outside the buffered input add nothing.
                    long srcIndex = source - Hop + j - this.inputOffset;
                    if (target >= 0 && srcIndex >= 0 && srcIndex < this.inputCount)
                        bfr[target] += hannWindow[j] * src[srcIndex];
                }
            }

            this.lastSource = source;
        }

        /// <summary>
        /// Returns the source position for an output position that lies within one hop of an anchor's output position,
        /// so that the source around the anchor is played back at the unstretched rate; otherwise null.
        /// </summary>
        /// <param name="outPos">Output position</param>
        /// <returns>Source position</returns>
        long? AlignedSourcePosition(long outPos)
        {
            foreach (long anchor in this.anchors)
            {
                if (Math.Abs(outPos - anchor * this.stretch) < Hop)
                {
                    // The phase relationship between synthesis points must stay the same as with source points and not change.
                    return (long)Math.Round(outPos - anchor * (this.stretch - 1));
                }
            }
            return null;
        }

        /// <summary>
        /// Chooses the displacement of a frame's source position within [min, max] so that the frame continues the waveform
        /// of the previously written frame and, when known, leads into the next anchored frame.
        ///
        /// Every displacement is scored by the normalised correlation of the source peak envelope with the previous frame's
        /// tail and with the next frame's head. Without a next frame, the trivial self-match of the previous frame and its
        /// monotonic flanks are excluded. Among the remaining local maxima whose score is within PeakTolerance (0.2) of the
        /// best, the smallest displacement wins.
        /// </summary>
        /// <returns>Chosen displacement</returns>
        int ChooseDisplacement(long srcPos, int min, int max, long? nextSource)
        {
            long previous = this.lastSource;
            double previousEnergy = this.Energy(previous, Hop);
            double nextEnergy = nextSource is long next ? this.Energy(next - Hop, Hop) : 0;
            // Below this energy the envelope is treated as silent and gives no useful correlation.
            bool hasPrevious = previousEnergy >= 1e-10;
            bool hasNext = nextSource is not null && nextEnergy >= 1e-10;

            if (!hasPrevious && !hasNext) // No waveform to cohere with
                return Math.Clamp(0, min, max);

            Span<float> previousTail = stackalloc float[Hop];
            Span<float> nextHead = stackalloc float[Hop];
            Span<float> scratch = stackalloc float[Hop];

            this.CopyPeaks(previous, previousTail);
            if (nextSource is long nextPos)
                this.CopyPeaks(nextPos - Hop, nextHead);

            // Normalised correlation at each displacement with the previous frame's tail and the next frame's head
            int count = max - min + 1;
            double[] scores = this.scoreBuffer;
            for (int d = min; d <= max; d++)
            {
                double score = 0;
                if (hasPrevious)
                    score += this.Correlate(srcPos + d - Hop, previousTail, previousEnergy, scratch);
                if (hasNext)
                    score += this.Correlate(srcPos + d, nextHead, nextEnergy, scratch);
                scores[d - min] = score;
            }

            bool[] excluded = this.excludeBuffer;
            Array.Clear(excluded, 0, count);
            if (!hasNext)
            {
                // Without a next frame, the previous frame's tail trivially matches itself.
                // Exclude that peak and its monotonic flanks.

                long self = previous + Hop - srcPos - min;
                if (self >= 0 && self < count)
                {
                    int peak = (int)self;
                    excluded[peak] = true;
                    for (int i = peak - 1; i >= 0 && scores[i] <= scores[i + 1]; i--)
                        excluded[i] = true;
                    for (int i = peak + 1; i < count && scores[i] <= scores[i - 1]; i++)
                        excluded[i] = true;
                }
            }

            // Best score among the remaining candidates
            double bestScore = double.NegativeInfinity;
            for (int d = 0; d < count; d++)
            {
                if (!excluded[d])
                    bestScore = Math.Max(bestScore, scores[d]);
            }
            // If every candidate is excluded, the displacement nearest zero is returned.
            int best = Math.Clamp(0, min, max);
            int bestDistance = int.MaxValue;
            for (int d = 0; d < count; d++)
            {
                // Only local maxima qualify; among those within PeakTolerance of the best, the one
                // nearest zero displacement wins.
                bool direction = (d == 0 || scores[d] >= scores[d - 1]) && (d == count - 1 || scores[d] >= scores[d + 1]);
                if (!excluded[d] && direction && scores[d] >= bestScore - PeakTolerance && Math.Abs(d + min) < bestDistance)
                {
                    bestDistance = Math.Abs(d + min);
                    best = d + min;
                }
            }

            return best;
        }

        double Correlate(long start, ReadOnlySpan<float> reference, double referenceEnergy, Span<float> scratch)
        {
            double sourceEnergy = this.Energy(start, Hop);
            // Near-silent windows score zero instead of dividing by a tiny energy.
            if (sourceEnergy < 1e-12)
                return 0;

            long offset = start - this.inputOffset;
            ReadOnlySpan<float> source;
            // Reads the envelope in place when the whole window is buffered, otherwise pads with
            // zeros via scratch.
            if (offset >= 0 && offset + Hop <= this.inputCount)
                source = this.peaks.AsSpan((int)offset, Hop);
            else
            {
                this.CopyPeaks(start, scratch);
                source = scratch;
            }

            // Normalised by both energies, so each term lies in [-1, 1] and the summed score in
            // [-2, 2].
            return Dot(source, reference) / Math.Sqrt(sourceEnergy * referenceEnergy);
        }

        static double Dot(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
        {
            var vcc = Vector<float>.Zero;
            var span = MemoryMarshal.Cast<float, Vector<float>>(left);
            var vector = MemoryMarshal.Cast<float, Vector<float>>(right);
            for (int i = 0; i < span.Length; i++)
                vcc += span[i] * vector[i];

            double result = Vector.Sum(vcc);
            // Tail loop covers the elements that do not fill a whole vector.
            for (int i = span.Length * Vector<float>.Count; i < left.Length; i++)
                result += left[i] * right[i];

            return result;
        }

        void CopyPeaks(long start, Span<float> destination)
        {
            for (int i = 0; i < destination.Length; i++)
            {
                long offset = start + i - this.inputOffset;
                destination[i] = offset >= 0 && offset < this.inputCount ? this.peaks[offset] : 0;
            }
        }

        double Energy(long start, int length)
        {
            long from = Math.Clamp(start - this.inputOffset, 0, this.inputCount);
            long to = Math.Clamp(start + length - this.inputOffset, 0, this.inputCount);
            // Clamped at zero because floating-point subtraction of large prefix sums can go
            // slightly negative.
            return Math.Max(0, this.cumulativeEnergy[to] - this.cumulativeEnergy[from]);
        }

        double Rms(long start, long end)
        {
            long from = Math.Clamp(start - this.inputOffset, 0, this.inputCount);
            long to = Math.Clamp(end - this.inputOffset, 0, this.inputCount);
            if (to <= from)
                return 0;

            return Math.Sqrt(Math.Max(0, this.cumulativeEnergy[to] - this.cumulativeEnergy[from]) / (to - from));
        }

        /// <summary>
        /// Get the peak value at sample level (uncompressed).
        /// </summary>
        /// <param name="position">Location of sample</param>
        /// <returns>Peak value</returns>
        float PeakAt(long position)
        {
            long off = position - this.inputOffset;
            return off >= 0 && off < this.inputCount ? this.peaks[off] : 0;
        }

        /// <summary>
        /// Find potential anchor samples
        /// </summary>
        void FindAnchors()
        {
            long frameCount = this.inputOffset + this.inputCount;
            // Waits for two onset windows plus one sample beyond the scan window, because the
            // attack peak search reads that far.
            long lookahead = this.finished ? 0 : 2 * OnsetWindow + 1;

            while (this.scanPosition + OnsetWindow + lookahead <= frameCount)
            {
                long onset = this.scanPosition;
                this.scanPosition += ScanStep;

                // silence check

                double level = this.Rms(onset, onset + OnsetWindow);
                if (level < SilenceThreshold)
                    continue;

                // Checks onset spacing, not anchor spacing: 48000 / 20 = 2400 samples.
                if (onset - this.lastOnset < MinOnsetSpacing) // onset distance minimum (2400 samples)
                    continue;

                // An onset must be at least AttackFactor (4) times louder in RMS than the
                // preceding 480 samples.
                if (level < AttackFactor * this.Rms(onset - PreAttackWindow, onset)) // weak attack
                    continue;

                this.lastOnset = onset;

                float preAttackPeak = 0;
                for (long z = onset - PreAttackWindow; z < onset - /* inner pre-attack skip (12) */ ScanStep; ++z)
                    preAttackPeak = Math.Max(preAttackPeak, Math.Abs(this.PeakAt(z)));

                float attackPeak = 0;
                for (long z = onset; z < onset + 2 * OnsetWindow; ++z)
                    attackPeak = Math.Max(attackPeak, Math.Abs(this.PeakAt(z)));

                const float relativeThreshold = 0.02f;
                // Threshold sits well above the pre-attack noise but at least 2 % of the attack
                // peak.
                float threshold = Math.Max(3 * preAttackPeak, relativeThreshold * attackPeak);

                // Find the first sample above the threshold, then step back while the magnitude keeps falling
                // and stays more than 1 % above the pre-attack peak.

                long anchor = onset - ScanStep;
                while (anchor < onset + 2 * OnsetWindow && Math.Abs(this.PeakAt(anchor)) <= threshold)
                    ++anchor;

                // Steps back at most one scan step before the window start, never below onset - 2
                // * ScanStep.
                while (anchor > onset - 2 * ScanStep && (Math.Abs(this.PeakAt(anchor - 1)) > preAttackPeak * 1.01f && Math.Abs(this.PeakAt(anchor - 1)) <= Math.Abs(this.PeakAt(anchor))))
                    --anchor;

                // Rejected anchors do not move lastAnchor, so spacing is measured from the last
                // accepted one.
                if (anchor - this.lastAnchor >= this.minAnchorDistance)
                {
                    this.anchors.Add(anchor); //< refined
                    this.lastAnchor = anchor;
                }
            }
        }

        void EnsureInputCapacity(int required)
        {
            if (required <= this.peaks.Length)
                return;

            // Doubles to keep repeated pushes amortised; cumulativeEnergy keeps one more entry
            // than peaks.
            int n = Math.Max(required, this.peaks.Length * 2);

            for (int ch = 0; ch < this.channels; ch++)
                Array.Resize(ref this.input[ch], n);
            Array.Resize(ref this.peaks, n);
            Array.Resize(ref this.cumulativeEnergy, n + 1);
        }

        void EnsureOutputCapacity(long required)
        {
            if (required <= this.output[0].Length)
                return;

            int length = (int)Math.Max(required, this.output[0].Length * 2L);
            for (int ch = 0; ch < this.channels; ch++)
                Array.Resize(ref this.output[ch], length);
        }

        void Compact()
        {
            // Drop source data that neither later frames nor the anchor search can reach any more.

            long far = this.frameIndex * Hop;
            long drop = Math.Min(
                          Math.Min(
                              Math.Min((long)Math.Round(far / this.stretch) - (FrameSize + Hop) - Hop, this.lastSource - Hop),
                              this.scanPosition - 2 * PreAttackWindow) - this.inputOffset,
                      (long)this.inputCount);

            // Only compact once a large block can be dropped
            if (drop < 32_768)
                return;
            int room = this.inputCount - (int)drop;

            for (int ch = 0; ch < this.channels; ch++)
                Array.Copy(this.input[ch], drop, this.input[ch], 0, room);
            Array.Copy(this.peaks, drop, this.peaks, 0, room);
            double baseEnergy = this.cumulativeEnergy[drop];
            for (int i = 0; i <= room; i++)
                this.cumulativeEnergy[i] = this.cumulativeEnergy[i + drop] - baseEnergy;
            this.inputOffset += drop;
            this.inputCount = room;

            // Anchors are dropped only once both their source and output positions are behind
            // anything still rendered.
            this.anchors.RemoveAll(anchor => anchor < this.inputOffset - Hop * 2 && anchor * this.stretch < far - Hop * 4);
        }

        static float[] CreateHannWindow()
        {
            var win = new float[Hop * 2];
            for (int n = 0; n < Hop * 2; n++)
                win[n] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (Hop * 2)));
            return win;
        }

        static readonly float[] hannWindow = CreateHannWindow();

        readonly int channels;
        readonly double stretch;

        readonly int minAnchorDistance; //< Minimum anchor distance in source samples
        readonly float[][] input; //< Input buffer
        float[] peaks;
        readonly List<long> anchors = [];
        double[] cumulativeEnergy;
        long inputOffset = 0;
        /// <summary>
        /// Far below any position so the first onset and anchor always pass the spacing checks.
        /// </summary>
        long lastAnchor = -(1L << 62);
        int inputCount = 0;
        bool finished;

        long totalInput;
        long scanPosition;
        long lastOnset = -(1L << 62);

        readonly double[] scoreBuffer = new double[2 * Hop + 1];
        readonly bool[] excludeBuffer = new bool[2 * Hop + 1];

        readonly bool passThrough;

        readonly float[][] output; //< Output buffer

        long outputRead;
        long frameIndex;
        long outputReady;

        /// <summary>
        /// long.MinValue marks that no frame has been rendered yet.
        /// </summary>
        long lastSource = long.MinValue;
        long totalOutput = -1;
    }
}
