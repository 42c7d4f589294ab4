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
    }
}
