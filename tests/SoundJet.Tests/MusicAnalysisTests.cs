using System;
using System.IO;
using System.Linq;
using System.Threading;
using SlimDX.XAudio2;
using Xunit;

namespace SoundJet.Tests
{
    public class MusicAnalysisTests
    {
        /// <summary>Row of the highest histogram value in the column the last frame wrote.</summary>
        private static int PeakRow(Scene scene, int channel)
        {
            float[] image = scene.Get<float[]>("histogramImage");
            int width = scene.Get<int>("imageWidth");
            // The last transform's column sits 3 * 256 columns in, plus its window offset. Each
            // pixel holds four floats, and channel picks one of them.
            int column = 3 * 256 + scene.Get<FastFourierTransform>("fft").WindowOffset;
            int peak = 0;
            // Row 0 is the starting best, and a tie keeps the lower row.
            for (int row = 1; row < 512; row++)
                if (image[(row * width + column) * 4 + channel] > image[(peak * width + column) * 4 + channel]) peak = row;
            return peak;
        }

        [Fact]
        public void EachChannelsHistogramPeaksAtItsPitch()
        {
            // 8000 Hz over 1024 samples is 7.8125 Hz a bin: 1000 Hz is bin 128, 2500 Hz bin 320.
            using (Scene scene = new Scene(dir => Scene.WriteTone(Path.Combine(dir, "Sounds", "dangerzone.wav"), 8000, 1, 1000, 2500)))
            {
                scene.Run(100);
                Assert.Equal(128, PeakRow(scene, 0));
                Assert.Equal(320, PeakRow(scene, 1));
            }
        }

        [Fact]
        public void TransformPeaksInTheSinesBinAndIsZeroOnSilence()
        {
            float[] spectrum = new float[512];
            float[] sine = new float[1100];
            // Exactly 37 cycles per 1024 samples puts all the energy in bin 37, and a unit sine
            // gives a magnitude of 1024 / 2 = 512. The transform starts at sample 50, and 50 +
            // 1024 = 1074 stays within the 1100 samples.
            for (int i = 0; i < sine.Length; i++) sine[i] = (float)Math.Sin(2 * Math.PI * 37 * i / 1024);
            new FastFourierTransform(1024, 0, spectrum, 0).Calculate(sine, 50);
            Assert.Equal(37, Array.IndexOf(spectrum, spectrum.Max()));
            Assert.Equal(512, spectrum[37], 1);

            // The same array is reused, so silence must overwrite every bin with zero.
            new FastFourierTransform(1024, 0, spectrum, 0).Calculate(new float[1024], 0);
            Assert.All(spectrum, v => Assert.Equal(0f, v));
        }

        [Fact]
        public void WindowOffsetAdvancesABlockAtATimeAndStaysInsideTheImage()
        {
            float[] spectrum = new float[512];
            // The offset counts whole 1024-sample blocks of (second argument - fourth argument),
            // wrapped at 256. So 1023 gives 0, 2048 gives 2, and 255 + 256 * 1000 blocks gives
            // 255.
            Assert.Equal(0, new FastFourierTransform(1024, 1023, spectrum, 0).WindowOffset);
            Assert.Equal(2, new FastFourierTransform(1024, 2048, spectrum, 0).WindowOffset);
            Assert.Equal(0, new FastFourierTransform(1024, 2048, spectrum, 2048).WindowOffset);
            Assert.Equal(255, new FastFourierTransform(1024, 1024L * 255 + 1024L * 256 * 1000, spectrum, 0).WindowOffset);
        }

        [Fact]
        public void EndOfTheStreamStopsRenderingUnlessTheMusicLoops()
        {
            using (Scene scene = new Scene(dir => Scene.WriteTone(Path.Combine(dir, "Sounds", "dangerzone.wav"), 8000, 0.1, 440, 440)))
            {
                SourceVoice voice = scene.Get<SourceVoice>("sourceVoice");
                Thread.Sleep(250);
                Assert.True(scene.Get<bool>("rendering"));
                // The tone lasts 0.1 s, which is 800 samples at 8000 Hz, so more than 1600 played
                // means it has looped at least twice.
                Assert.True(voice.State.SamplesPlayed > 1600);

                // Without looping, the stream ends within 150 ms and rendering stops; after that
                // neither samples nor frames advance.
                scene.Set("musicLoop", false);
                Thread.Sleep(150);
                Assert.False(scene.Get<bool>("rendering"));
                long played = voice.State.SamplesPlayed;
                int frames = scene.SwapChain.PresentCount;
                scene.Run(30);
                Assert.Equal(played, voice.State.SamplesPlayed);
                Assert.Equal(frames, scene.SwapChain.PresentCount);
            }
        }
    }
}
