using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SlimDX;
using SlimDX.Direct3D10;
using Xunit;

namespace SoundJet.Tests
{
    /// <summary>The rules and error paths the scene rests on.</summary>
    public class SceneRulesTests
    {
        [Fact]
        public void AMissingEffectFileFailsInitialisationWithAMessage()
        {
            string message = null;
            Timer closer = new Timer { Interval = 50 };
            closer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !(f is MainWindow)).ToList())
                {
                    // Mono's message box keeps its text in a private field.
                    message = (string)form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    form.Close();
                }
            };
            closer.Start();
            using (Scene scene = new Scene(dir => File.Delete(Path.Combine(dir, "Shaders", "main.fx"))))
            {
                closer.Stop();
                Assert.False(scene.Get<bool>("initialized"));
                Assert.Contains("Error while initializing Direct3D10", message);
                Assert.Contains("main.fx", message);
            }
        }
    }
}
