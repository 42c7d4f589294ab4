/*
 * Draws a cloud of camera-facing textured quads that share one four-vertex mesh. Each quad is
 * placed by its own Particle matrix and faded by its own opacity. A System.Timers timer adds
 * particles at random 10–99 ms delays on a pool thread until the count reaches MAX_PARTICLES or
 * more. Update and Render walk the same list under a lock on it. The constructor calls LoadTexture
 * and DefineMesh after the base constructor, because both use the device, effect and uri it
 * stores. Render binds the shared buffers through RenderPreparation and issues one indexed draw
 * per particle.
 */
using System;
using SlimDX;
using SlimDX.Direct3D10;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Timers;
using Buffer = SlimDX.Direct3D10.Buffer;

namespace SoundJet
{
    public class ParticleEmitter : SimpleModel
    {
        // Textures
        private Texture2D opacityTexture;
        private EffectResourceVariable svOpacityTexture;
        private ShaderResourceView opacityTextureView;

        List<Particle> particles = new List<Particle>();
        const int MAX_PARTICLES = 200;
        /// <summary>
        /// Used only for spawn delays; particle seeds come from randomSeed.
        /// </summary>
        Random random = new Random();
        int randomSeed;

        Timer spawnTimer = new Timer();

        EffectScalarVariable svParticleOpacity;

        public ParticleEmitter(Device device, Effect effect, string uri, Vector3 pos, int seed) : base(device, effect, uri)
        {
            // Overwrites the identity set by the base constructor; this offset sits between each
            // particle's matrix and mWorld, so particles are placed relative to pos.
            mInitial = Matrix.Translation(pos);
            randomSeed = seed;
            LoadTexture();
            DefineMesh();

            svParticleOpacity = effect.GetVariableByName("particleOpacity").AsScalar();

            // Random.Next excludes its upper bound, so the first delay is 10 to 99 ms; the timer
            // auto-resets and keeps firing until it is stopped.
            spawnTimer.Interval = random.Next(10, 100);
            spawnTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnParticleTimer);
            spawnTimer.Start();
        }

