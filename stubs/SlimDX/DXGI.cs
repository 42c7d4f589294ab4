// Stand-in for SlimDX.DXGI: no display adapter here, so it presents nothing and keeps what it is given.
using System;

namespace SlimDX.DXGI
{
    public enum Format { Unknown, R8G8B8A8_UNorm, D32_Float, R32_Float, R8_UNorm, R32G32B32_Float, R32G32_Float, R16_UInt, R32G32B32A32_Float }
    [Flags] public enum SwapChainFlags { None = 0, AllowModeSwitch = 2 }
    [Flags] public enum WindowAssociationFlags { None = 0, IgnoreAll = 1 }
    public enum SwapEffect { Discard }
    [Flags] public enum Usage { RenderTargetOutput = 0x20 }
    [Flags] public enum PresentFlags { None = 0 }

    public struct SampleDescription
    {
        public int Count, Quality;
        public SampleDescription(int count, int quality) { Count = count; Quality = quality; }
    }

    public struct ModeDescription
    {
        public int Width, Height;
        public Rational RefreshRate;
        public Format Format;
        public ModeDescription(int width, int height, Rational refreshRate, Format format)
        {
            Width = width; Height = height; RefreshRate = refreshRate; Format = format;
        }
    }

    public struct SwapChainDescription
    {
        public IntPtr OutputHandle;
        public bool IsWindowed;
        public int BufferCount;
        public SwapChainFlags Flags;
        public ModeDescription ModeDescription;
        public SampleDescription SampleDescription;
        public SwapEffect SwapEffect;
        public Usage Usage;
    }

    /// <summary>An output (monitor); only ever passed as null.</summary>
    public class Output { }

    public class Factory : IDisposable
    {
        public IntPtr WindowAssociation { get; private set; }
        /// <summary>
        /// Only records the handle and ignores the flags, whereas DXGI with IgnoreAll stops
        /// watching the window, Alt+Enter included.
        /// </summary>
        public void SetWindowAssociation(IntPtr handle, WindowAssociationFlags flags) { WindowAssociation = handle; }
        public void Dispose() { }
    }

    public class SwapChain : IDisposable
    {
        private SwapChainDescription description;
        public SwapChainDescription Description { get { return description; } }
        internal Direct3D10.Device Device { get; private set; }
        /// <summary>Frames presented so far.</summary>
        public int PresentCount { get; private set; }

        public SwapChain(Factory factory, Direct3D10.Device device, SwapChainDescription description)
        {
            this.description = description;
            Device = device;
        }

        /// <summary>The back buffer handed out last.</summary>
        internal Direct3D10.Texture2D BackBuffer { get; set; }

        /// <summary>Refused, as DXGI does, while a view of the back buffer is bound to the device.</summary>
        public void ResizeBuffers(int count, int width, int height, Format format, SwapChainFlags flags)
        {
            Direct3D10.RenderTargetView[] bound = Device.OutputMerger.RenderTargets;
            // Only a bound view blocks the resize here; DXGI also refuses while any reference to a
            // back buffer, such as an undisposed view, remains.
            if (bound != null && Array.Exists(bound, view => view != null && view.Resource == BackBuffer))
                throw new InvalidOperationException("ResizeBuffers: the back buffer is still bound to the device");
            description.BufferCount = count;
            description.ModeDescription.Width = width;
            description.ModeDescription.Height = height;
            description.ModeDescription.Format = format;
            description.Flags = flags;
        }

        public void SetFullScreenState(bool isFullScreen, Output target) { description.IsWindowed = !isFullScreen; }

        public void Present(int syncInterval, PresentFlags flags)
        {
            // syncInterval is ignored and nothing waits for a vertical blank, unlike DXGI with a
            // nonzero interval.
            PresentCount++;
            Device.EndFrame();
        }

        public void Dispose() { }
    }
}
