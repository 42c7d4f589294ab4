/*
 * Declares an empty internal type; its constructor takes nothing and sets no state.
 */
using System.Windows.Forms;
using SlimDX.Multimedia;
using SlimDX.XAudio2;
using SlimDX.Direct3D10;
using SlimDX;

namespace SoundJet {
    internal class TextRenderer {
        /// <summary>
        /// Creates TextRenderer :)
        /// </summary>
        public TextRenderer() {
        }
    }
}