        private void LoadTexture()
        {
            try
            {
                // opacit
                this.svOpacityTexture = this.effect.GetVariableByName("opacityTexture").AsResource();
                // Looks for Textures/<uri>_opacity.png; on failure the error is only logged and
                // the view stays null.
                this.opacityTexture = Texture2D.FromFile(this.device, "Textures/" + uri + "_opacity.png");
                this.opacityTextureView = new ShaderResourceView(this.device, this.opacityTexture);
            }
            catch (Exception e)
            {
                Console.WriteLine("Textur nicht auffindbar: " + uri + " - " + e.Message);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, concurrently with Update and Render, which iterate over
        /// the same list; all three lock it.
        /// </summary>
        private void OnParticleTimer(Object source, ElapsedEventArgs args)
        {
            // The seed product wraps silently on overflow under C#'s default unchecked arithmetic.
            lock (particles) particles.Add(new Particle(randomSeed * Environment.TickCount));
            // Each tick picks a new delay; at the mean of about 54.5 ms, 200 particles take
            // roughly 11 seconds to spawn.
            spawnTimer.Interval = random.Next(10, 100);

            // Checked after adding; overlapping callbacks can pass the limit, so it stops at the limit or more.
            if (particles.Count >= MAX_PARTICLES)
            {
                spawnTimer.Stop();
            }
        }

        public override void Update(int timePast)
        {
            // timePast is handed unchanged to every particle; nothing in this class removes
            // particles, so the list keeps its final size.
            lock (particles) particles.ForEach(p => p.Update(timePast));
        }

        public override void Render(Matrix mView, Matrix mProj)
        {
            Render(mView, mProj, stdTechnique);
        }

        public override void Render(Matrix mView, Matrix mProj, string technique)
        {
            // Selects the technique, rasterizer state, input layout and this model's vertex and
            // index buffers, which all particles share.
            this.RenderPreparation(technique);
            

            svOpacityTexture.SetResource(this.opacityTextureView);

            lock (particles) particles.ForEach(p =>
            {
                // Billboarding
                mView.M11 = 1.0f;
                // mView is a by-value copy, so the caller's matrix is untouched; replacing its
                // first two rows with unit x and y drops the camera rotation from those axes while
                // the third row and translation stay.
                mView.M12 = 0.0f;
                mView.M13 = 0.0f;
                mView.M21 = 0.0f;
                mView.M22 = 1.0f;
                mView.M23 = 0.0f;

                // Row-vector order: the particle's own matrix applies first, then the emitter
                // offset mInitial, then mWorld, so pos and mWorld move the whole cloud.
                svWorldViewProjection.SetMatrix(p.mWorld * mInitial * mWorld * mView * mProj);
                svWorldView.SetMatrix(p.mWorld * mInitial * mWorld * mView);
                svWorld.SetMatrix(p.mWorld * mInitial * mWorld);
                // Opacity is set and the pass reapplied before each draw, so every quad reaches
                // the shader with its own values.
                svParticleOpacity.Set(p.opacity);

                effectPass.Apply();

                // Six indices draw the two triangles of the shared quad.
                device.DrawIndexed(this.numIndices, 0, 0);
            });
        }

        private void DefineMesh()
        {
            // A quad from -1 to 1 in x and y at z = 0, drawn as two triangles.
            this.numIndices = 6;
            this.numVerts = 4;

            // Sixteen-bit indices, matching the R16_UInt index format RenderPreparation binds.
            DataStream ibuffer = new DataStream(this.numIndices * Marshal.SizeOf(typeof(Int16)), true, true);
            DataStream vbuffer = new DataStream(this.numVerts * Marshal.SizeOf(typeof(Vertex)), true, true);

            #region fill vertex buffer

            // Each vertex is written as position, a zero normal and a texture coordinate, in the
            // order of the input layout offsets 0, 12 and 24.
            vbuffer.Write(new Vector3(-1, -1, 0));
            vbuffer.Write(new Vector3(0, 0, 0));
            // Texture v runs downward, so the bottom corner at y = -1 takes v = 1.
            vbuffer.Write(new Vector2(0, 1));

            vbuffer.Write(new Vector3(-1, 1, 0));
            vbuffer.Write(new Vector3(0, 0, 0));
            vbuffer.Write(new Vector2(0, 0));

            vbuffer.Write(new Vector3(1, 1, 0));
            vbuffer.Write(new Vector3(0, 0, 0));
            vbuffer.Write(new Vector2(1, 0));

            vbuffer.Write(new Vector3(1, -1, 0));
            vbuffer.Write(new Vector3(0, 0, 0));
            vbuffer.Write(new Vector2(1, 1));

            #endregion

            #region fill index buffer

            // Wound 0-1-2 and 2-3-0, clockwise facing the camera, so the back-face culling
            // RenderPreparation sets keeps them.
            ibuffer.Write((Int16)(0));
            ibuffer.Write((Int16)(1));
            ibuffer.Write((Int16)(2));

            ibuffer.Write((Int16)(2));
            ibuffer.Write((Int16)(3));
            ibuffer.Write((Int16)(0));

            #endregion

            // reset buffer position
            ibuffer.Position = 0;
            // SlimDX fills a buffer from the stream's current position, so both streams are
            // rewound after writing.
            vbuffer.Position = 0;

            BufferDescription bd;

            // create vertex buffer description and buffer
            bd = new BufferDescription();
            bd.BindFlags = BindFlags.VertexBuffer;
            bd.CpuAccessFlags = CpuAccessFlags.None;
            bd.OptionFlags = ResourceOptionFlags.None;
            bd.SizeInBytes = this.numVerts * Marshal.SizeOf(typeof(Vertex));
            bd.Usage = ResourceUsage.Default;
            // Default usage with no CPU access: the contents are set only here, from the stream.
            this.vertexBuffer = new Buffer(this.device, vbuffer, bd);

            vbuffer.Close();

            // create index buffer description and buffer
            bd = new BufferDescription();
            bd.BindFlags = BindFlags.IndexBuffer;
            bd.CpuAccessFlags = CpuAccessFlags.None;
            bd.OptionFlags = ResourceOptionFlags.None;
            bd.SizeInBytes = this.numIndices * Marshal.SizeOf(typeof(Int16));
            bd.Usage = ResourceUsage.Default;
            this.indexBuffer = new Buffer(this.device, ibuffer, bd);

            ibuffer.Close();
        }
    }
}
