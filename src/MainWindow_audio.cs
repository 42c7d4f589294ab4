/*
 * Plays a looping wave file through XAudio2 and turns the current output into columns of three
 * float images. InitializeSound must run first: it creates the voice and the buffers that
 * ProcessSoundFiltering reads and writes on each call, and voice_StreamEnd stops playback only
 * once musicLoop is cleared.
 */
using System;
using System.Windows.Forms;
using SlimDX.Multimedia;
using SlimDX.XAudio2;
using SlimDX.Direct3D10;
using SlimDX;

namespace SoundJet {
    public partial class MainWindow : Form {
        /// <summary>
        /// Sets up XAudio2 beside the SoundPlayer: the mastering voice, the music in sourceVoice
        /// (looping like the SoundPlayer) and the analysis images.
        /// </summary>
        private void InitializeSound() {
            this.xAudio = new XAudio2();
            new MasteringVoice(this.xAudio);
            WaveStream wave = new WaveStream("Sounds/dangerzone.wav");
            this.sourceVoice = new SourceVoice(this.xAudio, wave.Format);
            // The whole file is submitted as one buffer and replayed without end through
            // LoopInfinite.
            this.sourceVoice.SubmitSourceBuffer(new AudioBuffer { AudioData = wave, AudioBytes = (int)wave.Length, LoopCount = XAudio2.LoopInfinite });
            this.sourceVoice.StreamEnd += voice_StreamEnd;
            this.sourceVoice.Start();

            this.fftBuffer = new float[this.fftSize / 2];
            this.power = this.fftSize / 2;
            // Each image holds four floats per texel, 1024 × 512 × 4 = 2,097,152 floats; channel i
            // of a texel is written at offset i.
            this.histogramImage = new float[this.imageWidth * this.imageHeight * 4];
            this.targetImage = new float[this.imageWidth * this.imageHeight * 4];
            this.intensityImage = new float[this.imageWidth * this.imageHeight * 4];
        }

        /// <summary>
        /// Stops playback at the end of the stream unless the music loops.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void voice_StreamEnd(object sender, ContextEventArgs e) {
            if (!musicLoop) {
                rendering = false;
                sourceVoice.Stop();
            }
        }

        /// <summary>
        /// Analyses the current audio output and updates the histogram, target and intensity images.
        /// </summary>
        private void ProcessSoundFiltering() {
            // Asks for the matrix from the source voice's channels to two destination channels;
            // entries 0 and 1 feed the two passes of the loop below.
            DSPResult dspResult = this.sourceVoice.GetOutputMatrix(this.xAudio.Voices[0], sourceVoice.Format.Channels, 2);
            this.fft = new FastFourierTransform(this.fftSize, this.sourceVoice.State.SamplesPlayed, this.fftBuffer, this.previousFrame);
            int tileOffset = fft.WindowSize / 2;
            // For a WindowSize of 512, tileOffset is 256 and tilePosition is ceil(1024 / 256) - 1
            // = 3, so the column written is 768 + WindowOffset.
            int tilePosition = (int)Math.Ceiling((double)this.imageWidth / tileOffset) - 1;
            for (int i = 0; i < 2; ++i) {
                fft.Calculate(dspResult.OutputMatrix[i], 0);

                //Frequency texture
                this.histogramImage[(tilePosition * tileOffset + fft.WindowOffset) * 4 + i] = this.imageHeight - fft.WindowOffset - 1;
                for (int j = 0; j < fft.WindowSize; ++j) {
                    // Row j scales bin j by (j + 1) / 8 and by 512 * 200 / 512 = 200, then clamps
                    // to 0..255; bin 7 with value 1 gives 200, and values above 1.275 reach 255. j
                    // must stay below the 512 entries of fftBuffer.
                    this.histogramImage[j * imageWidth * 4 + (tilePosition * tileOffset + fft.WindowOffset) * 4 + i]
                        = Math.Max(Math.Min(fftBuffer[j] * ((j + 1) / 8.0f) * imageHeight * 200 / this.power, 255), 0);
                }
                //Target texture
                int intensityTileSize = (int)Math.Ceiling((double)this.imageWidth / (fftSize / 2));
                // intensityTileSize is ceil(1024 / 512) = 2, so only j = 0 and j = 1 are tested.
                for (int j = 0; j < intensityTileSize; ++j) {
                    if (j == (tilePosition / 4) || j == ((int)Math.Ceiling((double)this.imageWidth / intensityTileSize) - 1)) {
                        targetImage[j * imageHeight * 4 + i] = ((j == (tilePosition / 4)) ? fft.WindowOffset : this.imageHeight - 1) % (this.imageHeight/4);
                        intensityImage[j * imageHeight * 4 + i] = 0;
                        // The sum is reset to zero first, so each call stores the total of this
                        // window's fftBuffer values instead of adding to the last one.
                        for (int k = 0; k < fft.WindowSize; ++k) {
                            intensityImage[j * imageHeight * 4 + i] += this.fftBuffer[k];
                        }
                    }
                }
            }
        }
    }
}
