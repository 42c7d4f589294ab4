// Stand-in for SlimDX.Direct3D10: a device that draws nothing. It keeps what it is given and
// counts the draws of each frame by technique, so that the passes can be checked.
using System;
using System.Collections.Generic;
using System.Drawing;
using SlimDX.DXGI;

namespace SlimDX.Direct3D10
{
    public enum DeviceCreationFlags { None }
    public enum ResourceUsage { Default, Immutable, Dynamic, Staging }
    [Flags] public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ShaderResource = 8, RenderTarget = 0x20, DepthStencil = 0x40 }
    [Flags] public enum CpuAccessFlags { None = 0 }
    [Flags] public enum ResourceOptionFlags { None = 0 }
    public enum CullMode { None = 1, Front = 2, Back = 3 }
    public enum FillMode { Wireframe = 2, Solid = 3 }
    public enum PrimitiveTopology { Undefined, TriangleList = 4 }
    [Flags] public enum DepthStencilClearFlags { Depth = 1, Stencil = 2 }
    public enum InputClassification { PerVertexData, PerInstanceData }

    /// <summary>Base of everything the device creates; Dispose only marks it released.</summary>
    public abstract class ComObject : IDisposable
    {
        public bool Disposed { get; private set; }
        /// <summary>
        /// Only sets the flag; nothing is released.
        /// </summary>
        public void Dispose() { Disposed = true; }
    }

    public class Device : ComObject
    {
        private Dictionary<string, int> drawsThisFrame = new Dictionary<string, int>();

        public InputAssemblerWrapper InputAssembler { get; private set; }
        public RasterizerWrapper Rasterizer { get; private set; }
        public OutputMergerWrapper OutputMerger { get; private set; }
        /// <summary>The pass that EffectPass.Apply bound last.</summary>
        public EffectPass AppliedPass { get; internal set; }
        /// <summary>Indexed draws of the last presented frame, by technique name.</summary>
        public Dictionary<string, int> LastFrameDraws { get; private set; }

        public Device(DeviceCreationFlags flags)
        {
            InputAssembler = new InputAssemblerWrapper();
            Rasterizer = new RasterizerWrapper();
            OutputMerger = new OutputMergerWrapper();
            LastFrameDraws = new Dictionary<string, int>();
        }

        /// <summary>
        /// Both clears are empty, since no target holds pixels here.
        /// </summary>
        public void ClearRenderTargetView(RenderTargetView view, Color4 color) { }
        public void ClearDepthStencilView(DepthStencilView view, DepthStencilClearFlags flags, float depth, byte stencil) { }

        public void DrawIndexed(int indexCount, int startIndex, int baseVertex)
        {
            // Draws nothing: each call only adds one to the count for the technique of the last
            // applied pass, keyed by the empty string when none was applied.
            string technique = AppliedPass == null ? "" : AppliedPass.Technique.Name;
            int count;
            drawsThisFrame.TryGetValue(technique, out count);
            drawsThisFrame[technique] = count + 1;
        }

        internal void EndFrame()
        {
            LastFrameDraws = drawsThisFrame;
            drawsThisFrame = new Dictionary<string, int>();
        }
    }

    public class InputAssemblerWrapper
    {
        public InputLayout InputLayout { get; set; }
        public PrimitiveTopology PrimitiveTopology { get; set; }
        public VertexBufferBinding[] VertexBuffers { get; private set; }
        public Buffer IndexBuffer { get; private set; }

        public void SetInputLayout(InputLayout layout) { InputLayout = layout; }
        public void SetPrimitiveTopology(PrimitiveTopology topology) { PrimitiveTopology = topology; }
        /// <summary>
        /// firstSlot is ignored and the array replaces every binding, while Direct3D sets only the
        /// slots from firstSlot on and keeps the others.
        /// </summary>
        public void SetVertexBuffers(int firstSlot, params VertexBufferBinding[] bindings) { VertexBuffers = bindings; }
        public void SetIndexBuffer(Buffer buffer, Format format, int offset) { IndexBuffer = buffer; }
    }

    public class RasterizerWrapper
    {
        public RasterizerState State { get; set; }
        public Viewport[] Viewports { get; private set; }
        public void SetViewports(params Viewport[] viewports) { Viewports = viewports; }
    }

    public class OutputMergerWrapper
    {
        public DepthStencilView DepthStencil { get; private set; }
        public RenderTargetView[] RenderTargets { get; private set; }
        public void SetTargets(params RenderTargetView[] views) { SetTargets(null, views); }
        public void SetTargets(DepthStencilView depth, params RenderTargetView[] views) { DepthStencil = depth; RenderTargets = views; }
    }

    public struct Viewport
    {
        public int X, Y, Width, Height;
        public float MinZ, MaxZ;
        public Viewport(int x, int y, int width, int height) : this(x, y, width, height, 0, 1) { }
        public Viewport(int x, int y, int width, int height, float minZ, float maxZ)
        {
            X = x; Y = y; Width = width; Height = height; MinZ = minZ; MaxZ = maxZ;
        }
    }

    public struct BufferDescription
    {
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
        public int SizeInBytes;
        public ResourceUsage Usage;
    }

    public struct Texture2DDescription
    {
        public int Width, Height, MipLevels, ArraySize;
        public Format Format;
        public ResourceUsage Usage;
        public SampleDescription SampleDescription;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public abstract class Resource : ComObject
    {
        /// <summary>The back buffer of the swap chain, at its current size.</summary>
        public static T FromSwapChain<T>(SwapChain swapChain, int index) where T : Resource
        {
            ModeDescription mode = swapChain.Description.ModeDescription;
            // index is ignored and a new Texture2D is made on each call, whereas Direct3D hands
            // out the same back buffer; only the newest one is checked by ResizeBuffers.
            swapChain.BackBuffer = new Texture2D(swapChain.Device, new Texture2DDescription
            {
                Width = mode.Width, Height = mode.Height, MipLevels = 1, ArraySize = 1, Format = mode.Format,
                SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.RenderTarget
            });
            return (T)(Resource)swapChain.BackBuffer;
        }
    }

    /// <summary>Keeps a copy of the bytes it was created from.</summary>
    public class Buffer : Resource
    {
        public BufferDescription Description { get; private set; }
        public byte[] Data { get; private set; }

        public Buffer(Device device, DataStream data, BufferDescription description)
        {
            Description = description;
            Data = new byte[description.SizeInBytes];
            data.Read(Data, 0, Data.Length);
        }
    }

    public class Texture2D : Resource
    {
        public Texture2DDescription Description { get; private set; }

        public Texture2D(Device device, Texture2DDescription description) { Description = description; }

        /// <summary>Reads the image file for its size; a missing or unreadable file throws.</summary>
        public static Texture2D FromFile(Device device, string fileName)
        {
            // Only the size is read: no pixels are loaded, and the description claims one mip
            // level and R8G8B8A8_UNorm whatever the file holds, unlike D3DX, which loads the
            // image.
            using (Image image = Image.FromFile(fileName))
                return new Texture2D(device, new Texture2DDescription
                {
                    Width = image.Width, Height = image.Height, MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource
                });
        }
    }

    public class RenderTargetView : ComObject
    {
        public Resource Resource { get; private set; }
        /// <summary>
        /// This view and the two others never check that the resource was created with the matching
        /// bind flag, which Direct3D requires.
        /// </summary>
        public RenderTargetView(Device device, Resource resource) { Resource = resource; }
    }

    public class DepthStencilView : ComObject
    {
        public Resource Resource { get; private set; }
        public DepthStencilView(Device device, Resource resource) { Resource = resource; }
    }

    public class ShaderResourceView : ComObject
    {
        public Resource Resource { get; private set; }
        public ShaderResourceView(Device device, Resource resource) { Resource = resource; }
    }

    public struct RasterizerStateDescription
    {
        public CullMode CullMode;
        public FillMode FillMode;
    }

    public class RasterizerState : ComObject
    {
        public RasterizerStateDescription Description { get; private set; }
        public static RasterizerState FromDescription(Device device, RasterizerStateDescription description)
        {
            return new RasterizerState { Description = description };
        }
    }

    public struct InputElement
    {
        public string SemanticName;
        public int SemanticIndex, AlignedByteOffset, Slot, InstanceDataStepRate;
        public Format Format;
        public InputClassification Classification;
        public InputElement(string name, int index, Format format, int offset, int slot)
            : this(name, index, format, offset, slot, InputClassification.PerVertexData, 0) { }
        public InputElement(string name, int index, Format format, int offset, int slot, InputClassification classification, int stepRate)
        {
            SemanticName = name; SemanticIndex = index; Format = format; AlignedByteOffset = offset; Slot = slot;
            Classification = classification; InstanceDataStepRate = stepRate;
        }
    }

    /// <summary>The vertex input signature of an effect pass.</summary>
    public class ShaderSignature { }

    public class InputLayout : ComObject
    {
        public InputElement[] Elements { get; private set; }
        /// <summary>
        /// The elements are not checked against the signature, whereas Direct3D fails to create a
        /// layout that does not match it.
        /// </summary>
        public InputLayout(Device device, InputElement[] elements, ShaderSignature signature) { Elements = elements; }
        public InputLayout(Device device, ShaderSignature signature, InputElement[] elements) : this(device, elements, signature) { }
    }

    public struct VertexBufferBinding
    {
        public Buffer Buffer;
        public int Stride, Offset;
        public VertexBufferBinding(Buffer buffer, int stride, int offset) { Buffer = buffer; Stride = stride; Offset = offset; }
    }
}
