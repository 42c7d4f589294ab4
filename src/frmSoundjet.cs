/*
 * A borderless, maximized window whose only behaviour is closing on Escape.
 */
using System.Windows.Forms;
using SlimDX.Multimedia;
using SlimDX.XAudio2;
using SlimDX.Direct3D10;
using SlimDX;

namespace SoundJet
{
    public partial class frmSoundjet : Form
    {
        public frmSoundjet() {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to KeyDown in InitializeComponent; keys other than Escape are ignored.
        /// </summary>
        private void frmSoundjet_KeyDown(object sender, KeyEventArgs e) {
            switch (e.KeyCode) {
                case Keys.Escape:
                    Close();
                    break;
            }
        }
    }
}
