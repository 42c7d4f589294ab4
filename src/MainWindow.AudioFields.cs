using System.Windows.Forms;
using SlimDX.Multimedia;
using SlimDX.XAudio2;
using SlimDX.Direct3D10;
using SlimDX;

namespace SoundJet {
    public partial class MainWindow : Form {
        EffectMatrixVariable svTextMatrix;
        TextRenderer textRenderer;

        /// <summary>
        /// Image data arrays filled by the audio analysis; four floats per texel, as the index
        /// arithmetic in ProcessSoundFiltering shows.
        /// </summary>
        float[] intensityImage;
        float[] targetImage;
        float[] histogramImage;

        /// <summary>
        /// Size of the analysis images in texels: one column a frame, one row a frequency bin.
        /// </summary>
        int imageWidth = 1024;
        int imageHeight = 512;

        /// <summary>
        /// Samples a channel in one FFT; its spectrum has fftSize / 2 bins, the window of 512.
        /// </summary>
        int fftSize = 1024;
        float[] fftBuffer;
        FastFourierTransform fft;
        /// <summary>
        /// Samples played when the analysis began; the histogram column counts FFT blocks from it.
        /// </summary>
        long previousFrame = 0;
        /// <summary>
        /// Spectrum magnitude of a full-scale sine (fftSize / 2), the reference the histogram
        /// values are scaled by.
        /// </summary>
        float power;

        XAudio2 xAudio;
        SourceVoice sourceVoice;
        /// <summary>
        /// Follows the SoundPlayer, which loops.
        /// </summary>
        bool musicLoop = true;
        /// <summary>
        /// Cleared by voice_StreamEnd when the music ends without looping.
        /// </summary>
        bool rendering = true;
    }
}
