using System.IO;
using Xunit;

namespace SoundJet.Tests
{
    public class FileMeshTests
    {
        [Fact]
        public void ImportsTrianglesSharingVerticesResolvingNegativeIndicesAndSkippingQuads()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path,
                "# two triangles over a square, the second with negative indices\n" +
                "v 0 0 0\nv 1 0 0\nv 1.5 1 0\nv 0 1 0\nvt 0 0\nvt 1 1\nvn 0 0 1\n" +
                "f 1/1/1 2/1/1 3/2/1\n" +
                "f  -4/-2/-1 -2/-1/-1 -1/-1/-1\n" +
                "f 1/1/1 2/1/1 3/2/1 4/2/1\n");
            FileMesh mesh = new FileMesh(path);
            File.Delete(path);

            Assert.Equal(2, mesh.Triangles.Length);
            Assert.Equal(4, mesh.Vertices.Length);
            Assert.Equal(new[] { 0, 1, 2 }, new[] { mesh.Triangles[0].Index0, mesh.Triangles[0].Index1, mesh.Triangles[0].Index2 });
            Assert.Equal(new[] { 0, 2, 3 }, new[] { mesh.Triangles[1].Index0, mesh.Triangles[1].Index1, mesh.Triangles[1].Index2 });
            Assert.Equal(1.5f, mesh.Vertices[2].Position.X);
            Assert.Equal(1f, mesh.Vertices[2].TexCoord.Y);
            Assert.Equal(1f, mesh.Vertices[3].Normal.Z);
        }

        [Fact]
        public void AFaceWithAnEmptyTextureSlotLoadsAndAFileThatFailsThrows()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "v 0 0 0\nv 1 0 0\nv 0 1 0\nvn 0 0 1\nf 1//1 2//1 3//1\n");
            FileMesh mesh = new FileMesh(path);
            File.Delete(path);

            Assert.Single(mesh.Triangles);
            Assert.Equal(1f, mesh.Vertices[2].Normal.Z);
            Assert.Throws<IOException>(() => new FileMesh(path));
        }
    }
}
