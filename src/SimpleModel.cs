using System;
using SlimDX;
using SlimDX.Direct3D10;
using SlimDX.DXGI;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Buffer = SlimDX.Direct3D10.Buffer;

namespace SoundJet
{
    /// <summary>
    /// Super class for simple models.
    /// Base for everything drawn with the shared effect. The constructor runs Initialize, so the
    /// effect must already contain the "standard" technique and the matrix, light and material
    /// variables looked up here.
    /// </summary>
    public abstract class SimpleModel
    {
        /// <summary>
        /// Identifier of .obj model
        /// </summary>
        public string uri;

        // Effect
        protected string stdTechnique = "standard";

        // Transformation
        /// <summary>
        /// The device and effect are shared, so models must not dispose them.
        /// </summary>
        protected Device device;
        /// <summary>
        /// Base scale, position and rotation
        /// Model-space correction applied before mWorld in every world matrix; subclasses adjust it
        /// in their constructors.
        /// </summary>
        public Matrix mInitial = Matrix.Identity;
        /// <summary>
        /// World, view and projection matrix
        /// </summary>
        public Matrix mWorld = Matrix.Identity, mView = Matrix.Identity, mProj = Matrix.Identity;

        // Meshdata
        protected Buffer vertexBuffer;
        protected Buffer indexBuffer;
        protected InputLayout vertexLayout;
        protected Effect effect;
        protected EffectTechnique effectTechnique;
        protected EffectPass effectPass;

        /// <summary>
        /// Handles into the effect; Render sets them each draw because several models share one
        /// effect.
        /// </summary>
        protected EffectMatrixVariable svWorldViewProjection;
        protected EffectMatrixVariable svWorldView;
        protected EffectMatrixVariable svWorld;

        /// <summary>
        /// Looked up by semantic, so every name must exist in the effect file.
        /// </summary>
        protected EffectMatrixVariable svPerspectiveProjection,
            svInverseView, svInverseWorldView, svInverseWorld;
        protected EffectMatrixVariable svWhiteWorldViewProjection, svWhiteWorldView, svWhiteWorld,
            svWhitePerspectiveProjection,
            svWhiteInverseView, svWhiteInverseWorldView, svWhiteInverseWorld;        
        protected EffectResourceVariable svReflectiveMap,
            svEnvMap;
        protected EffectVectorVariable svLeftTop, svRightBottom,
            svLightEnable;

        protected InputLayout layout;

        protected Texture2D envMap;
        protected ShaderResourceView envMapView;

        // RasterizerStates
        protected RasterizerState cullFront;
        protected RasterizerState cullBack;
        protected RasterizerState wireframe;

        // Render data
        /// <summary>
        /// Amount of vertices
        /// </summary>
        protected int numVerts;
        protected int numTriangles;
        /// <summary>
        /// Amount of indices
        /// </summary>
        protected int numIndices;

        // Lightining
        protected Vector3 lightColorAmbient = new Vector3(1f, 1f, 1f);
        protected Vector3 lightColorDiffuse = new Vector3(1f, 1f, 1f);
        protected EffectVectorVariable svLightColorAmbient;
        protected EffectVectorVariable svLightColorDiffuse;

        // Material properties
        public float kA = 0.2f;
        public float kD = 0.7f;
        public float kS = 1.0f;
        public float nS = 50.0f;
        protected EffectScalarVariable svKA;
        protected EffectScalarVariable svKD;
        protected EffectScalarVariable svKS;
        protected EffectScalarVariable svNS;

        /// <summary>
        /// Three entries, one for each light, sent to the shader as a vector.
        /// </summary>
        private bool[] lightEnable;

        /// <summary>
        /// Animate the model with the specified time past since
        /// the last update. (Abstract)
        /// </summary>
        /// <param name="time">The timespan past</param>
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
        /// <param name="techniqueName">Technique name</param>
        public abstract void Render(Matrix mView, Matrix mProj, string techniqueName);

        /// <summary>
        /// Creates the model and initializes its DirectX and lighting properties.
        /// </summary>
        /// <param name="device">The D3D10 device.</param>
        /// <param name="effect">The HLSL effect.</param>
        /// <param name="uri">The name under which all relevant files are found.</param>
        public SimpleModel(Device device, Effect effect, string uri)
        {
            this.device = device;
            this.effect = effect;
            this.uri = uri;
            // Goes through the property; each array needs at least three elements or
            // SetLightConstants throws.
            LightEnable = new bool[] { true, true, true };
            DefineRasterizerStates();
            InitializeMatrices();
            GetShaderVariables();
            this.Initialize();
        }

        /// <summary>
        /// Initialize DirectX and Lightning properties.
        /// </summary>
        public virtual void Initialize()
        {
            this.InitDX();
            this.InitLight();
        }

