using System;
using SlimDX;
using SlimDX.Direct3D10;
using System.Runtime.InteropServices;
using Buffer = SlimDX.Direct3D10.Buffer;

namespace SoundJet
{
    /// <summary>
    /// Base for everything drawn with the shared effect. The constructor runs Initialize, so the
    /// effect must already contain the "standard" technique and the matrix, light and material
    /// variables looked up here.
    /// </summary>
    public abstract class SimpleModel
    {
        public string uri;

        // Effect
        protected string stdTechnique = "standard";

        // Transformation
        protected Device device;
        /// <summary>
        /// Model-space correction applied before mWorld in every world matrix; subclasses adjust it
        /// in their constructors.
        /// </summary>
        protected Matrix mInitial = Matrix.Identity;
        protected Matrix mWorld = Matrix.Identity;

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

        // RasterizerStates
        protected RasterizerState cullFront;
        protected RasterizerState cullBack;
        protected RasterizerState wireframe;

        // Render data
        protected int numVerts;
        protected int numTriangles;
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
        /// Animate the model with the specified time past since
        /// the last update. (Abstract)
        /// </summary>
        /// <param name="time">The timespan past</param>
        public abstract void Update(int time);
        public abstract void Render(Matrix mView, Matrix mProj);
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
        /// Prepares the technique, vertex layout and index/vertex buffer for the rendering.
        /// </summary>
        /// <param name="technique">The name of the effect technique to use.</param>
        protected void RenderPreparation(string technique)
        {
            // Looks up the named technique and takes only its first pass; passes after pass 0
            // never run.
            this.effectTechnique = effect.GetTechniqueByName(technique);
            this.effectPass = effectTechnique.GetPassByIndex(0);

            // 16-bit indices, so a mesh may address at most 65536 vertices.
            this.device.InputAssembler.SetIndexBuffer(this.indexBuffer, SlimDX.DXGI.Format.R16_UInt, 0);
            // Stride is the managed size of Vertex and must equal the 32 bytes laid out in InitDX.
            this.device.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(this.vertexBuffer, Marshal.SizeOf(typeof(Vertex)), 0));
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
