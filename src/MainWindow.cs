/*
 * Runs a Direct3D 10 scene through SlimDX inside a WinForms form. OnLoad calls Initialize3D, which
 * creates the device and swap chain, calls ResizeWindow to build every size-dependent target,
 * loads the effect, caches its variables and loads the models. While the message queue is empty,
 * OnApplicationIdle loops: UpdateScene advances the animation by the elapsed ticks, and
 * RenderScene runs its passes (shadow map, motion-blur depth, offscreen scene, heat haze,
 * full-screen composite, then the jet on top) and presents. Mouse and key handlers change the
 * shared camera, light and static toggle fields. UpdateRenderSettings passes the toggles to the
 * effect and the audio.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Media;

using SlimDX;
using SlimDX.DXGI;
using SlimDX.Direct3D10;

namespace SoundJet
{
    public partial class MainWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// X/Y Size of the reduced viewport used for motion blur
        /// </summary>
        private const float REDUCED_VIEWPORT_FACTOR = 0.125f;
        /// <summary>
        /// Side length in texels of the square shadow map and its depth buffer. It does not follow
        /// the window, so each resize recreates both at 2048×2048.
        /// </summary>
        private const int SHADOW_MAP_SIZE = 2048;

        #region properties

        /// <summary>
        /// Stays null until Initialize3D runs; ResizeWindow tests it so that early OnResize calls
        /// do nothing.
        /// </summary>
        private Device device;
        private RenderTargetView renderTargetView;
        private DepthStencilView depthStencilView;
        private Effect effect;
        private Viewport viewPort;

        Texture2D backBuffer;
        Texture2DDescription depthDesc;
        Texture2D depthBuffer;

        SwapChainDescription swapChainDesc;
        SwapChain swapChain;
        Factory factory;

        /// <summary>
        /// Set true only when Initialize3D completes without an exception; UpdateScene and
        /// RenderScene do nothing while it is false.
        /// </summary>
        private Boolean initialized = false;

        /// <summary>
        /// Static toggles read each frame by RenderScene and the idle loop and flipped by keys in
        /// OnKeyDown. After doShadowMapping, doHeatHaze or doSound changes, UpdateRenderSettings
        /// must run so the effect and audio follow.
        /// </summary>
        public static Boolean doWireframe = false;
        public static Boolean doMotionBlur = true;
        public static Boolean doShadowMapping = true;
        public static Boolean doHeatHaze = true;
        public static Boolean doSound = true;
        public static Boolean doPause = false;

        /// <summary>
        /// mView is rebuilt by UpdateView; mProj is rebuilt by ResizeWindow from the form's aspect
        /// ratio. Both are passed to every Render call.
        /// </summary>
        private Matrix mView = Matrix.Identity;
        private Matrix mProj = Matrix.Identity;

        /// <summary>
        /// Handles into the shared effect, fetched once by name in Initialize3D; setting one
        /// changes the value for every technique that reads that variable.
        /// </summary>
        private EffectMatrixVariable svMProj;
        private EffectMatrixVariable svMView;
        private EffectMatrixVariable svViewProjectionPrevious;
        private EffectMatrixVariable svViewProjectionInverse;

        /// <summary>
        /// View matrix looking from the light toward lightTarget. It is used with mProjLight in the
        /// shadow pass and rebuilt each frame by UpdateScene and on each right-button drag.
        /// </summary>
        private Matrix mLight = Matrix.Identity;
        private EffectMatrixVariable svMLight;
        private EffectMatrixVariable svMProjLight;
        private EffectVectorVariable svLightDirection;


        // Heat Haze Render Texture
        Texture2DDescription heatHazeTextureDesc;
        /// <summary>
        /// Window-sized color target that only the engine particles are drawn into. It is then
        /// bound to heatHazeTexture for the composite pass.
        /// </summary>
        Texture2D heatHazeTexture;
        EffectResourceVariable svHeatHazeTexture;
        RenderTargetView heatHazeRTView;
        ShaderResourceView heatHazeView;

        // Motion Blur Depth Texture
        Texture2DDescription motionBlurDepthTextureDesc;
        /// <summary>
        /// Window-sized single-float target that receives the skybox and terrain from the "depth"
        /// technique when motion blur is on.
        /// </summary>
        Texture2D motionBlurDepthTexture;
        EffectResourceVariable svMotionBlurDepthTexture;
        RenderTargetView motionBlurDepthRTView;
        ShaderResourceView motionBlurDepthView;

        // Blur Mask Texture
        Texture2DDescription blurMaskTextureDesc;
        /// <summary>
        /// Window-sized target with one 8-bit channel, created and released with the other targets
        /// in ResizeWindow.
        /// </summary>
        Texture2D blurMaskTexture;
        EffectResourceVariable svBlurMaskTexture;
        RenderTargetView blurMaskRTView;
        ShaderResourceView blurMaskView;

        // Final Scene Texture
        Texture2DDescription finalSceneTextureDesc;
        /// <summary>
        /// Offscreen target for the skybox and terrain. The composite quad reads it through
        /// finalSceneTexture before writing to the back buffer.
        /// </summary>
        Texture2D finalSceneTexture;
        EffectResourceVariable svFinalSceneTexture;
        RenderTargetView finalSceneRTView;
        ShaderResourceView finalSceneView;

        // Bloom
        Texture2DDescription bloomTextureDesc;
        /// <summary>
        /// Window-sized color target, recreated on every resize like the other offscreen targets.
        /// </summary>
        Texture2D bloomTexture;
        EffectResourceVariable svBloomTexture;
        RenderTargetView bloomRTView;
        ShaderResourceView bloomView;
        /// <summary>
        /// Built from the form size times REDUCED_VIEWPORT_FACTOR and truncated: a 1280×720 form
        /// gives 160×90, and 1270×682 gives 158×85.
        /// </summary>
        Viewport reducedViewPort;

        // Shadow Map
        Texture2DDescription shadowMapTextureDesc;
        Texture2D shadowMapTexture;
        /// <summary>
        /// Covers the whole 2048×2048 shadow map. It is set before the shadow pass because the main
        /// viewport has the window's size.
        /// </summary>
        Viewport shadowViewPort;
        EffectResourceVariable svShadowMapTexture;
        RenderTargetView shadowMapRTView;
        ShaderResourceView shadowMapView;
        DepthStencilView shadowDepthStencilView;
        Texture2D shadowDepthBuffer;
        Texture2DDescription shadowDepthDesc;

        // Render Target Quads
        RenderTargetQuad rtDebug;
        /// <summary>
        /// Screen quads drawn with effect techniques; rtFullScene draws the composite pass into the
        /// back buffer using the technique name given to Render.
        /// </summary>
        RenderTargetQuad rtFullScene;

        /// <summary>
        /// Offset (0, -2, 15) folded into the jet's and both emitters' MInitial. UpdateView wraps
        /// the camera rotations in its inverse and itself, so the rotations pivot about this point
        /// rather than the origin.
        /// </summary>
        Matrix mInitialF22Offset = Matrix.Translation(0, -2, 15);
        /// <summary>
        /// Accumulated forward motion. Each UpdateScene multiplies in a Z translation of -140 per
        /// second, so after 2 s the total is -280 on Z.
        /// </summary>
        Matrix mViewAnimation = Matrix.Identity;
        Matrix lookAtDebug = Matrix.LookAtLH(new Vector3(0, 1000, 0), new Vector3(0, 0, 15), new Vector3(0, 1, 0));

        /// <summary>
        /// User offset from the mouse wheel and WASD keys, applied inside the view matrix after the
        /// rotations.
        /// </summary>
        private Vector3 viewMove = new Vector3();
        /// <summary>
        /// Transformed by mViewAnimation each frame and handed to the terrain as ViewPos; no input
        /// changes it.
        /// </summary>
        private Vector3 viewPos = new Vector3(0, 0, -14);
        private Vector3 viewTarget = new Vector3(0, 0, 0);
        private Vector3 upVector = new Vector3(0, 1, 0);

        /// <summary>
        /// Last frame's view-projection product. UpdateView sends it to mViewProjPrevious and then
        /// overwrites it with the current product.
        /// </summary>
        private Matrix previousViewProj = Matrix.Identity;

        /// <summary>
        /// Orthographic light volume 20 units wide and high, depth 0.1 to 20. Shadow casters
        /// outside this box around the light's view do not reach the shadow map.
        /// </summary>
        private Matrix mProjLight = Matrix.OrthoLH(20, 20, 0.1f, 20);
        /// <summary>
        /// Right-button drags rotate lightDirection and lightPos together. The direction is
        /// renormalized after every rotation.
        /// </summary>
        private Vector3 lightDirection = new Vector3(0.8760771f, 0.4713006f, -0.1018072f);
        private Vector3 lightPos = new Vector3(8.760432f, 4.713704f, -1.017442f);
        private Vector3 lightTarget = new Vector3(0, 0, 0);

        private int lastMouseX;
        private int lastMouseY;
        /// <summary>
        /// Camera yaw and pitch in radians, changed by 0.002 per pixel of left-button drag and
        /// applied at the next UpdateView.
        /// </summary>
        private float viewRotX = 0;
        private float viewRotY = 0;
        private float lightRotX = 0;
        private float lightRotY = 0;
        private Boolean isMouseDown = false;
        /// <summary>
        /// models is drawn only in the wireframe branch, with each model's default technique;
        /// shadowCastingModels is drawn in the shadow pass. Only the jet is in the second list.
        /// </summary>
        private List<SimpleModel> models = new List<SimpleModel>();
        private List<SimpleModel> shadowCastingModels = new List<SimpleModel>();

        private SimpleModel f22;
        private Terrain terrain;
        private Skybox skybox;

        private ParticleEmitter engineHeatLeft;
        private ParticleEmitter engineHeatRight;

        /// <summary>
        /// Scalar effect inputs: timeInterpolation gets elapsed seconds divided by 100, and the two
        /// flags mirror doHeatHaze and doShadowMapping.
        /// </summary>
        private EffectScalarVariable svTimeInterpolation;
        private EffectScalarVariable svDoHeatHaze;
        private EffectScalarVariable svDoShadowMapping;

        private SoundPlayer soundPlayer;

        /// <summary>
        /// Starts true because the constructor starts playback. UpdateRenderSettings compares it
        /// with doSound, so audio is stopped or started only when the two differ.
        /// </summary>
        private Boolean isSoundPlaying = true;
        /// <summary>
        /// Cleared by Escape so that the idle loop stops drawing before the application exits.
        /// </summary>
        private Boolean isGameRunning = true;
        /// <summary>
        /// TickCount of the last loop pass. The int subtraction in the loop still gives the right
        /// difference when TickCount wraps, because C# arithmetic is unchecked by default.
        /// </summary>
        private int lastTime = Environment.TickCount;
        private int lastTimeFps = Environment.TickCount;
        /// <summary>
        /// Frames drawn since lastTimeFps; printed and reset about once per second.
        /// </summary>
        private float frameCount = 0;
        
        #endregion

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Builds the form, hooks input and the idle loop, and starts looping playback. The device
        /// is created later in OnLoad, once the window handle exists.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Opaque with AllPaintingInWmPaint stops WinForms from erasing the background, so it
            // does not paint over the Direct3D output between frames.
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.Opaque, true);

            MouseMove += new MouseEventHandler(this.OnMouseMove);
            MouseDown += new MouseEventHandler(this.OnMouseDown);
            MouseUp += new MouseEventHandler(this.OnMouseUp);
            MouseWheel += new MouseEventHandler(this.OnMouseWheel);
            KeyDown += new KeyEventHandler(this.OnKeyDown);

            // The render loop runs only from this Idle handler; the form has no timer.
            Application.Idle += this.OnApplicationIdle;
            // The path is relative to the working directory, so the program must start where the
            // Sounds folder lives.
            this.soundPlayer = new SoundPlayer("Sounds/dangerzone.wav");
            this.soundPlayer.PlayLooping();
            this.InitializeSound();
        }

        /// <summary>
        /// PeekMessage with flags 0 only looks at the queue and removes nothing. It returns true
        /// when a message is waiting, so this is true only while the queue is empty, and the render
        /// loop gives control back to WinForms as soon as input arrives.
        /// </summary>
        private Boolean stillIdle
        {
            get
            {
                NativeMethods.Message msg;
                return !NativeMethods.PeekMessage(out msg, IntPtr.Zero, 0, 0, 0);
            }
        }

        #region 3d Setup

        /// <summary>
        /// Order matters here: ResizeWindow needs the device and swap chain, the effect variables
        /// must exist before UpdateRenderSettings and the matrix setters, and LoadModels and the
        /// quads need both the device and the effect. Any exception shows a message box and returns
        /// false; OnLoad ignores the result, and initialized stays false.
        /// </summary>
        private Boolean Initialize3D()
        {

            try
            {
                this.factory = new Factory();
                // IgnoreAll stops DXGI from handling Alt+Enter and other window messages itself,
                // so OnKeyDown performs the fullscreen switch.
                factory.SetWindowAssociation(this.Handle, WindowAssociationFlags.IgnoreAll);

                swapChainDesc = new SwapChainDescription();
                swapChainDesc.OutputHandle = this.Handle;
                swapChainDesc.IsWindowed = true;
                // One RGBA8 buffer with no multisampling, a 60 Hz refresh and the discard swap
                // effect; ResizeWindow later passes the same count, format and flags.
                swapChainDesc.BufferCount = 1;
                swapChainDesc.Flags = SwapChainFlags.AllowModeSwitch;
                // Uses the form's outer Width and Height, borders included, as does ResizeWindow.
                swapChainDesc.ModeDescription = new ModeDescription(this.Width, this.Height, new Rational(60, 1), Format.R8G8B8A8_UNorm);
                swapChainDesc.SampleDescription = new SampleDescription(1, 0);
                swapChainDesc.SwapEffect = SwapEffect.Discard;
                swapChainDesc.Usage = Usage.RenderTargetOutput;
                
                device = new Device(DeviceCreationFlags.None);

                swapChain = new SwapChain(factory, device, swapChainDesc);

                // Earlier OnResize calls returned because the device was null. This first call
                // creates the back-buffer view, the depth buffer, all offscreen targets, the
                // viewports and mProj.
                ResizeWindow();

                // Compiled from the file at runtime with the fx_4_0 profile; a compile failure
                // throws into the catch below.
                this.effect = Effect.FromFile(device, "Shaders/main.fx", "fx_4_0", ShaderFlags.None, EffectFlags.None, null, null);

                // Each name must match a variable declared in main.fx.
                this.svLightDirection = effect.GetVariableByName("lightDirection").AsVector();
                this.svMView = effect.GetVariableByName("mView").AsMatrix();
                this.svMProj = effect.GetVariableByName("mProj").AsMatrix();
                this.svMLight = effect.GetVariableByName("mLight").AsMatrix();
                this.svMProjLight = effect.GetVariableByName("mProjLight").AsMatrix();
                this.svShadowMapTexture = this.effect.GetVariableByName("shadowMapTexture").AsResource();
                this.svBloomTexture = this.effect.GetVariableByName("bloomTexture").AsResource();
                this.svFinalSceneTexture = this.effect.GetVariableByName("finalSceneTexture").AsResource();
                this.svHeatHazeTexture = this.effect.GetVariableByName("heatHazeTexture").AsResource();
                this.svMotionBlurDepthTexture = this.effect.GetVariableByName("motionBlurDepthTexture").AsResource();
                this.svBlurMaskTexture = this.effect.GetVariableByName("blurMaskTexture").AsResource();
                this.svViewProjectionInverse = effect.GetVariableByName("mViewProjInverse").AsMatrix();
                this.svViewProjectionPrevious = effect.GetVariableByName("mViewProjPrevious").AsMatrix();
                this.svTimeInterpolation = effect.GetVariableByName("timeInterpolation").AsScalar();
                this.svDoShadowMapping = effect.GetVariableByName("doShadowMapping").AsScalar();
                this.svDoHeatHaze = effect.GetVariableByName("doHeatHaze").AsScalar();

                // Sends the initial toggle values; it needs svDoShadowMapping and svDoHeatHaze
                // fetched just above.
                UpdateRenderSettings();

                // First light matrix, from the unanimated lightPos; UpdateScene replaces it each
                // frame.
                mLight = Matrix.LookAtLH(lightPos, lightTarget, upVector);
                svMLight.SetMatrix(mLight);
                svMProjLight.SetMatrix(mProjLight);

                svLightDirection.Set(lightDirection);
                // mProj already holds the projection that ResizeWindow computed above.
                svMProj.SetMatrix(mProj);

                LoadModels();

                rtDebug = new RenderTargetQuad(this.device, this.effect, "shadowDebug", 0.75f);
                rtFullScene = new RenderTargetQuad(this.device, this.effect, "fullScene", 2f);
                this.initialized = true;
            }
            catch (Exception exc)
            {
                // Shows both the message and the stack trace.
                MessageBox.Show("Error while initializing Direct3D10: \n" + exc.Message + "\n--------" + exc.StackTrace);
                this.initialized = false;
            }

            return this.initialized;
        }

        /// <summary>
        /// Creates the jet, terrain, both engine emitters and the skybox on the shared device and
        /// effect. The jet and emitters get the same offset, so the exhaust stays attached to the
        /// jet.
        /// </summary>
        private void LoadModels()
        {
            f22 = new SimpleModelMesh(device, effect, "f22");
            // Multiplies on the right, so the offset applies after the model's own initial
            // transform.
            f22.MInitial *= mInitialF22Offset;
            models.Add(f22);
            // The jet is the only shadow caster.
            shadowCastingModels.Add(f22);

            terrain = new Terrain(device, effect, "terrain");
            // Diffuse and specular weights for the terrain.
            terrain.kD = 0.8f;
            terrain.kS = 0.2f;
            // The terrain is in models but not in shadowCastingModels, so it never writes into the
            // shadow map.
            models.Add(terrain);

            // The two emitters sit mirrored at x = ±0.7, at the same height and depth; each gets
            // its own integer argument.
            engineHeatLeft = new ParticleEmitter(device, effect, "heatHazeHQ", new Vector3(-0.7f, 0.5f, -5.5f), 837129);
            engineHeatRight = new ParticleEmitter(device, effect, "heatHazeHQ", new Vector3(0.7f, 0.5f, -5.5f), 7491231);

            engineHeatLeft.MInitial *= mInitialF22Offset;
            engineHeatRight.MInitial *= mInitialF22Offset;

            // The skybox is in neither list; each branch of RenderScene draws it by name.
            skybox = new Skybox(device, effect, "skybox_sahara");
        }

        /// <summary>
        /// The old back-buffer view must be unbound and released before ResizeBuffers. DXGI refuses
        /// to resize while references to its buffers remain. The targets rebuilt below are released
        /// first. Does nothing until the device exists, because OnResize can fire before OnLoad.
        /// </summary>
        private void ResizeWindow()
        {
            if (device != null)
            {
                device.OutputMerger.SetTargets((RenderTargetView)null);
                if (renderTargetView != null) renderTargetView.Dispose();
                if (depthStencilView != null) depthStencilView.Dispose();
                if (depthBuffer != null) depthBuffer.Dispose();
                foreach (IDisposable target in new IDisposable[] { shadowMapRTView, shadowMapView, shadowMapTexture, shadowDepthStencilView, shadowDepthBuffer,
                    heatHazeRTView, heatHazeView, heatHazeTexture, finalSceneRTView, finalSceneView, finalSceneTexture, bloomRTView, bloomView, bloomTexture,
                    motionBlurDepthRTView, motionBlurDepthView, motionBlurDepthTexture, blurMaskRTView, blurMaskView, blurMaskTexture })
                    if (target != null) target.Dispose();


                // Format and flags repeat the swap chain description.
                swapChain.ResizeBuffers(swapChainDesc.BufferCount, this.Width, this.Height, SlimDX.DXGI.Format.R8G8B8A8_UNorm, SlimDX.DXGI.SwapChainFlags.AllowModeSwitch);
                // Buffer 0 is the only buffer, since BufferCount is 1.
                backBuffer = SlimDX.Direct3D10.Resource.FromSwapChain<Texture2D>(swapChain, 0);

                renderTargetView = new SlimDX.Direct3D10.RenderTargetView(device, backBuffer);
                // The view holds its own reference to the texture. Releasing this one leaves the
                // view as the only holder, which the next resize disposes before ResizeBuffers.
                backBuffer.Dispose();

                // D32_Float depth with no stencil, sized to the window so it can be bound together
                // with the back buffer and the window-sized offscreen targets.
                depthDesc = new Texture2DDescription();
                depthDesc.Width = this.Width;
                depthDesc.Height = this.Height;
                depthDesc.MipLevels = 1;
                depthDesc.ArraySize = 1;
                depthDesc.Format = Format.D32_Float;
                depthDesc.Usage = ResourceUsage.Default;
                depthDesc.SampleDescription = new SampleDescription(1, 0);
                depthDesc.BindFlags = BindFlags.DepthStencil;
                depthDesc.CpuAccessFlags = CpuAccessFlags.None;
                depthDesc.OptionFlags = ResourceOptionFlags.None;


                depthBuffer = new Texture2D(device, depthDesc);
                depthStencilView = new DepthStencilView(device, depthBuffer);


                //Shadow Map
                shadowMapTextureDesc = new Texture2DDescription();
                // R32_Float color target that the "depthLight" technique writes into. It is
                // bindable both as a render target and as a shader resource, so later passes can
                // sample it.
                shadowMapTextureDesc.Width = SHADOW_MAP_SIZE;
                shadowMapTextureDesc.Height = SHADOW_MAP_SIZE;
                shadowMapTextureDesc.MipLevels = 1;
                shadowMapTextureDesc.ArraySize = 1;
                shadowMapTextureDesc.Format = Format.R32_Float;
                shadowMapTextureDesc.SampleDescription = new SampleDescription(1, 0);
                shadowMapTextureDesc.Usage = ResourceUsage.Default;
                shadowMapTextureDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;

                this.shadowMapTexture = new Texture2D(this.device, shadowMapTextureDesc);
                this.shadowMapRTView = new RenderTargetView(this.device, this.shadowMapTexture);
                this.shadowMapView = new ShaderResourceView(this.device, this.shadowMapTexture);

                //Shadow Map Depth
                shadowDepthDesc = new Texture2DDescription();
                // A separate depth buffer at shadow-map size, because the window-sized depth
                // buffer cannot be bound with a 2048×2048 target.
                shadowDepthDesc.Width = SHADOW_MAP_SIZE;
                shadowDepthDesc.Height = SHADOW_MAP_SIZE;
                shadowDepthDesc.MipLevels = 1;
                shadowDepthDesc.ArraySize = 1;
                shadowDepthDesc.Format = Format.D32_Float;
                shadowDepthDesc.Usage = ResourceUsage.Default;
                shadowDepthDesc.SampleDescription = new SampleDescription(1, 0);
                shadowDepthDesc.BindFlags = BindFlags.DepthStencil;
                shadowDepthDesc.CpuAccessFlags = CpuAccessFlags.None;
                shadowDepthDesc.OptionFlags = ResourceOptionFlags.None;

                this.shadowDepthBuffer = new Texture2D(this.device, shadowDepthDesc);
                this.shadowDepthStencilView = new DepthStencilView(this.device, this.shadowDepthBuffer);

                //Heat Haze

                heatHazeTextureDesc = new Texture2DDescription();
                // RGBA8 target with the same size as the back buffer.
                heatHazeTextureDesc.Width = this.Width;
                heatHazeTextureDesc.Height = this.Height;
                heatHazeTextureDesc.MipLevels = 1;
                heatHazeTextureDesc.ArraySize = 1;
                heatHazeTextureDesc.Format = Format.R8G8B8A8_UNorm;
                heatHazeTextureDesc.SampleDescription = new SampleDescription(1, 0);
                heatHazeTextureDesc.Usage = ResourceUsage.Default;
                heatHazeTextureDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;

                this.heatHazeTexture = new Texture2D(this.device, heatHazeTextureDesc);
                this.heatHazeRTView = new RenderTargetView(this.device, this.heatHazeTexture);
                this.heatHazeView = new ShaderResourceView(this.device, this.heatHazeTexture);

                // Final Scene
                this.finalSceneTextureDesc = new Texture2DDescription();
                // The scene target uses the same format and size as the back buffer.
                this.finalSceneTextureDesc.Width = this.Width;
                this.finalSceneTextureDesc.Height = this.Height;
                this.finalSceneTextureDesc.MipLevels = 1;
                this.finalSceneTextureDesc.ArraySize = 1;
                this.finalSceneTextureDesc.Format = Format.R8G8B8A8_UNorm;
                this.finalSceneTextureDesc.SampleDescription = new SampleDescription(1, 0);
                this.finalSceneTextureDesc.Usage = ResourceUsage.Default;
                this.finalSceneTextureDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
                this.finalSceneTexture = new Texture2D(this.device, finalSceneTextureDesc);
                this.finalSceneRTView = new RenderTargetView(this.device, this.finalSceneTexture);
                this.finalSceneView = new ShaderResourceView(this.device, this.finalSceneTexture);

                //Bloom
                this.bloomTextureDesc = new Texture2DDescription();
                this.bloomTextureDesc.Width = this.Width;
                this.bloomTextureDesc.Height = this.Height;
                this.bloomTextureDesc.MipLevels = 1;
                this.bloomTextureDesc.ArraySize = 1;
                this.bloomTextureDesc.Format = Format.R8G8B8A8_UNorm;
                this.bloomTextureDesc.SampleDescription = new SampleDescription(1, 0);
                this.bloomTextureDesc.Usage = ResourceUsage.Default;
                this.bloomTextureDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
                this.bloomTexture = new Texture2D(this.device, bloomTextureDesc);
                this.bloomRTView = new RenderTargetView(this.device, this.bloomTexture);
                this.bloomView = new ShaderResourceView(this.device, this.bloomTexture);


                //Motion Blur Depth Buffer

                this.motionBlurDepthTextureDesc = new Texture2DDescription();
                // R32_Float keeps full float precision for the depth values written by the "depth"
                // technique.
                this.motionBlurDepthTextureDesc.Width = this.Width;
                this.motionBlurDepthTextureDesc.Height = this.Height;
                this.motionBlurDepthTextureDesc.MipLevels = 1;
                this.motionBlurDepthTextureDesc.ArraySize = 1;
                this.motionBlurDepthTextureDesc.Format = Format.R32_Float;
                this.motionBlurDepthTextureDesc.SampleDescription = new SampleDescription(1, 0);
                this.motionBlurDepthTextureDesc.Usage = ResourceUsage.Default;
                this.motionBlurDepthTextureDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
                this.motionBlurDepthTexture = new Texture2D(this.device, this.motionBlurDepthTextureDesc);
                this.motionBlurDepthRTView = new RenderTargetView(this.device, this.motionBlurDepthTexture);
                this.motionBlurDepthView = new ShaderResourceView(this.device, this.motionBlurDepthTexture);

                // Blur Mask Texture

                this.blurMaskTextureDesc = new Texture2DDescription();
                this.blurMaskTextureDesc.Width = Width;
                this.blurMaskTextureDesc.Height = Height;
                this.blurMaskTextureDesc.MipLevels = 1;
                this.blurMaskTextureDesc.ArraySize = 1;
                // Only one 8-bit normalized channel per texel.
                this.blurMaskTextureDesc.Format = Format.R8_UNorm;
                this.blurMaskTextureDesc.SampleDescription = new SampleDescription(1, 0);
                this.blurMaskTextureDesc.Usage = ResourceUsage.Default;
                this.blurMaskTextureDesc.BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource;
                this.blurMaskTexture = new Texture2D(this.device, this.blurMaskTextureDesc);
                this.blurMaskRTView = new RenderTargetView(this.device, this.blurMaskTexture);
                this.blurMaskView = new ShaderResourceView(this.device, this.blurMaskTexture);


                // Full-window viewport with depth range 0 to 1, used by the scene, motion-depth
                // and wireframe passes.
                viewPort = new Viewport(0, 0, this.Width, this.Height, 0.0f, 1.0f);
                this.shadowViewPort = new Viewport(0, 0, SHADOW_MAP_SIZE, SHADOW_MAP_SIZE);
                this.reducedViewPort = new Viewport(0, 0, (int)(this.Width * REDUCED_VIEWPORT_FACTOR), (int)(this.Height * REDUCED_VIEWPORT_FACTOR));

                // 60° vertical field of view (PI/3), aspect from the form's Width/Height, near
                // plane 1 and far plane 2500.
                mProj = Matrix.PerspectiveFovLH((float)(Math.PI / 3.0), (float)this.Width / this.Height, 1, 2500);
            }
        }

        /// <summary>
        /// Builds the view from right to left as applied to a point: the accumulated animation, a
        /// shift of the jet offset to the origin, yaw, pitch, the user move, then the shift back.
        /// It also sends the motion-blur matrices to the effect.
        /// </summary>
        private void UpdateView()
        {
            this.mView = mViewAnimation * Matrix.Invert(this.mInitialF22Offset) * Matrix.RotationY(this.viewRotX) * Matrix.RotationX(this.viewRotY) * Matrix.Translation(this.viewMove) * this.mInitialF22Offset;

            svMView.SetMatrix(mView);

            // A second product with the pitch rotation inverted. Its inverse times mProj goes to
            // mViewProjInverse, and the same product times mProj becomes next frame's previous
            // value.
            Matrix mViewProj = mViewAnimation * Matrix.Invert(this.mInitialF22Offset) * Matrix.RotationY(this.viewRotX) * Matrix.Invert(Matrix.RotationX(this.viewRotY)) * Matrix.Translation(this.viewMove) * this.mInitialF22Offset;
            this.svViewProjectionInverse.SetMatrix(Matrix.Invert(mViewProj * mProj));
            // Must come before the next line, or the shader would get this frame's matrix as the
            // previous one.
            this.svViewProjectionPrevious.SetMatrix(previousViewProj);
            previousViewProj = mViewProj * mProj;
        }

        /// <summary>
        /// timePast is in milliseconds. At 16 ms, time is 0.016 s, and the animation moves -2.24 on
        /// Z.
        /// </summary>
        private void UpdateScene(int timePast)
        {
            if (!initialized) return;
            float time = timePast / 1000.0f;

            this.mViewAnimation *= Matrix.Translation(0, 0, -140 * time);
            Matrix mViewAnimationInv = Matrix.Invert(mViewAnimation);
            // The jet's world is the inverse of the animation, so it moves with the camera, plus a
            // wobble of amplitude 0.2 on each axis. The wobble uses the absolute TickCount, not
            // accumulated time.
            this.f22.MWorld = mViewAnimationInv * Matrix.Translation((float)Math.Sin(Environment.TickCount / 500.0) * 0.2f, (float)Math.Cos(Environment.TickCount / 300.0) * 0.2f, (float)Math.Sin(Environment.TickCount / 600.0) * 0.2f);

            // Both emitters and the skybox use the same inverse, so the exhaust stays on the jet
            // and the sky never gets closer.
            this.engineHeatLeft.MWorld = this.f22.MWorld;
            this.engineHeatRight.MWorld = this.f22.MWorld;
            this.skybox.MWorld = mViewAnimationInv;
            this.terrain.ViewPos = Vector3.TransformCoordinate(viewPos, mViewAnimation);

            // Light does animate
            this.mLight = Matrix.LookAtLH(Vector3.TransformCoordinate(Vector3.TransformCoordinate(lightPos, mInitialF22Offset), mViewAnimationInv), Vector3.TransformCoordinate(Vector3.TransformCoordinate(lightTarget, mInitialF22Offset), mViewAnimationInv), upVector);
            svMLight.SetMatrix(mLight);

            // The emitters advance by the raw millisecond count.
            this.engineHeatLeft.Update(timePast);
            this.engineHeatRight.Update(timePast);

            // With zero elapsed ticks UpdateView is skipped, so mView and the previous-frame
            // matrix keep their values; camera changes from input appear only once time advances.
            if (timePast > 0)
                this.UpdateView();

            // For example, 16 ms gives 0.016 / 100 = 0.00016.
            this.svTimeInterpolation.Set(time / 100);

        }

        /// <summary>
        /// Draws one frame if initialized. The normal path renders into offscreen targets and
        /// composites to the back buffer; with doWireframe set, everything is drawn straight to the
        /// back buffer.
        /// </summary>
        private void RenderScene()
        {
            if (initialized)
            {

                if (!doWireframe)
                {

                    // Shadow casters are drawn with "depthLight" into the R32 target using its own
                    // depth buffer and viewport. The result is bound to shadowMapTexture for the
                    // "shadow" techniques that follow.
                    if (doShadowMapping)
                    {
                        //Shadowmap
                        device.OutputMerger.SetTargets(this.shadowDepthStencilView, this.shadowMapRTView);
                        device.ClearRenderTargetView(shadowMapRTView, new Color4(Color.Black));
                        device.ClearDepthStencilView(this.shadowDepthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
                        device.Rasterizer.SetViewports(shadowViewPort);

                        this.shadowCastingModels.ForEach(m => m.Render(mLight, mProjLight, "depthLight"));

                        this.svShadowMapTexture.SetResource(this.shadowMapView);

                    }

                    // Render depth for MotionBlur
                    if (doMotionBlur)
                    {
                        // Only the skybox and terrain go into the motion-blur depth; the jet is
                        // drawn later, after the composite.
                        device.OutputMerger.SetTargets(this.depthStencilView, this.motionBlurDepthRTView);
                        device.ClearRenderTargetView(motionBlurDepthRTView, new Color4(Color.Black));
                        device.ClearDepthStencilView(this.depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
                        device.Rasterizer.SetViewports(viewPort);

                        skybox.Render(mView, mProj, "depth");
                        terrain.Render(mView, mProj, "depth");

                        this.svMotionBlurDepthTexture.SetResource(this.motionBlurDepthView);
                    }

                    //Normal rendering
                    device.OutputMerger.SetTargets(depthStencilView, finalSceneRTView);
                    device.ClearRenderTargetView(finalSceneRTView, new Color4(0xAA8945));
                    device.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
                    device.Rasterizer.SetViewports(viewPort);

                    skybox.Render(mView, mProj, "skybox");
                    terrain.Render(mView, mProj, doShadowMapping ? "shadow" : "standard");

                    this.svFinalSceneTexture.SetResource(this.finalSceneView);

                    // Generate HeatHazeTexture

                    if (doHeatHaze)
                    {

                        // No depth buffer is bound, so the terrain does not hide the particles;
                        // the target is cleared to transparent so untouched texels hold zero.
                        device.OutputMerger.SetTargets(this.heatHazeRTView);
                        device.ClearRenderTargetView(heatHazeRTView, new Color4(Color.Transparent));

                        this.engineHeatLeft.Render(mView, mProj, "heat");
                        this.engineHeatRight.Render(mView, mProj, "heat");

                        this.svHeatHazeTexture.SetResource(this.heatHazeView);
                    }


                    // The composite writes only to the back buffer, without depth, through the
                    // full-screen quad, which reads the textures bound above.
                    device.OutputMerger.SetTargets(renderTargetView);
                    device.ClearRenderTargetView(renderTargetView, new Color4(Color.Black));

                    // The technique name selects the composite: "finalizeMotionBlur" when the
                    // depth pass ran this frame, otherwise "finalize".
                    if (doMotionBlur)
                    {
                        this.rtFullScene.Render("finalizeMotionBlur");
                    }
                    else
                    {
                        this.rtFullScene.Render("finalize");
                    }



                    // Depth is rebound and cleared, so the jet drawn next tests only against
                    // itself and is not part of the offscreen image the composite read.
                    device.OutputMerger.SetTargets(depthStencilView, renderTargetView);
                    device.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);



                    f22.Render(mView, mProj, doShadowMapping ? "shadow" : "standard");

                }
                else
                {
                    // One pass straight to the back buffer. Every model in models uses its default
                    // Render, and the emitters use "heat"; there are no offscreen targets and no
                    // composite.
                    device.OutputMerger.SetTargets(depthStencilView, renderTargetView);
                    device.ClearRenderTargetView(renderTargetView, new Color4(Color.Black));
                    device.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth, 1.0f, 0);
                    device.Rasterizer.SetViewports(viewPort);

                    skybox.Render(mView, mProj, "skybox");

                    this.models.ForEach(m => m.Render(mView, mProj));

                    this.engineHeatLeft.Render(mView, mProj, "heat");
                    this.engineHeatRight.Render(mView, mProj, "heat");
                }



                // Sync interval 0 presents without waiting for vertical blank, so the frame rate
                // is not capped.
                swapChain.Present(0, PresentFlags.None);
            }
        }

        /// <summary>
        /// doWireframe and doMotionBlur are not sent here; RenderScene reads them on the CPU. The
        /// SoundPlayer and sourceVoice are stopped or started together, and only when doSound
        /// disagrees with isSoundPlaying.
        /// </summary>
        private void UpdateRenderSettings()
        {
            this.svDoShadowMapping.Set(doShadowMapping);
            this.svDoHeatHaze.Set(doHeatHaze);

            if (!doSound && this.isSoundPlaying)
            {
                this.soundPlayer.Stop();
                this.sourceVoice.Stop();
                this.isSoundPlaying = false;
            }
            else if(doSound && !this.isSoundPlaying)
            {
                this.soundPlayer.PlayLooping();
                this.sourceVoice.Start();
                this.isSoundPlaying = true;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Loops until a message arrives or Escape clears isGameRunning. WinForms then handles the
        /// message and raises Idle again, which restarts the loop.
        /// </summary>
        private void OnApplicationIdle(object sender, EventArgs e)
        {
            while (this.stillIdle && isGameRunning == true)
            {
                int timePast = Environment.TickCount - lastTime;

                // While paused, UpdateScene is skipped, so neither the animation nor camera input
                // take effect.
                if(!doPause)
                    UpdateScene(timePast);

                // Updated even while paused, so unpausing does not produce one large timePast
                // jump.
                lastTime = Environment.TickCount;

                if (isSoundPlaying)
                    ProcessSoundFiltering();

                // RenderScene runs only when rendering is true.
                if (rendering)
                    RenderScene();

                frameCount++;

                // Counts frames over at least 1000 ms. For example, 240 frames in 1003 ms prints
                // "240fps @" with the form's size.
                if (Environment.TickCount - lastTimeFps >= 1000)
                {
                    Console.WriteLine(frameCount + "fps @" + this.Width + "x" + this.Height);
                    frameCount = 0;
                    lastTimeFps = Environment.TickCount;
                }
            }
        }

        /// <summary>
        /// The delta is the last position minus the current one, times 0.002: moving 50 px to the
        /// right gives dX = -0.1 rad. The position is updated on every move, so a drag starts from
        /// the point recorded in OnMouseDown.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Requires exactly one button. With both held, e.Button matches neither branch, and
            // only the stored position changes.
            if (isMouseDown && e.Button == MouseButtons.Right)
            {
                float dX = 0.002f * (lastMouseX - e.X);
                float dY = 0.002f * (lastMouseY - e.Y);

                lightRotX += dX;
                lightRotY += dY;

                // Rotates the light about the origin, first around Y, then around X.
                lightPos = Vector3.TransformCoordinate(lightPos, Matrix.RotationY(dX) * Matrix.RotationX(dY));

                mLight = Matrix.LookAtLH(lightPos, lightTarget, upVector);

                svMLight.SetMatrix(mLight);

                // The direction is rotated the same way as the position and then renormalized, so
                // rounding does not change its length over many drags.
                lightDirection = Vector3.Normalize(Vector3.TransformCoordinate(lightDirection, Matrix.RotationY(dX) * Matrix.RotationX(dY)));
                svLightDirection.Set(lightDirection);

            }
            else if (isMouseDown && e.Button == MouseButtons.Left)
            {
                // Only stored here; UpdateView applies it on the next frame with elapsed time.
                viewRotX += 0.002f * (lastMouseX - e.X);
                viewRotY += 0.002f * (lastMouseY - e.Y);
            }

            lastMouseX = e.X;
            lastMouseY = e.Y;
        }

        private void OnMouseWheel(object sender, MouseEventArgs e)
        {
            // Delta is usually 120 per notch, so one forward notch moves viewMove by -24 on Z, the
            // same direction as W.
            viewMove -= new Vector3(0, 0, 0.2f * e.Delta);
        }

        private void OnKeyDown(object Sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                // WASD steps the user offset by 0.5 units; W and S move along Z, A and D along X.
                case Keys.W:
                    viewMove += new Vector3(0, 0, -0.5f);
                    break;
                case Keys.S:
                    viewMove += new Vector3(0, 0, 0.5f);
                    break;
                case Keys.A:
                    viewMove += new Vector3(0.5f, 0, 0);
                    break;
                case Keys.D:
                    viewMove += new Vector3(-0.5f, 0, 0);
                    break;
                // Keys 1 to 4 and M flip a toggle and resync the effect and audio; P only flips
                // the pause flag, which the idle loop reads.
                case Keys.D1:
                    doWireframe = !doWireframe;
                    UpdateRenderSettings();
                    break;
                case Keys.D2:
                    doMotionBlur = !doMotionBlur;
                    UpdateRenderSettings();
                    break;
                case Keys.D3:
                    doShadowMapping = !doShadowMapping;
                    UpdateRenderSettings();
                    break;
                case Keys.D4:
                    doHeatHaze = !doHeatHaze;
                    UpdateRenderSettings();
                    break;
                case Keys.M:
                    doSound = !doSound;
                    UpdateRenderSettings();
                    break;
                case Keys.P:
                    doPause = !doPause;
                    break;
                // Clearing isGameRunning ends the idle loop before Exit closes the forms.
                case Keys.Escape:
                    this.isGameRunning = false;
                    Application.Exit();
                    break;
                default:
                    break;

            }

            // Return falls into the switch's default case, so Alt+Enter is handled only here.
            if (e.Alt && e.KeyCode == Keys.Return)
            {
                // Setting Width and Height raises OnResize, which already rebuilds the targets
                // once before the mode change.
                this.Width = 1024;
                this.Height = 768;

                // Passes the current IsWindowed value as the fullscreen flag, which flips the
                // state in either direction; the targets are then rebuilt for the new mode.
                swapChain.SetFullScreenState(swapChain.Description.IsWindowed, null);
                ResizeWindow();
            }
        }

        /// <summary>
        /// Records the start point so the first move of a drag measures its delta from here.
        /// </summary>
        private void OnMouseDown(object sender, MouseEventArgs e)
        {
            this.isMouseDown = true;
            lastMouseX = e.X;
            lastMouseY = e.Y;
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            this.isMouseDown = false;
        }


        /// <summary>
        /// Leaves fullscreen first, because DXGI swap chains must not be released while in
        /// fullscreen. Exceptions from disposal are written to the console.
        /// </summary>
        public void OnDispose(bool disposing)
        {
            if (disposing)
            {
                swapChain.SetFullScreenState(false, null);
                try
                {
                    if (this.shadowMapRTView != null) this.shadowMapRTView.Dispose();
                    if (this.shadowMapTexture != null) this.shadowMapTexture.Dispose();
                    if (this.shadowMapView != null) this.shadowMapView.Dispose();

                    if (this.shadowDepthBuffer != null) this.shadowDepthBuffer.Dispose();

                    if (this.motionBlurDepthRTView != null) this.motionBlurDepthRTView.Dispose();
                    if (this.motionBlurDepthTexture != null) this.motionBlurDepthTexture.Dispose();
                    if (this.motionBlurDepthView != null) this.motionBlurDepthView.Dispose();

                    if (this.heatHazeRTView != null) this.heatHazeRTView.Dispose();
                    if (this.heatHazeTexture != null) this.heatHazeTexture.Dispose();
                    if (this.heatHazeView != null) this.heatHazeView.Dispose();

                    if (this.renderTargetView != null) this.renderTargetView.Dispose();
                    if (this.depthStencilView != null) this.depthStencilView.Dispose();
                    if(this.depthBuffer != null) this.depthBuffer.Dispose();
                    if (this.swapChain != null) this.swapChain.Dispose();
                    if (this.device != null) this.device.Dispose();

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                }
            }
        }
        #endregion

        /// <summary>
        /// The base OnLoad runs first; Initialize3D needs the window handle for the swap chain and
        /// the window association.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            this.Initialize3D();
        }

        /// <summary>
        /// Each resize rebuilds the back-buffer view and all size-dependent targets; before
        /// initialization, ResizeWindow returns at once.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            ResizeWindow();
        }

        /// <summary>
        /// Releases the designer components, then the Direct3D objects through OnDispose, then the
        /// form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            OnDispose(disposing);

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: a 1264×682 client area with font-based scaling.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1264, 682);
            this.Name = "MainWindow";
            this.Text = "MainWindow";
            this.ResumeLayout(false);
        }
    }
}
