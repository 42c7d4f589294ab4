/*
 * Turns a mesh file named after uri into GPU vertex and index buffers and draws it with opacity,
 * normal and specular textures. The constructor mirrors mInitial on x and then calls LoadMesh.
 * LoadMesh reads Models/<uri>.obj through FileMesh, writes each vertex and triangle into streams,
 * records the bounding-box size in dimensions and creates default-usage buffers. LoadTexture then
 * looks up the three texture variables and loads their files. Render calls RenderPreparation,
 * which binds those buffers, before it sets matrices and textures and draws all indices. Update
 * does nothing, so the model moves only when mWorld is changed from outside.
 */
using System;
using SlimDX.Direct3D10;
using SlimDX;
using System.Runtime.InteropServices;
using Buffer = SlimDX.Direct3D10.Buffer;

namespace SoundJet
{
    public class SimpleModelMesh : SimpleModel
    {
        protected FileMesh mesh;
        /// <summary>
        /// Extent of the untransformed vertex positions along each axis, set by LoadMesh; Terrain
        /// uses its z for tiling.
        /// </summary>
        protected Vector3 dimensions;

        // Textures
        protected Texture2D opacityTexture;
        protected EffectResourceVariable svOpacityTexture;
        protected ShaderResourceView opacityTextureView;

        protected Texture2D normalTexture;
        protected EffectResourceVariable svNormalTexture;
        protected ShaderResourceView normalTextureView;

        protected Texture2D specularTexture;
        protected EffectResourceVariable svSpecularTexture;
        protected ShaderResourceView specularTextureView;

        public SimpleModelMesh(Device device, Effect effect, string uri) : base(device, effect, uri)
        {
            // Negating column 0 of the identity turns M11 into -1, mirroring x: a vertex at (2, 3,
            // 4) ends up at (-2, 3, 4). The base constructor has already run, so this change
            // survives.
            this.mInitial.set_Columns(0, this.mInitial.get_Columns(0) * -1.0f);

            // Mesh first, textures second; FileMesh throws an IOException when loading fails,
            // which aborts construction before any texture is read.
            this.LoadMesh();
            this.LoadTexture();
        }

        /// <summary>
        /// Static model: nothing is animated and time is ignored.
        /// </summary>
        public override void Update(int time)
        {
        }

        public override void Render(Matrix mView, Matrix mProj)
        {
            // Virtual dispatch, so a subclass that overrides only the three-argument Render is
            // used here too.
            this.Render(mView, mProj, stdTechnique);
        }

        public override void Render(Matrix mView, Matrix mProj, string technique)
        {
            this.RenderPreparation(technique);

            // set matrices and textures
            this.svWorldViewProjection.SetMatrix(mInitial * mWorld * mView * mProj);
            this.svWorldView.SetMatrix(mInitial * mWorld * mView);
            this.svWorld.SetMatrix(mInitial * mWorld);

            // If LoadTexture failed partway, the remaining views are null, which unbinds those
            // textures.
            this.svOpacityTexture.SetResource(this.opacityTextureView);
            this.svNormalTexture.SetResource(this.normalTextureView);
            this.svSpecularTexture.SetResource(this.specularTextureView);

            // apply pass and draw mesh
            this.effectPass.Apply();
            // numIndices is three per triangle from LoadMesh, so one call draws the whole mesh.
            this.device.DrawIndexed(this.numIndices, 0, 0);
        }

        /// <summary>
        /// Load .obj file via the FileMesh obj importer.
        /// </summary>
        private void LoadMesh()
        {
            Console.WriteLine("Loading Mesh ...");

            // import mesh
            this.mesh = new FileMesh("Models/" + uri + ".obj");

            // init dimension vector
            this.numVerts = mesh.Vertices.Length;
            this.numTriangles = mesh.Triangles.Length;
            // Each triangle contributes three indices: 100 triangles give 300.
            this.numIndices = numTriangles * 3;

            // create two buffers for indices and vertices
            DataStream ibuffer = new DataStream(this.numIndices * Marshal.SizeOf(typeof(Int16)), true, true);
            DataStream vbuffer = new DataStream(this.numVerts * Marshal.SizeOf(typeof(Vertex)), true, true);

            // prepare dimension calculation
            Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            // Extents start at the opposite float limits so the first vertex sets both; with no
            // vertices they stay there and dimensions becomes negative infinity.
            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);

            // fill vertex buffer
            foreach (Vertex v in mesh.Vertices)
            {
                vbuffer.Write(v.Position);
                vbuffer.Write(v.Normal);
                // Field order position, normal, texture coordinate must match the input layout at
                // byte offsets 0, 12 and 24.
                vbuffer.Write(v.TexCoord);

                if (v.Position.X > max.X)
                    max.X = v.Position.X;

                if (v.Position.Y > max.Y)
                    max.Y = v.Position.Y;

                if (v.Position.Z > max.Z)
                    max.Z = v.Position.Z;

                if (v.Position.X < min.X)
                    min.X = v.Position.X;

                if (v.Position.Y < min.Y)
                    min.Y = v.Position.Y;

                if (v.Position.Z < min.Z)
                    min.Z = v.Position.Z;
            }

            // set mesh's dimensions
            this.dimensions = max - min;

            // fill index buffer
            foreach (FileMesh.ObjTriangle triangle in mesh.Triangles)
            {
                // Only the low 16 bits of each index are kept and the buffer is read as R16_UInt,
                // so meshes must use fewer than 65,536 vertices.
                ibuffer.Write((short)triangle.Index0);
                ibuffer.Write((short)triangle.Index1);
                ibuffer.Write((short)triangle.Index2);
            }

            // reset buffer position
            ibuffer.Position = 0;
            // Rewound so buffer creation reads from the first byte, not from the end where writing
            // stopped.
            vbuffer.Position = 0;

            BufferDescription bd;

            // create vertex buffer description and buffer
            bd = new BufferDescription();
            bd.BindFlags = BindFlags.VertexBuffer;
            bd.CpuAccessFlags = CpuAccessFlags.None;
            bd.OptionFlags = ResourceOptionFlags.None;
            bd.SizeInBytes = this.numVerts * Marshal.SizeOf(typeof(Vertex));
            bd.Usage = ResourceUsage.Default;
            // The size is computed the same way as the stream's, so the whole stream is consumed.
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

        /// <summary>
        /// Load opacity, normal and specular textures.
        /// </summary>
        private void LoadTexture()
        {
            // All textures share one try block, so a missing file skips the remaining textures
            // too. The error is only logged; the shader variables are fetched first, so Render
            // still runs.
            try
            {
                this.svOpacityTexture = this.effect.GetVariableByName("opacityTexture").AsResource();
                this.svNormalTexture = this.effect.GetVariableByName("normalTexture").AsResource();
                this.svSpecularTexture = this.effect.GetVariableByName("specularTexture").AsResource();

                // opacit
                this.opacityTexture = Texture2D.FromFile(this.device, "Textures/" + uri + "_opacity.png");
                this.opacityTextureView = new ShaderResourceView(this.device, this.opacityTexture);

                // normal
                this.normalTexture = Texture2D.FromFile(this.device, "Textures/" + uri + "_normal.png");
                this.normalTextureView = new ShaderResourceView(this.device, this.normalTexture);

                // specular
                this.specularTexture = Texture2D.FromFile(this.device, "Textures/" + uri + "_specular.png");
                this.specularTextureView = new ShaderResourceView(this.device, this.specularTexture);
            }
            catch (Exception e)
            {
                Console.WriteLine("Textur nicht auffindbar: " + uri + " - " + e.Message);
            }
        }
    }
}
