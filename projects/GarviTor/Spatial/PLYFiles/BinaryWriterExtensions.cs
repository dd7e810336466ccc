using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GarviTor.Spatial.PLYFiles
{
	public static class BinaryWriterExtensions
	{
		public static void WriteDataType<T>(this BinaryWriter writer, T dataToWrite)
		{
			// Write
			byte[] buffer = new byte[Marshal.SizeOf(dataToWrite)];

			// Pin the managed memory while, copy it out the data, then unpin it
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			// Pinning keeps the buffer fixed while the value is copied into it; with false, no old
			// content is freed first.
			Marshal.StructureToPtr(dataToWrite, handle.AddrOfPinnedObject(), false);
			handle.Free();
			writer.Write(buffer);
		}

		public static void WriteHeaderLine(this BinaryWriter writer, string line)
		{
			// Each header line ends with a line feed.
			writer.Write(Encoding.ASCII.GetBytes(line + "\n"));
		}
	}
}
