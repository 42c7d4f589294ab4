using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SlimDX;
using SlimDX.Direct3D10;
using Xunit;

namespace SoundJet.Tests
{
    /// <summary>The jobs MainWindow offers, each driven as a user would.</summary>
    public class MainWindowTests
    {
        [Fact]
        public void StartLoadsTheSceneLoopsTheMusicAndRendersFramesPrintingFps()
        {
            using (Scene scene = new Scene())
            {
                Assert.True(scene.Get<bool>("initialized"));
                // The frame loop prints its rate to the console, so output is captured here and
                // restored in finally even if Run throws.
                TextWriter console = Console.Out;
                StringWriter output = new StringWriter();
                Console.SetOut(output);
                try { scene.Run(1100); }
                finally { Console.SetOut(console); }

                // The expected form is the frame rate, then "fps @", then the back buffer's width
                // x height.
                Assert.Matches(@"^\d+fps @\d+x\d+", output.ToString());
                Assert.True(scene.SwapChain.PresentCount > 1);
                var draws = scene.Device.LastFrameDraws;
                // These are the per-technique draw counts of the last presented frame. The depth
                // and shadow passes draw three times; the light depth, skybox and motion-blur
                // finalize passes draw once.
                Assert.Equal(1, draws["depthLight"]);
                Assert.Equal(3, draws["depth"]);
                Assert.Equal(1, draws["skybox"]);
                Assert.Equal(3, draws["shadow"]);
                Assert.Equal(1, draws["finalizeMotionBlur"]);
                Assert.True(draws["heat"] > 0);
                Assert.True(scene.Get<bool>("musicLoop"));
                Assert.True(scene.Get<SlimDX.XAudio2.SourceVoice>("sourceVoice").State.SamplesPlayed > 0);
            }
        }

