/*
 * Draws a textured cube scaled to 1250 units around the scene. The constructor loads the opacity
 * texture and builds fixed vertex and index buffers once; each Render call sets the matrices and
 * texture, draws all 36 indices with the cullBack state, and then leaves the rasterizer on
 * cullFront.
 */
using SlimDX;
using SlimDX.Direct3D10;

namespace SoundJet {
    public class Skybox : SimpleModel {
        private Texture2D opacityTexture;
        private EffectResourceVariable svOpacityTexture;
        private ShaderResourceView opacityTextureView;

        /// <summary>
        /// Constructor for Skybox
        /// </summary>
        /// <param name="device">DirectX10 Device</param>
        /// <param name="effect">DirectX10 Effect</param>
        /// <param name="uri">Model name</param>
        public Skybox(Device device, Effect effect, string uri)
            : base(device, effect, uri) {
            this.stdTechnique = "skybox";
            // SlimDX multiplies row vectors left to right, so the unit cube is first scaled from
            // ±1 to ±1250 and then turned by -π/2 about X.
            this.mInitial = Matrix.Scaling(1250, 1250, 1250) * Matrix.RotationX(-((float)System.Math.PI) / 2);
            LoadTexture();
            DefineMesh();
        }

        /// <summary>
        /// Loads the opacity texture in memory and gives the shader variables access to it.
        /// </summary>
        private void LoadTexture() {
            //Get shader variables
            // Set opacity texture
            try {
                // Render sets svOpacityTexture without looking it up again, so the effect must
                // define opacityTexture and this lookup must succeed.
                svOpacityTexture = effect.GetVariableByName("opacityTexture").AsResource();
                // The file name is built from the model name; a uri of sky reads
                // Textures/sky_opacity.png.
                opacityTexture = Texture2D.FromFile(device,
                                                "Textures/" + this.uri + "_opacity.png");
                opacityTextureView = new ShaderResourceView(device, opacityTexture);
            }
            catch (System.Exception e) {
                System.Console.WriteLine("Textur nicht auffindbar: " + this.uri + " - " + e.Message);
            }
        }

        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Updates the position, rotation and scale of the model
        /// </summary>
        /// <param name="time">MovementTime</param>
        public override void Update(int time) {
            // The skybox has no animation of its own; calling Update throws, so callers must leave
            // it out of per-frame updates.
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Renders the Model
        /// </summary>
        /// <param name="mView">View Matrix</param>
        /// <param name="mProj">Projection Matrix</param>
        public override void Render(Matrix mView, Matrix mProj) {
            Render(mView, mProj, stdTechnique);
        }

        public override void Render(Matrix mView, Matrix mProj, string technique) {
            RenderPreparation(technique);

            //Set matrices
            this.svWorldViewProjection.SetMatrix(mInitial*this.mWorld * mView * mProj);
            // mInitial comes first so the fixed scale and turn apply before the model's own world
            // matrix and the camera.
            this.svWorldView.SetMatrix(mInitial*this.mWorld * mView);
            this.svWorld.SetMatrix(mInitial*this.mWorld);
            this.svOpacityTexture.SetResource(this.opacityTextureView);
            // cullBack is chosen only for this draw; the static MainWindow.doWireframe flag swaps
            // in the wireframe state instead.
            device.Rasterizer.State = MainWindow.doWireframe ? wireframe : cullBack;

            this.effectPass.Apply();

            this.device.DrawIndexed(this.numIndices, 0, 0);

            // After drawing, the state is set to cullFront, not back to what it was before, so the
            // next model drawn starts from front-face culling unless it sets its own.
            device.Rasterizer.State = MainWindow.doWireframe ? wireframe : cullFront;
        }

        /// <summary>
        /// Defines the mesh of a skybox.
        /// </summary>
        private void DefineMesh() {
            // 36 indices are six faces of two triangles each; 14 vertices instead of 8 because a
            // corner needs a different texture coordinate on each face it touches, and a vertex
            // carries only one.
            this.numIndices = 36;
            this.numVerts = 14;
            DataStream indexData = new DataStream(numIndices * System.Runtime.InteropServices.Marshal.SizeOf(typeof(short)), true, true);
            DataStream vertexData = new DataStream(numVerts * System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertex)), true, true);

