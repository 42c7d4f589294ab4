using SlimDX;
using SlimDX.Direct3D10;

namespace SoundJet
{
    /// <summary>
    /// Represents a Wavefront .obj
    /// </summary>
    public class FileMesh
    {
        /// <summary>
        /// Filled by FileMeshLoader.Load when the object is constructed.
        /// </summary>
        private Vertex[] vertices;
        private ObjTriangle[] triangles;

        /// <summary>
        ///Construct object from filename.
        ///</summary>
        public FileMesh( string fileName )
        {
            // Use the friend FileMeshLoader class to populate the FileMesh
            if (!FileMeshLoader.Load( this, fileName ))
                throw new System.IO.IOException("Could not load the mesh " + fileName);
        }

        public Vertex[] Vertices
        {
            get { return vertices; }
            set { vertices = value; }
        }

        public ObjTriangle[] Triangles
        {
            get { return triangles; }
            set { triangles = value; }
        }

        /// <summary>
        /// Three vertex indices per triangle; SimpleModelMesh stores them as 16-bit values.
        /// </summary>
        public struct ObjTriangle
        {
            public int Index0;
            public int Index1;
            public int Index2;
        }
    }
}
