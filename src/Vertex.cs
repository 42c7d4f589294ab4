using SlimDX;

namespace SoundJet {
    /// <summary>
    /// Structure for a vertex with its 3D-Position, 3D-Normals and their 2D-TextureCoords.
    /// </summary>
    public struct Vertex {
        /// <summary>
        /// Position of a vertex in 3D-Space
        /// </summary>
        public Vector3 Position;
        
        /// <summary>
        /// Normals of a vertex in 3D-Space
        /// </summary>
        public Vector3 Normal;

        /// <summary>
        /// Texture (UV) coords of a vertex in 2D-Space (x,y)
        /// </summary>
        public Vector2 TexCoord;

        /// <summary>
        /// The field order (position, normal, UV) sets the 0, 12 and 24 byte offsets used by the
        /// input layout in SimpleModel.
        /// </summary>
        public Vertex(Vector3 position, Vector3 normal, Vector2 texCoord) {
			Position = position;
			Normal = normal;
			TexCoord = texCoord;
		}
    }
}