            // Define vertices with texture coords
            vertexData.Write(new Vector3(-1, -1, -1));
            // Every vertex is written as position, normal and texture coordinate, the field order
            // of Vertex, 32 bytes each; the normals are left zero.
            vertexData.Write(new Vector3());
            // The texture is read as a grid of four columns (u in steps of 0.25) and three rows (v
            // in steps of 1/3); vertices 0 to 7 are the cube corners along the middle row.
            vertexData.Write(new Vector2(0, 2f / 3));

            vertexData.Write(new Vector3(-1, 1, -1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.25f, 2f / 3));
            
            vertexData.Write(new Vector3(1, 1, -1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.5f, 2f / 3));

            vertexData.Write(new Vector3(1, -1, -1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.75f, 2f / 3));

            vertexData.Write(new Vector3(-1, -1, 1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0, 1f / 3));

            vertexData.Write(new Vector3(-1, 1, 1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.25f, 1f / 3));

            vertexData.Write(new Vector3(1, 1, 1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.5f, 1f / 3));

            vertexData.Write(new Vector3(1, -1, 1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.75f, 1f / 3));

            // Vertices 8 and 9 repeat corners 0 and 4 with u = 1, closing the band on its right
            // edge for the y = -1 face.
            vertexData.Write(new Vector3(-1, -1, -1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(1, 2f / 3));

            vertexData.Write(new Vector3(-1, -1, 1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(1, 1f / 3));

            // Vertices 10 and 11 repeat corners 4 and 7 at v = 0 for the z = +1 face; 12 and 13
            // repeat corners 0 and 3 at v = 1 for the z = -1 face.
            vertexData.Write(new Vector3(-1, -1, 1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.25f, 0));

            vertexData.Write(new Vector3(1, -1, 1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.5f, 0));

            vertexData.Write(new Vector3(-1, -1, -1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.25f, 1));

            vertexData.Write(new Vector3(1, -1, -1));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0.5f, 1));

            //Write Indices
            indexData.Write((short)2); indexData.Write((short)1); indexData.Write((short)12);
            // Each face is two triangles sharing a diagonal: z = -1 uses 1, 2, 12 and 13, followed
            // by z = +1, x = -1, x = +1, y = +1 and y = -1.
            indexData.Write((short)12); indexData.Write((short)13); indexData.Write((short)2);
            indexData.Write((short)5); indexData.Write((short)6); indexData.Write((short)11);
            indexData.Write((short)11); indexData.Write((short)10); indexData.Write((short)5);
            // The x = -1 face spans u 0 to 0.25 and v 1/3 to 2/3 of the texture.
            indexData.Write((short)1); indexData.Write((short)5); indexData.Write((short)4);
            indexData.Write((short)4); indexData.Write((short)0); indexData.Write((short)1);
            indexData.Write((short)6); indexData.Write((short)2); indexData.Write((short)3);
            indexData.Write((short)3); indexData.Write((short)7); indexData.Write((short)6);
            indexData.Write((short)1); indexData.Write((short)2); indexData.Write((short)6);
            indexData.Write((short)6); indexData.Write((short)5); indexData.Write((short)1);
            indexData.Write((short)7); indexData.Write((short)3); indexData.Write((short)8);
            indexData.Write((short)8); indexData.Write((short)9); indexData.Write((short)7);

            // Both streams are rewound so the buffer constructors read from the first byte
            // written, not from the end.
            indexData.Position = 0;
            vertexData.Position = 0;

            BufferDescription vertexDescr = new BufferDescription();
            vertexDescr.BindFlags = BindFlags.VertexBuffer;
            vertexDescr.CpuAccessFlags = CpuAccessFlags.None;
            vertexDescr.OptionFlags = ResourceOptionFlags.None;
            vertexDescr.SizeInBytes = this.numVerts * System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertex));
            // Default usage with no CPU access fixes the contents at creation; changing the mesh
            // means building new buffers.
            vertexDescr.Usage = ResourceUsage.Default;
            this.vertexBuffer = new Buffer(device, vertexData, vertexDescr);
            vertexData.Close();
            BufferDescription indexDescr = new BufferDescription();
            indexDescr.BindFlags = BindFlags.IndexBuffer;
            indexDescr.CpuAccessFlags = CpuAccessFlags.None;
            indexDescr.OptionFlags = ResourceOptionFlags.None;
            indexDescr.SizeInBytes = this.numIndices * System.Runtime.InteropServices.Marshal.SizeOf(typeof(short));
            indexDescr.Usage = ResourceUsage.Default;
            this.indexBuffer = new Buffer(device, indexData, indexDescr);
            indexData.Close();
        }
    }
}