        /// <summary>
        /// Initialize DirectX properties
        /// </summary>
        protected void InitDX()
        {
            // Pass 0 of the default technique supplies the input signature that the vertex layout
            // is validated against.
            this.effectTechnique = effect.GetTechniqueByName(this.stdTechnique);
            this.effectPass = effectTechnique.GetPassByIndex(0);

            this.svWorldViewProjection = effect.GetVariableByName("mWorldViewProj").AsMatrix();
            this.svWorldView = effect.GetVariableByName("mWorldView").AsMatrix();
            this.svWorld = effect.GetVariableByName("mWorld").AsMatrix();

            // Byte offsets must match the Vertex struct written to the vertex buffer: position at
            // 0 (12 bytes), normal at 12 (12 bytes), texcoord at 24 (8 bytes), giving a 32-byte
            // stride.
            InputElement[] elements = new[] 
            {
                new InputElement("POSITION", 0, SlimDX.DXGI.Format.R32G32B32_Float, 0, 0),
                new InputElement("NORMAL", 0, SlimDX.DXGI.Format.R32G32B32_Float, 12, 0),
                new InputElement("TEXCOORD", 0, SlimDX.DXGI.Format.R32G32_Float, 24, 0)
            };

            this.vertexLayout = new InputLayout(this.device, elements, effectPass.Description.Signature);
            // Layout and topology are set on the shared device once, here; anything else that
            // changes them must restore them before these models draw.
            this.device.InputAssembler.SetInputLayout(this.vertexLayout);
            this.device.InputAssembler.SetPrimitiveTopology(PrimitiveTopology.TriangleList);

            // One description reused for three states. Fill mode stays Solid for both cull states
            // and becomes Wireframe only for the last one.
            RasterizerStateDescription rsd = new RasterizerStateDescription();
            rsd.CullMode = CullMode.Front;
            rsd.FillMode = FillMode.Solid;
            this.cullFront = RasterizerState.FromDescription(this.device, rsd);

            rsd.CullMode = CullMode.Back;
            this.cullBack = RasterizerState.FromDescription(this.device, rsd);

            rsd.CullMode = CullMode.None;
            rsd.FillMode = FillMode.Wireframe;
            this.wireframe = RasterizerState.FromDescription(this.device, rsd);
        }

        /// <summary>
        /// Initialize lightning properties
        /// </summary>
        protected void InitLight()
        {
            this.svLightColorAmbient = effect.GetVariableByName("lightColorAmbient").AsVector();
            this.svLightColorDiffuse = effect.GetVariableByName("lightColorDiffuse").AsVector();
            this.svKA = effect.GetVariableByName("kA").AsScalar();
            this.svKD = effect.GetVariableByName("kD").AsScalar();
            this.svKS = effect.GetVariableByName("kS").AsScalar();
            this.svNS = effect.GetVariableByName("nS").AsScalar();

            // Pushed into the shared effect, so the last model constructed sets these values for
            // all models.
            svLightColorAmbient.Set(this.lightColorAmbient);
            svLightColorDiffuse.Set(this.lightColorDiffuse);
            svKA.Set(this.kA);
            svKD.Set(this.kD);
            svKS.Set(this.kS);
            svNS.Set(this.nS);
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
        /// Passes the light enable flags to the shader
        /// </summary>
        private void SetLightConstants() {
            // Each enabled light sets its component to 1; W is always 0.
            Vector4 enabled = new Vector4(0, 0, 0, 0);
            if (this.lightEnable[0])
                enabled.X = 1.0f;
            if (this.lightEnable[1])
                enabled.Y = 1.0f;
            if (this.lightEnable[2])
                enabled.Z = 1.0f;
            this.svLightEnable.Set(enabled);
        }

        /// <summary>
        /// Binds the technique's first pass, the raster state, the lights, the input layout and
        /// both buffers; call it before each DrawIndexed.
        /// </summary>
        public void RenderPreparation(string technique) {
            // Looks up the named technique and takes only its first pass; passes after pass 0
            // never run.
            this.effectTechnique = this.effect.GetTechniqueByName(technique);
            this.effectPass = this.effectTechnique.GetPassByIndex(0);
            device.Rasterizer.State = MainWindow.doWireframe ? wireframe : cullBack;
            SetLightConstants();
            InputElement[] elements = new InputElement[] {
                new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, 0, InputClassification.PerVertexData, 0),
                new InputElement("NORMAL", 0, Format.R32G32B32_Float, 12, 0, InputClassification.PerVertexData, 0),
                new InputElement("TEXCOORD", 0, Format.R32G32_Float, 24, 0, InputClassification.PerVertexData, 0)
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
        /// Gets the device of the model
        /// </summary>
        public Device Device {
            get { return device; }
        }

        /// <summary>
        /// Gets or sets which lights are enabled.
        /// </summary>
        public bool[] LightEnable {
            get { return lightEnable; }
            set { lightEnable = value; }
        }

        public Matrix MInitial
        {
            get { return mInitial; }
            set { mInitial = value; }
        }
        public Matrix MWorld
        {
            get { return mWorld; }
            set { mWorld = value; }
        }
    }
}
