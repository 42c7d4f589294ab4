using System;
using SlimDX;
using SlimDX.Direct3D10;

namespace SoundJet {
    /// <summary>
    /// Screen-space quad showing a texture in a corner, drawn with its own Render overloads and not
    /// the matrix-based ones.
    /// </summary>
    public class RenderTargetQuad : SimpleModel {
        private EffectResourceVariable svOpacityTexture;
        private ShaderResourceView opacityTextureView;
        private float size;
        
        /// <summary>
        /// Constructor for RenderTargetQuad
        /// </summary>
        /// <param name="device">DirectX10 Device</param>
        /// <param name="effect">DirectX10 Effect</param>
        /// <param name="uri">Model name</param>
        /// <param name="size">Size on screen</param>
        public RenderTargetQuad(Device device, Effect effect, string uri, float size)
            : base(device, effect, uri) {
            // Size is stored before DefineMesh because the vertex positions depend on it.
            this.stdTechnique = "rendertarget";
            this.size = size;
            DefineMesh();
        }

        /// <summary>
        /// Sets a SlimDX Texture2D as the quads texture.
        /// </summary>
        /// <param name="texture">SlimDX Texture2D</param>
        public void SetTexture(Texture2D texture) {
            //Get shader variables
            // Set opacity texture
            try {
                svOpacityTexture = effect.GetVariableByName("opacityTexture").AsResource();
                if (opacityTextureView != null) opacityTextureView.Dispose();
                opacityTextureView = new ShaderResourceView(device, texture);
            }
            catch (Exception e) {
                Console.WriteLine("Textur nicht auffindbar: " + e.Message);
            }
        }

        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Updates the position, rotation and scale of the model
        /// </summary>
        /// <param name="time">MovementTime</param>
        public override void Update(int time) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Renders the Model
        /// </summary>
        /// <param name="mView">View Matrix</param>
        /// <param name="mProj">Projection Matrix</param>
        public override void Render(Matrix mView, Matrix mProj) {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Renders the Model
        /// </summary>
        /// <param name="mView">View Matrix</param>
        /// <param name="mProj">Projection Matrix</param>
        /// <param name="techniqueName">Technique name</param>
        public override void Render(Matrix mView, Matrix mProj, string techniqueName) {
            throw new System.NotImplementedException();
        }

        public void Render() {
            Render(this.stdTechnique);
        }

        /// <summary>
        /// No matrices are set here, so the vertex positions go straight to the screen in clip
        /// space.
        /// </summary>
        public void Render(String technique) {
            RenderPreparation(technique);
            if (this.opacityTextureView != null)
                svOpacityTexture.SetResource(this.opacityTextureView);
            this.effectPass.Apply();
            this.device.DrawIndexed(this.numIndices, 0, 0);
        }

        /// <summary>
        /// Defines the mesh of a screenfilling quad.
        /// </summary>
        private void DefineMesh() {
            this.numIndices = 6;
            this.numVerts = 4;
            DataStream indexData = new DataStream(numIndices * System.Runtime.InteropServices.Marshal.SizeOf(typeof(short)), true, true);
            DataStream vertexData = new DataStream(numVerts * System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertex)), true, true);

            // Define vertices with texture coords
            vertexData.Write(new Vector3(1-size, 1-size, 0));
            vertexData.Write(new Vector3());
            // v is flipped relative to y, so texture row 0 appears at the top of the quad.
            vertexData.Write(new Vector2(0, 1));

            vertexData.Write(new Vector3(1-size, 1, 0));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(0, 0));

            vertexData.Write(new Vector3(1, 1, 0));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(1, 0));

            vertexData.Write(new Vector3(1, 1-size, 0));
            vertexData.Write(new Vector3());
            vertexData.Write(new Vector2(1, 1));

            //Write Indices, clockwise on screen, so the back-face culling RenderPreparation sets keeps them
            indexData.Write((short)0); indexData.Write((short)1); indexData.Write((short)2);
            indexData.Write((short)2); indexData.Write((short)3); indexData.Write((short)0);
            indexData.Position = 0;
            vertexData.Position = 0;

            BufferDescription vertexDescr = new BufferDescription();
            vertexDescr.BindFlags = BindFlags.VertexBuffer;
            vertexDescr.CpuAccessFlags = CpuAccessFlags.None;
            vertexDescr.OptionFlags = ResourceOptionFlags.None;
            vertexDescr.SizeInBytes = this.numVerts * System.Runtime.InteropServices.Marshal.SizeOf(typeof(Vertex));
            vertexDescr.Usage = ResourceUsage.Default;
            this.vertexBuffer = new SlimDX.Direct3D10.Buffer(device, vertexData, vertexDescr);
            vertexData.Close();
            BufferDescription indexDescr = new BufferDescription();
            indexDescr.BindFlags = BindFlags.IndexBuffer;
            indexDescr.CpuAccessFlags = CpuAccessFlags.None;
            indexDescr.OptionFlags = ResourceOptionFlags.None;
            indexDescr.SizeInBytes = this.numIndices * System.Runtime.InteropServices.Marshal.SizeOf(typeof(short));
            indexDescr.Usage = ResourceUsage.Default;
            this.indexBuffer = new SlimDX.Direct3D10.Buffer(device, indexData, indexDescr);
            indexData.Close();
        }
    }
}