        [Fact]
        public void KeysWheelAndLeftDragMoveTheCamera()
        {
            using (Scene scene = new Scene())
            {
                // W and S cancel, as do A and one D, leaving one W and one D. Together with one
                // wheel notch of 120 they must add up to (-0.5, 0, -24.5).
                foreach (Keys key in new[] { Keys.W, Keys.W, Keys.A, Keys.S, Keys.D, Keys.D })
                    scene.Key(key);
                Scene.Raise(scene.Window, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
                Assert.Equal(new Vector3(-0.5f, 0, -24.5f), scene.Get<Vector3>("viewMove"));
                scene.Run();
                // Without turning, mView is the flight animation moved by viewMove.
                Matrix view = scene.Get<Matrix>("mView"), flight = scene.Get<Matrix>("mViewAnimation");
                Assert.Equal(-0.5f, view.M41 - flight.M41, 3);
                Assert.Equal(-24.5f, view.M43 - flight.M43, 3);

                // A 100-pixel horizontal left drag must yaw the view by -0.2 radians, so M11
                // becomes cos(-0.2), about 0.9801.
                scene.Drag(MouseButtons.Left, 100, 0);
                scene.Run();
                Assert.Equal((float)Math.Cos(-0.2), scene.Get<Matrix>("mView").M11, 4);
                Assert.Equal(scene.Get<Matrix>("mView"), scene.EffectValue("mView"));
            }
        }

        [Fact]
        public void RightDragTurnsTheLight()
        {
            using (Scene scene = new Scene())
            {
                Vector3 direction = scene.Get<Vector3>("lightDirection");
                scene.Drag(MouseButtons.Right, 50, 30);
                Vector3 turned = scene.Get<Vector3>("lightDirection");
                Assert.NotEqual(direction, turned);
                Assert.Equal(turned, scene.EffectValue("lightDirection"));
                Assert.Equal(scene.Get<Matrix>("mLight"), scene.EffectValue("mLight"));
                // The light's position must lie along its direction; only X is checked, to three
                // places.
                Assert.Equal(0f, Vector3.Normalize(scene.Get<Vector3>("lightPos")).X - turned.X, 3);
            }
        }

        [Fact]
        public void NumberKeysToggleWireframeMotionBlurShadowsAndHeatHaze()
        {
            using (Scene scene = new Scene())
            {
                // Each toggle stays set for the rest of the test, so every later frame runs with
                // all earlier keys applied.
                scene.Key(Keys.D2);
                scene.Run();
                Assert.Equal(1, scene.Device.LastFrameDraws["finalize"]);
                Assert.False(scene.Device.LastFrameDraws.ContainsKey("depth"));

                scene.Key(Keys.D3);
                scene.Run();
                Assert.Equal(false, scene.EffectValue("doShadowMapping"));
                Assert.False(scene.Device.LastFrameDraws.ContainsKey("depthLight"));
                Assert.Equal(3, scene.Device.LastFrameDraws["standard"]);

                scene.Key(Keys.D4);
                scene.Run();
                Assert.Equal(false, scene.EffectValue("doHeatHaze"));
                Assert.False(scene.Device.LastFrameDraws.ContainsKey("heat"));

                // In wireframe the frame has no finalize pass but does draw heat particles.
                scene.Key(Keys.D1);
                scene.Run();
                Assert.True(MainWindow.doWireframe);
                Assert.Equal(FillMode.Wireframe, scene.Device.Rasterizer.State.Description.FillMode);
                Assert.False(scene.Device.LastFrameDraws.ContainsKey("finalize"));
                Assert.True(scene.Device.LastFrameDraws.ContainsKey("heat"));
                // doWireframe is static, so it is switched back off here or it would carry into
                // the other tests.
                scene.Key(Keys.D1);
            }
        }

        [Fact]
        public void PPausesTheAnimationAndMStopsTheMusic()
        {
            using (Scene scene = new Scene())
            {
                scene.Run();
                scene.Key(Keys.P);
                Matrix jet = scene.Get<SimpleModel>("f22").MWorld;
                // Run(30) lets real time pass, and the paused jet's world matrix must not change
                // over it.
                scene.Run(30);
                Assert.Equal(jet, scene.Get<SimpleModel>("f22").MWorld);
                scene.Key(Keys.P);
                scene.Run(30);
                Assert.NotEqual(jet, scene.Get<SimpleModel>("f22").MWorld);

                var voice = scene.Get<SlimDX.XAudio2.SourceVoice>("sourceVoice");
                scene.Key(Keys.M);
                long played = voice.State.SamplesPlayed;
                // The voice plays on its own rather than through Run, so the test waits in real
                // time before comparing sample counts.
                System.Threading.Thread.Sleep(30);
                Assert.Equal(played, voice.State.SamplesPlayed);
                Assert.False(scene.Get<bool>("isSoundPlaying"));
                scene.Key(Keys.M);
                System.Threading.Thread.Sleep(30);
                Assert.True(voice.State.SamplesPlayed > played);
            }
        }

        [Fact]
        public void AltEnterFlipsFullScreenAndResizeRebuildsTargets()
        {
            using (Scene scene = new Scene())
            {
                // After a frame the back buffer is bound; the resize must unbind it and release
                // the targets it replaces.
                scene.Run();
                Texture2D shadowMap = scene.Get<Texture2D>("shadowMapTexture");
                RenderTargetView finalScene = scene.Get<RenderTargetView>("finalSceneRTView");
                // Resizing must dispose the old shadow map and final-scene target and rebuild them
                // at 800x600.
                scene.Window.Size = new System.Drawing.Size(800, 600);
                Assert.True(shadowMap.Disposed);
                Assert.True(finalScene.Disposed);
                Assert.Equal(800, scene.Get<Texture2D>("finalSceneTexture").Description.Width);
                Assert.Equal(600, scene.SwapChain.Description.ModeDescription.Height);

                // Alt+Enter goes full screen, where the targets are rebuilt at 1024x768.
                Scene.Raise(scene.Window, "OnKeyDown", new KeyEventArgs(Keys.Return | Keys.Alt));
                Assert.False(scene.SwapChain.Description.IsWindowed);
                Assert.Equal(1024, scene.Get<Texture2D>("heatHazeTexture").Description.Width);
                Assert.Equal(768, scene.Get<Texture2D>("blurMaskTexture").Description.Height);
                // The second Alt+Enter returns to a windowed swap chain, which DXGI requires
                // before a swap chain is released.
                Scene.Raise(scene.Window, "OnKeyDown", new KeyEventArgs(Keys.Return | Keys.Alt));
                Assert.True(scene.SwapChain.Description.IsWindowed);
            }
        }

        [Fact]
        public void EscapeEndsTheRenderLoopAndClosesTheProgram()
        {
            using (Scene scene = new Scene())
            {
                scene.Run();
                int frames = scene.SwapChain.PresentCount;
                scene.Key(Keys.Escape);
                // After Escape no further frame may be presented, the window must be gone and the
                // device disposed.
                scene.Run(30);
                Assert.Equal(frames, scene.SwapChain.PresentCount);
                Assert.DoesNotContain(scene.Window, Application.OpenForms.Cast<Form>());
                Assert.True(scene.Device.Disposed);
                Assert.True(scene.SwapChain.Description.IsWindowed);
                // Takes Exit's quit message off this thread's queue, for the tests that follow.
                Application.DoEvents();
            }
        }

        [Fact]
        public void BorderlessFormClosesOnEscape()
        {
            frmSoundjet form = new frmSoundjet();
            form.Show();
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            // Only Escape closes the borderless form; any other key leaves it open.
            Scene.Raise(form, "OnKeyDown", new KeyEventArgs(Keys.A));
            Assert.False(form.IsDisposed);
            Scene.Raise(form, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.True(form.IsDisposed);
        }
    }
}
