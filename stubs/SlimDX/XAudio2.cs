// Stand-in for SlimDX.XAudio2, an audio device: it plays nothing here. A source voice keeps its
// PCM data, counts the samples played by the clock at the wave's rate while it runs, fires
// StreamEnd when playback passes the end of the data, and reports the block being output now.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SlimDX.Multimedia;

namespace SlimDX.XAudio2
{
    public class XAudio2 : IDisposable
    {
        public const int LoopInfinite = 255;
        /// <summary>The voices made on this engine, the mastering voice first.</summary>
        public List<Voice> Voices { get; private set; }
        public XAudio2() { Voices = new List<Voice>(); }
        public void Dispose() { }
    }

    public abstract class Voice : IDisposable
    {
        protected Voice(XAudio2 device) { device.Voices.Add(this); }
        public virtual void Dispose() { }
    }

    public class MasteringVoice : Voice
    {
        public MasteringVoice(XAudio2 device) : base(device) { }
    }

    public class AudioBuffer
    {
        public Stream AudioData { get; set; }
        public int AudioBytes { get; set; }
        public int LoopCount { get; set; }
    }

    public struct VoiceState
    {
        public long SamplesPlayed;
    }

    public class ContextEventArgs : EventArgs { }

    /// <summary>OutputMatrix[i] is the block of samples that goes to destination channel i.</summary>
    public class DSPResult
    {
        public float[][] OutputMatrix { get; internal set; }
    }

    public class SourceVoice : Voice
    {
        /// <summary>Samples a channel in one output block.</summary>
        public const int BlockSize = 1024;

        private readonly object sync = new object();
        private readonly Stopwatch clock = new Stopwatch();
        private float[][] data = { new float[0] };
        private bool looping;
        private long playedBeforeStart;
        private Timer endTimer;

        public WaveFormat Format { get; private set; }
        public event EventHandler<ContextEventArgs> StreamEnd;

        public SourceVoice(XAudio2 device, WaveFormat format) : base(device) { Format = format; }

        private long Frames { get { return data[0].Length; } }

        public VoiceState State
        {
            get
            {
                lock (sync)
                {
                    long played = playedBeforeStart + clock.ElapsedTicks * Format.SamplesPerSecond / Stopwatch.Frequency;
                    return new VoiceState { SamplesPlayed = looping ? played : Math.Min(played, Frames) };
                }
            }
        }

        /// <summary>Decodes little-endian integer PCM into one float array a channel.</summary>
        public void SubmitSourceBuffer(AudioBuffer buffer)
        {
            byte[] bytes = new byte[buffer.AudioBytes];
            int read = 0, n;
            while (read < bytes.Length && (n = buffer.AudioData.Read(bytes, read, bytes.Length - read)) > 0) read += n;
            int size = Format.BitsPerSample / 8, frames = read / (size * Format.Channels);
            float[][] samples = new float[Format.Channels][];
            for (int c = 0; c < Format.Channels; c++)
            {
                samples[c] = new float[frames];
                for (int f = 0; f < frames; f++)
                {
                    int p = (f * Format.Channels + c) * size, v = 0;
                    for (int b = 0; b < size; b++) v |= bytes[p + b] << (8 * b);
                    samples[c][f] = size == 1 ? (v - 128) / 128f : (v << (32 - 8 * size)) / 2147483648f;
                }
            }
            lock (sync)
            {
                data = samples;
                looping = buffer.LoopCount > 0;
            }
        }

        public void Start()
        {
            lock (sync)
            {
                if (clock.IsRunning || Frames == 0) return;
                long left = looping ? Frames - playedBeforeStart % Frames : Frames - playedBeforeStart;
                clock.Start();
                if (left > 0)
                    endTimer = new Timer(OnEnd, null, left * 1000 / Format.SamplesPerSecond, looping ? Frames * 1000 / Format.SamplesPerSecond : Timeout.Infinite);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                playedBeforeStart = State.SamplesPlayed;
                clock.Reset();
                if (endTimer != null) endTimer.Dispose();
                endTimer = null;
            }
        }

        private void OnEnd(object state)
        {
            EventHandler<ContextEventArgs> handler = StreamEnd;
            if (handler != null) handler(this, new ContextEventArgs());
        }

        /// <summary>
        /// The block of BlockSize samples from the play position, source channel i going to
        /// destination channel i (a mono source to every destination); silence past the end.
        /// </summary>
        public DSPResult GetOutputMatrix(Voice destination, int sourceChannels, int destinationChannels)
        {
            lock (sync)
            {
                long position = State.SamplesPlayed;
                float[][] matrix = new float[destinationChannels][];
                for (int d = 0; d < destinationChannels; d++)
                {
                    float[] channel = data[d % data.Length];
                    matrix[d] = new float[BlockSize];
                    for (int i = 0; i < BlockSize && Frames > 0; i++)
                    {
                        long s = position + i;
                        if (looping) s %= Frames;
                        if (s < Frames) matrix[d][i] = channel[s];
                    }
                }
                return new DSPResult { OutputMatrix = matrix };
            }
        }
    }
}
