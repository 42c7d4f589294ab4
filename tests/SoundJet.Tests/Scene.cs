using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SlimDX.Direct3D10;
using SlimDX.DXGI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoundJet.Tests
{
    /// <summary>
    /// A MainWindow as Program builds it, started in a copy of the program's folder (so a test may
    /// change its files), driven through the form's own event methods and read by reflection.
    /// </summary>
    public sealed class Scene : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private readonly string previousDirectory = Environment.CurrentDirectory;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "soundjet-" + Guid.NewGuid().ToString("N"));
        public MainWindow Window;
        private static readonly MethodInfo IdleMethod = typeof(MainWindow).GetMethod("OnApplicationIdle", Any);

        /// <param name="prepare">Changes the copied folder before the window starts.</param>
        public Scene(Action<string> prepare = null)
        {
            foreach (string dir in new[] { "Shaders", "Models", "Textures", "Sounds" })
                foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir)))
                {
                    Directory.CreateDirectory(Path.Combine(Folder, dir));
                    File.Copy(file, Path.Combine(Folder, dir, Path.GetFileName(file)));
                }
            if (prepare != null) prepare(Folder);
            Environment.CurrentDirectory = Folder;
            MainWindow.doWireframe = false;
            MainWindow.doMotionBlur = true;
            MainWindow.doShadowMapping = true;
            MainWindow.doHeatHaze = true;
            MainWindow.doSound = true;
            MainWindow.doPause = false;
            Window = new MainWindow();
            // The window's handler stays on Application.Idle through Show(), so a message box that
            // OnLoad opens runs it as the program's does. Then the tests run the idle loop
            // themselves (Run), so Mono's message loops must not run it, nor an earlier window's.
            Window.Show();
            Application.Idle -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), Window, IdleMethod);
        }

        public T Get<T>(string field) { return (T)typeof(MainWindow).GetField(field, Any).GetValue(Window); }
        public void Set(string field, object value) { typeof(MainWindow).GetField(field, Any).SetValue(Window, value); }

        public Device Device { get { return Get<Device>("device"); } }
        public SwapChain SwapChain { get { return Get<SwapChain>("swapChain"); } }
        public object EffectValue(string name) { return Get<Effect>("effect").GetVariableByName(name).Value; }

        /// <summary>
        /// Runs the idle render loop for at least the given time; the default spans more than one
        /// 15 ms slice of the PeekMessage stand-in, so frames are drawn.
        /// </summary>
        public void Run(int milliseconds = 40)
        {
            int end = Environment.TickCount + milliseconds;
            do IdleMethod.Invoke(Window, new object[] { null, EventArgs.Empty });
            while (Environment.TickCount < end);
        }

        public static void Raise(Control control, string method, EventArgs args)
        {
            typeof(Control).GetMethod(method, Any, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });
        }

        public void Key(Keys key) { Raise(Window, "OnKeyDown", new KeyEventArgs(key)); }

        public void Drag(MouseButtons button, int dx, int dy)
        {
            Raise(Window, "OnMouseDown", new MouseEventArgs(button, 1, 100, 100, 0));
            Raise(Window, "OnMouseMove", new MouseEventArgs(button, 0, 100 + dx, 100 + dy, 0));
            Raise(Window, "OnMouseUp", new MouseEventArgs(button, 1, 100 + dx, 100 + dy, 0));
        }

        /// <summary>Writes a 16-bit stereo wave with a sine of the given pitch in each channel.</summary>
        public static void WriteTone(string path, int rate, double seconds, double leftHz, double rightHz)
        {
            int frames = (int)(rate * seconds);
            using (BinaryWriter w = new BinaryWriter(File.Create(path)))
            {
                w.Write(0x46464952); w.Write(36 + frames * 4); w.Write(0x45564157);
                w.Write(0x20746D66); w.Write(16); w.Write((short)1); w.Write((short)2);
                w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
                w.Write(0x61746164); w.Write(frames * 4);
                for (int i = 0; i < frames; i++)
                {
                    w.Write((short)(8000 * Math.Sin(2 * Math.PI * leftHz * i / rate)));
                    w.Write((short)(8000 * Math.Sin(2 * Math.PI * rightHz * i / rate)));
                }
            }
        }

        public void Dispose()
        {
            Get<SlimDX.XAudio2.SourceVoice>("sourceVoice").Stop();
            Get<System.Media.SoundPlayer>("soundPlayer").Stop();
            if (!Window.IsDisposed) Window.Dispose();
            Environment.CurrentDirectory = previousDirectory;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
