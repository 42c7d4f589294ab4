using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SlimDX;
using SlimDX.Direct3D10;
using Xunit;

namespace SoundJet.Tests
{
    /// <summary>The rules and error paths the scene rests on.</summary>
    public class SceneRulesTests
    {
        [Fact]
        public void AMissingEffectFileFailsInitialisationWithAMessage()
        {
            string message = null;
            // A Forms timer ticks on the UI thread, so it still runs while the error box is shown
            // modally.
            Timer closer = new Timer { Interval = 50 };
            closer.Tick += (s, e) =>
            {
                // The box stays open until the window's own idle handler has run a frame under it.
                MainWindow window = Application.OpenForms.OfType<MainWindow>().LastOrDefault();
                if (window == null || (float)Field(window, "frameCount") == 0) return;
                // ToList copies the forms first, because closing one changes OpenForms during the
                // loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !(f is MainWindow)).ToList())
                {
                    // Mono's message box keeps its text in a private field.
                    message = (string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    form.Close();
                }
            };
            closer.Start();
            // Deleting main.fx before the scene starts makes Direct3D initialisation fail.
            using (Scene scene = new Scene(dir => File.Delete(Path.Combine(dir, "Shaders", "main.fx"))))
            {
                closer.Stop();
                // The idle loop goes on after the box has closed.
                scene.Run();
                Assert.False(scene.Get<bool>("initialized"));
                Assert.Contains("Error while initializing Direct3D10", message);
                Assert.Contains("main.fx", message);
            }
        }

        private static object Field(object target, string name)
        {
            // GetField does not return private fields declared on a base class, so each type up
            // the chain is searched.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(target);
            }
            throw new MissingFieldException(name);
        }

        [Fact]
        public void ParticleFadesWithAgeAndRestartsAfterTwoSeconds()
        {
            Particle particle = new Particle(7);
            // At 1000 ms in, the opacity must be 0.75.
            particle.Update(1000);
            Assert.Equal(0.75f, particle.opacity, 4);
            // A further 1001 ms brings the age to 2001 ms, past two seconds, so the particle
            // restarts at age 0 and full opacity.
            particle.Update(1001);
            Assert.Equal(0f, particle.age);
            Assert.Equal(1f, particle.opacity);
        }

        [Fact]
        public void EmitterStopsSpawningAtTwoHundredAndDrawsAQuadPerParticle()
        {
            using (Scene scene = new Scene())
            {
                ParticleEmitter emitter = new ParticleEmitter(scene.Device, scene.Get<Effect>("effect"), "heatHazeHQ", new Vector3(), 1);
                System.Timers.Timer timer = (System.Timers.Timer)Field(emitter, "spawnTimer");
                // The timer is stopped so its own ticks add no particles while 199 are spawned by
                // hand. Once restarted, the 200th spawn must disable it.
                timer.Stop();
                MethodInfo spawn = typeof(ParticleEmitter).GetMethod("OnParticleTimer", BindingFlags.Instance | BindingFlags.NonPublic);
                for (int i = 0; i < 199; i++) spawn.Invoke(emitter, new object[] { null, null });
                timer.Start();
                spawn.Invoke(emitter, new object[] { null, null });
                Assert.False(timer.Enabled);

                // Every particle is 1000 ms old, so each draws with the 0.75 opacity from the
                // particle test.
                emitter.Update(1000);
                emitter.Render(Matrix.Identity, Matrix.Identity, "heat");
                // Presenting ends the frame, which is when its draw counts become readable.
                scene.SwapChain.Present(0, SlimDX.DXGI.PresentFlags.None);
                Assert.Equal(200, scene.Device.LastFrameDraws["heat"]);
                Assert.Equal(0.75f, (float)scene.EffectValue("particleOpacity"), 4);
            }
        }

