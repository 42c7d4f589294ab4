using System;
using SlimDX;
using SlimDX.Direct3D10;
using SlimDX.DXGI;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SoundJet {
    /// <summary>
    /// Super class for simple models.
    /// </summary>
    public abstract class SimpleModel {

        /// <summary>
        /// Amount of indices
        /// </summary>
        protected int numIndices = 0;
        /// <summary>
        /// Amount of vertices
        /// </summary>
        protected int numVerts = 0;
        /// <summary>
        /// Base scale, position and rotation
        /// </summary>
        public Matrix mInitial = Matrix.Identity;
        /// <summary>
        /// World, view and projection matrix
        /// </summary>
        public Matrix mWorld = Matrix.Identity, mView = Matrix.Identity, mProj = Matrix.Identity;
        
        /// <summary>
        /// The device and effect are shared, so models must not dispose them.
        /// </summary>
        protected Device device;
        protected Effect effect;
        /// <summary>
        /// Identifier of .obj model
        /// </summary>
        protected string uri;

        protected SlimDX.Direct3D10.Buffer vertexBuffer, indexBuffer;
        
        /// <summary>
        /// Looked up by semantic, so every name must exist in the effect file.
        /// </summary>
        protected EffectMatrixVariable svWorldViewProjection, svWorldView, svWorld,
            svPerspectiveProjection,
            svInverseView, svInverseWorldView, svInverseWorld;
        protected EffectMatrixVariable svWhiteWorldViewProjection, svWhiteWorldView, svWhiteWorld,
            svWhitePerspectiveProjection,
            svWhiteInverseView, svWhiteInverseWorldView, svWhiteInverseWorld;        
        protected EffectResourceVariable svReflectiveMap,
            svEnvMap;
        protected EffectVectorVariable svLeftTop, svRightBottom,
            svLightEnable;

        protected EffectPass effectPass;

        protected InputLayout layout;

        protected string stdTechnique;
        
        protected Texture2D envMap;
        protected ShaderResourceView envMapView;

        protected RasterizerState cullFront;
        protected RasterizerState cullBack;
        protected RasterizerState wireframe;

        /// <summary>
        /// Three entries, one for each light, sent to the shader as a vector.
        /// </summary>
        private bool[] lightEnable;

        /// <summary>
        /// Constructor for SimpleModel
        /// </summary>
        /// <param name="device">DirectX10 Device</param>
        /// <param name="effect">DirectX10 Effect</param>
        /// <param name="uri">Model name</param>
        public SimpleModel(Device device, Effect effect, string uri) {
            this.effect = effect;
            this.device = device;
            this.uri = uri;
            // Goes through the property; each array needs at least three elements or
            // SetLightConstants throws.
            LightEnable = new bool[] { true, true, true };
            DefineRasterizerStates();
            InitializeMatrices();
            GetShaderVariables();
        }

        /// <summary>
        /// Sets the Reflection texture for the object based on a environment texture.
        /// </summary>
        /// <param name="envTexture">Filename of envTexture.</param>
        public void SetReflectionTexture(String envTexture) {
            // Each call creates a new texture and view; a failure is only logged.
            try {
                this.svReflectiveMap.SetResource(new ShaderResourceView(this.device,
                    Texture2D.FromFile(this.device, "Textures/" + envTexture + ".png")));
            }
            catch (System.Exception e) {
                System.Console.WriteLine("Environment Textur nicht auffindbar: " + e.Message);
            }
        }

        /// <summary>
        /// Unbinds the input layout, vertex and index buffers.
        /// </summary>
        public void Draw() {
            // Clears the pipeline inputs so a model's buffers are not left bound for the next
            // draw.
            Device.InputAssembler.InputLayout = null;
            Device.InputAssembler.SetVertexBuffers(0, null);
            Device.InputAssembler.SetIndexBuffer(null, Format.R32G32B32A32_Float, 0);
        }

        /// <summary>
        /// Defines the wireframe, default culling and custom defined rasterizer states.
        /// </summary>
        public void DefineRasterizerStates() {
            RasterizerStateDescription wireframe_descr = new RasterizerStateDescription();
            wireframe_descr.CullMode = CullMode.None;
            wireframe_descr.FillMode = FillMode.Wireframe;
            // Wireframe does no culling so that back edges stay visible.
            wireframe = RasterizerState.FromDescription(device, wireframe_descr);

            RasterizerStateDescription back_descr = new RasterizerStateDescription();
            back_descr.CullMode = CullMode.Back;
            back_descr.FillMode = FillMode.Solid;
            cullBack = RasterizerState.FromDescription(device, back_descr);

            RasterizerStateDescription front_descr = new RasterizerStateDescription();
            front_descr.CullMode = CullMode.Front;
            front_descr.FillMode = FillMode.Solid;
            cullFront = RasterizerState.FromDescription(device, front_descr);
        }

        /// <summary>
        /// Gets the shader variables out of the effect parameter.
        /// </summary>
        private void GetShaderVariables() {
            this.svWorldViewProjection = this.effect.GetVariableBySemantic("WORLDVIEWPROJECTION").AsMatrix();
            this.svWorldView = this.effect.GetVariableBySemantic("WORLDVIEW").AsMatrix();
            this.svWorld = this.effect.GetVariableBySemantic("WORLD").AsMatrix();
            this.svPerspectiveProjection = this.effect.GetVariableBySemantic("PERSPECTIVE_PROJECTION").AsMatrix();
            this.svInverseView = this.effect.GetVariableBySemantic("INVERSE_VIEW").AsMatrix();
            this.svInverseWorldView = this.effect.GetVariableBySemantic("INVERSE_WORLDVIEW").AsMatrix();
            this.svInverseWorld = this.effect.GetVariableBySemantic("INVERSE_WORLD").AsMatrix();

            this.svWhiteWorldViewProjection = this.effect.GetVariableBySemantic("WHITE_WORLDVIEWPROJECTION").AsMatrix();
            this.svWhiteWorldView = this.effect.GetVariableBySemantic("WHITE_WORLDVIEW").AsMatrix();
            this.svWhiteWorld = this.effect.GetVariableBySemantic("WHITE_WORLD").AsMatrix();
            this.svWhitePerspectiveProjection = this.effect.GetVariableBySemantic("WHITE_PERSPECTIVE_PROJECTION").AsMatrix();
            this.svWhiteInverseView = this.effect.GetVariableBySemantic("WHITE_INVERSE_VIEW").AsMatrix();
            this.svWhiteInverseWorldView = this.effect.GetVariableBySemantic("WHITE_INVERSE_WORLDVIEW").AsMatrix();
            this.svWhiteInverseWorld = this.effect.GetVariableBySemantic("WHITE_INVERSE_WORLD").AsMatrix();

            this.svReflectiveMap = this.effect.GetVariableBySemantic("REFLECTIVEMAP").AsResource();
            this.svEnvMap = this.effect.GetVariableBySemantic("CUBEENVMAP2D").AsResource();

            this.svLeftTop = this.effect.GetVariableBySemantic("LEFTTOP").AsVector();
            this.svRightBottom = this.effect.GetVariableBySemantic("RIGHTBOTTOM").AsVector();

            this.svLightEnable = this.effect.GetVariableBySemantic("LIGHTENABLE").AsVector();
        }

        /// <summary>
        /// Initializes all model matrices with identity
        /// </summary>
        private void InitializeMatrices() {
            this.mInitial = Matrix.Identity;
            this.mWorld = Matrix.Identity;
            this.mView = Matrix.Identity;
            this.mProj = Matrix.Identity;
        }

        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Updates the position, rotation and scale of the model
        /// </summary>
        /// <param name="time">movementTime</param>
        public abstract void Update(int time);

        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Renders the Model
        /// </summary>
        /// <param name="mView">View Matrix</param>
        /// <param name="mProj">Projection Matrix</param>
        public abstract void Render(Matrix mView, Matrix mProj);
        
        /// <summary>
        /// Abstract method - implemented in inheritated classes
        /// Renders the Model
        /// </summary>
        /// <param name="mView">View Matrix</param>
        /// <param name="mProj">Projection Matrix</param>
        /// <param name="technique">Technique name</param>
        public abstract void Render(Matrix mView, Matrix mProj, String technique);

        /// <summary>
        /// Passes the light enable flags to the shader
        /// </summary>
        private void SetLightConstants() {
            // Each enabled light sets its component to 1; W is always 0.
            Vector4 temp = new Vector4(0, 0, 0, 0);
            if (this.lightEnable[0])
                temp.X = 1.0f;
            if (this.lightEnable[1])
                temp.Y = 1.0f;
            if (this.lightEnable[2])
                temp.Z = 1.0f;
            this.svLightEnable.Set(temp);
        }

        /// <summary>
        /// Binds the technique's first pass, the raster state, the lights, the input layout and
        /// both buffers; call it before each DrawIndexed.
        /// </summary>
        public void RenderPreparation(string technique) {
            this.effectPass = this.effect.GetTechniqueByName(technique).GetPassByIndex(0);
            device.Rasterizer.State = MainWindow.doWireframe ? wireframe : cullBack;
            SetLightConstants();
            VertexElement[] elements = new VertexElement[] {
                new VertexElement("POSITION", 0, Format.R32G32B32_Float, 0, 0, InputClassification.PerVertexData, 0),
                new VertexElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0, InputClassification.PerVertexData, 0),
                new VertexElement("TEXCOORD", 0, Format.R32G32_Float, 24, 0, InputClassification.PerVertexData, 0)
            };

            // A new layout is created on every call because it depends on the input signature of
            // the chosen pass.
            layout = new InputLayout(device, this.effectPass.Description.Signature, elements);

            device.InputAssembler.InputLayout = layout;
            device.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            // The stride is the size of Vertex, 32 bytes, matching the meshes the subclasses
            // write.
            device.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(this.vertexBuffer, Marshal.SizeOf(typeof(Vertex)), 0));
            // Indices are 16-bit, so a mesh can address at most 65536 vertices.
            device.InputAssembler.SetIndexBuffer(this.indexBuffer, Format.R16_UInt, 0);
        }
        
        /// <summary>
        /// Gets or sets which lights are enabled.
        /// </summary>
        public bool[] LightEnable {
            get { return lightEnable; }
            set { lightEnable = value; }
        }

        /// <summary>
        /// Gets the device of the model
        /// </summary>
        public Device Device {
            get { return device; }
        }
    }
}
