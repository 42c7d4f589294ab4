// Stand-in for SlimDX's DataStream: a fixed-size memory stream that really holds what is written.
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
    public class DataStream : MemoryStream
    {
        public DataStream(long sizeInBytes, bool canRead, bool canWrite) : base(new byte[sizeInBytes], canWrite) { }

        /// <summary>Writes the bytes of a value type at the current position.</summary>
        public void Write<T>(T value) where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try { Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false); }
            finally { handle.Free(); }
            Write(bytes, 0, bytes.Length);
        }
    }
}