        [Fact]
        public void TerrainMovesTheTileBehindTheViewerAhead()
        {
            using (Scene scene = new Scene())
            {
                SimpleModel terrain = scene.Get<SimpleModel>("terrain");
                PropertyInfo viewPos = terrain.GetType().GetProperty("ViewPos");
                // The placeholder plane is 1000 units deep.
                viewPos.SetValue(terrain, new Vector3(0, 0, -1500));
                // At z -1500 the viewer is past the first tile, which jumps ahead to 2000 while
                // the second stays put. At -2500 the second jumps to 3000 and the first stays.
                Assert.Equal(2000f, ((Matrix)Field(terrain, "m1stPlane")).M43);
                Assert.Equal(Matrix.Identity, (Matrix)Field(terrain, "m2ndPlane"));
                viewPos.SetValue(terrain, new Vector3(0, 0, -2500));
                Assert.Equal(3000f, ((Matrix)Field(terrain, "m2ndPlane")).M43);
                Assert.Equal(2000f, ((Matrix)Field(terrain, "m1stPlane")).M43);
            }
        }

        [Fact]
        public void MeshModelFillsItsBuffersFromTheObjAndMirrorsAlongX()
        {
            using (Scene scene = new Scene())
            {
                SimpleModel jet = scene.Get<SimpleModel>("f22");
                byte[] vertices = ((SlimDX.Direct3D10.Buffer)Field(jet, "vertexBuffer")).Data;
                byte[] indices = ((SlimDX.Direct3D10.Buffer)Field(jet, "indexBuffer")).Data;
                // Models/f22.obj: 3 triangles over 4 distinct vertices, the first at (-3, 0, -5).
                Assert.Equal(4 * 32, vertices.Length);
                // Each vertex takes 32 bytes, the same stride bound for drawing, and each index
                // takes 2 bytes. X sits at byte 0 of a vertex and Z at byte 8.
                Assert.Equal(9 * 2, indices.Length);
                Assert.Equal(-3f, BitConverter.ToSingle(vertices, 0));
                Assert.Equal(-5f, BitConverter.ToSingle(vertices, 8));
                // Byte 8 of the index buffer is the fifth index.
                Assert.Equal(3, BitConverter.ToInt16(indices, 8));
                // An M11 of -1 is the mirror along X.
                Assert.Equal(-1f, jet.MInitial.M11);
            }
        }

        [Fact]
        public void AMissingTextureIsReportedSkipsTheTexturesAfterItAndTheJetStillRenders()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                using (Scene scene = new Scene(dir => File.Delete(Path.Combine(dir, "Textures", "f22_normal.png"))))
                {
                    SimpleModel jet = scene.Get<SimpleModel>("f22");
                    // Loading stops at the first missing texture. The opacity map before it is
                    // kept, the normal and specular maps from there on are null, and the terrain's
                    // own textures are unaffected.
                    Assert.Contains("Textur nicht auffindbar: f22", output.ToString());
                    Assert.NotNull(Field(jet, "opacityTextureView"));
                    Assert.Null(Field(jet, "normalTextureView"));
                    Assert.Null(Field(jet, "specularTextureView"));
                    Assert.NotNull(Field(scene.Get<SimpleModel>("terrain"), "specularTextureView"));
                    // The jet is drawn last, unbinding the terrain's normal texture.
                    scene.Run();
                    Assert.True(scene.SwapChain.PresentCount > 0);
                    Assert.Null(scene.EffectValue("normalTexture"));
                }
            }
            finally { Console.SetOut(console); }
        }

        [Fact]
        public void RenderPreparationBindsTechniqueRasterStateLightsAndBuffers()
        {
            using (Scene scene = new Scene())
            {
                SimpleModel jet = scene.Get<SimpleModel>("f22");
                jet.LightEnable = new[] { true, false, true };
                jet.RenderPreparation("shadow");
                Assert.Equal("shadow", ((EffectPass)Field(jet, "effectPass")).Technique.Name);
                Assert.Equal(CullMode.Back, scene.Device.Rasterizer.State.Description.CullMode);
                // The three flags fill X, Y and Z of the effect's vector as 1 or 0, and W stays 0.
                Assert.Equal(new Vector4(1, 0, 1, 0), scene.EffectValue("lightEnable"));
                Assert.Equal(32, scene.Device.InputAssembler.VertexBuffers[0].Stride);
                Assert.Same(Field(jet, "indexBuffer"), scene.Device.InputAssembler.IndexBuffer);
                // An unknown technique name throws ArgumentException.
                Assert.Throws<ArgumentException>(() => jet.RenderPreparation("missing"));
            }
        }
    }
}
