using System;

namespace SoundJet {
    /// <summary>
    /// Magnitude spectrum of one block of samples (radix-2, so the size is a power of two), and
    /// where the block's column lies in the analysis images.
    /// </summary>
    public class FastFourierTransform {
        private int size;
        private float[] output;

        /// <summary>
        /// Number of frequency bins: half the FFT size.
        /// </summary>
        public int WindowSize { get; private set; }

        /// <summary>
        /// Counts the FFT blocks played since previousFrame, wrapping below WindowSize / 2.
        /// </summary>
        public int WindowOffset { get; private set; }

        /// <param name="size">Samples in one transform, a power of two.</param>
        /// <param name="samplesPlayed">Samples the voice has played.</param>
        /// <param name="output">Receives WindowSize magnitudes.</param>
        /// <param name="previousFrame">Samples played when the analysis began.</param>
        public FastFourierTransform(int size, long samplesPlayed, float[] output, long previousFrame) {
            this.size = size;
            this.output = output;
            this.WindowSize = size / 2;
            this.WindowOffset = (int)((samplesPlayed - previousFrame) / size % (this.WindowSize / 2));
        }

        /// <summary>
        /// Transforms size samples from offset and writes |X[k]| for k below WindowSize.
        /// </summary>
        public void Calculate(float[] samples, int offset) {
            double[] re = new double[size], im = new double[size];
            // Bit-reversed order, so the butterflies below work in place.
            for (int i = 0, j = 0; i < size; i++) {
                re[j] = samples[offset + i];
                int bit = size >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j |= bit;
            }
            for (int length = 2; length <= size; length <<= 1) {
                double angle = -2 * Math.PI / length;
                for (int start = 0; start < size; start += length) {
                    for (int k = 0; k < length / 2; k++) {
                        double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                        int a = start + k, b = a + length / 2;
                        double tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - tr; im[b] = im[a] - ti;
                        re[a] += tr; im[a] += ti;
                    }
                }
            }
            for (int k = 0; k < WindowSize; k++)
                output[k] = (float)Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
        }
    }
}
