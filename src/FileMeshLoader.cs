#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SlimDX;
using SlimDX.Direct3D10;
using SlimDX.DXGI;

#endregion

namespace SoundJet {
    /// <summary>
	/// Helper class for loading a file-based mesh (.obj for fire).
	/// </summary>
    public class FileMeshLoader {
        /// <summary>
        /// The working state is static and shared, so Load must not run on two threads at once.
        /// </summary>
        private static char[] splitCharacters = { ' ' };
        private static char[] faceParamaterSplitter = { '/' };

        private static NumberFormatInfo nfi;
        private static List<Vector3> vertices;
        private static List<Vector3> normals;
        private static List<Vector2> texCoords;
        private static Dictionary<Vertex, int> objVerticesIndexDictionary;
        private static List<Vertex> objVertices;
        private static List<FileMesh.ObjTriangle> objTriangles;

        /// <summary>
        /// Loads a string representing an .obj file.
        /// </summary>
        /// <param name="mesh">FileMesh to save the data of .obj in.</param>
        /// <param name="fileName">String representing an .obj file.</param>
        /// <returns>Fills mesh with loaded data.</returns>
        public static bool Load(FileMesh mesh, string fileName) {
            try {
                using (StreamReader textReader = new StreamReader(fileName)) {
                    Load(mesh, textReader);
                    textReader.Close();
                    return true;
                }
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Loads a textReader content representing an .obj file.
        /// </summary>
        /// <param name="mesh">FileMesh to save the data of .obj in.</param>
        /// <param name="textReader">Reader with textual content.</param>
        /// <returns>Fills mesh with loaded data.</returns>
        private static void Load(FileMesh mesh, TextReader textReader) {
            vertices = new List<Vector3>();
            normals = new List<Vector3>();
            texCoords = new List<Vector2>();

            objVerticesIndexDictionary = new Dictionary<Vertex, int>();
            objVertices = new List<Vertex>();
            objTriangles = new List<FileMesh.ObjTriangle>();

            // The decimal separator is forced to "." so that OBJ numbers parse the same under any
            // locale.
            nfi = (NumberFormatInfo)CultureInfo.InstalledUICulture.NumberFormat.Clone();
            nfi.NumberDecimalSeparator = ".";

            for (string line = textReader.ReadLine(); line != null; line = textReader.ReadLine()) {
                // Only a double space is collapsed in a single pass, so three or more spaces still
                // leave empty fields and can break the parse; tabs are not treated as separators.
                line = line.Trim(splitCharacters);
                line = line.Replace("  ", " ");
                string[] parameters = line.Split(splitCharacters);
                // Unknown keywords, comments and blank lines fall through and are ignored.
                switch (parameters[0]) {
                    case "p": // Point
                        // Currently not supported
                        break;

                    case "v": // Vertex
                        float vX = float.Parse(parameters[1], nfi); // Xpos
                        float vY = float.Parse(parameters[2], nfi); // Ypos
                        float vZ = float.Parse(parameters[3], nfi); // Zpos
                        vertices.Add(new Vector3(vX, vY, vZ));
                        break;

                    case "vt": // TextureCoordinate
                        float vtU = float.Parse(parameters[1], nfi); // U
                        float vtV = float.Parse(parameters[2], nfi); // V
                        texCoords.Add(new Vector2(vtU, vtV));
                        break;

                    case "vn": // Normal
                        float vnX = float.Parse(parameters[1], nfi); // Xrot
                        float vnY = float.Parse(parameters[2], nfi); // Yrot
                        float vnZ = float.Parse(parameters[3], nfi); // Zrot
                        normals.Add(new Vector3(vnX, vnY, vnZ));
                        break;

                    case "f": // Triangle
                        // Only triangles are kept; four-corner faces and larger polygons are
                        // dropped.
                        if (parameters.Length == 4) {
                            FileMesh.ObjTriangle objTriangle = new FileMesh.ObjTriangle();
                            objTriangle.Index0 = ParseFaceParameter(parameters[1]);
                            objTriangle.Index1 = ParseFaceParameter(parameters[2]);
                            objTriangle.Index2 = ParseFaceParameter(parameters[3]);
                            objTriangles.Add(objTriangle);
                        }
                        else if (parameters.Length == 5) {
                            //Quad-Triangle (not used yet, might lead to problems: http://processing.org/learning/pshape/objects.html)
                            Console.WriteLine("Fuck you.");
                        }
                        break;
                }
            }

            // Only the deduplicated vertices reach the mesh; the raw v, vt and vn lists are
            // discarded.
            mesh.Vertices = objVertices.ToArray();
            mesh.Triangles = objTriangles.ToArray();

            // The lists are released so a large model is not kept alive by the static fields.
            objVerticesIndexDictionary = null;
            vertices = null;
            normals = null;
            texCoords = null;
            objVertices = null;
            objTriangles = null;
        }

        /// <summary>
        /// Parses a face data (e.g. "12/10/9").
        /// </summary>
        /// <param name="faceParameter">Face data: position, textureCoordinate (UV), normals separated by "/".</param>
        /// <returns>Index of vertex.</returns>
        private static int ParseFaceParameter(string faceParameter) {
            Vector3 p = new Vector3();
            Vector2 tc = new Vector2();
            Vector3 n = new Vector3();

            string[] parameters = faceParameter.Split(faceParamaterSplitter); //12/10/9

            //Position
            int pIndex = int.Parse(parameters[0]);
            // OBJ indices start at 1; a negative index counts back from the end, e.g. -1 with 10
            // vertices gives index 9.
            if (pIndex < 0) pIndex = vertices.Count + pIndex; else pIndex--;
            p = vertices[pIndex];

            //Texture coordinates
            if (parameters.Length > 1 && parameters[1].Length > 0) {
                int tcIndex = int.Parse(parameters[1]);
                if (tcIndex < 0) tcIndex = texCoords.Count + tcIndex; else tcIndex--;
                tc = texCoords[tcIndex];
            }
            //Normals
            if (parameters.Length > 2) {
                int nIndex = int.Parse(parameters[2]);
                if (nIndex < 0) nIndex = normals.Count + nIndex; else nIndex--;
                n = normals[nIndex];
            }
            // A missing UV or normal stays zero, and that zero takes part in the deduplication.
            return FindOrAddObjVertex(ref p, ref tc, ref n);
        }

        /// <summary>
        /// Returns the index of an existing equal vertex or adds the vertex.
        /// </summary>
        /// <param name="position">Vertex position</param>
        /// <param name="texCoord">Vertex texture coordinate</param>
        /// <param name="normal">Vertex normal</param>
        /// <returns>Index of Vertex</returns>
        private static int FindOrAddObjVertex(ref Vector3 position, ref Vector2 texCoord, ref Vector3 normal) {
            Vertex objVertex = new Vertex();
            objVertex.Position = position;
            objVertex.TexCoord = texCoord;
            objVertex.Normal = normal;
            int index;
            // Equal position, UV and normal reuse one index; the struct's default equality
            // compares all three fields.
            if (objVerticesIndexDictionary.TryGetValue(objVertex, out index))
                return index;
            objVertices.Add(objVertex);
            objVerticesIndexDictionary[objVertex] = objVertices.Count - 1;
            return objVertices.Count - 1;
        }

    }
}
