using System;
using System.IO;
using System.Runtime.InteropServices;

namespace GarviTor.Spatial.PLYFiles
{
	public static class BinaryReaderExtensions
	{
		/// <summary>
		/// This method reads the data from a LIDAR scan file record and maps it
		/// to a strongly typed structure.
		/// http://stackoverflow.com/a/5125176
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="typeToRead">The strongly typed structure representing
		/// the data to read.</param>
		/// <returns>A strongly typed structure marshalled to the data read.</returns>
		public static object ReadDataType(this BinaryReader reader, Type typeToRead)
		{
			// Read 
			int size = Marshal.SizeOf(typeToRead);
			byte[] buffer = new byte[size];
			// The number of bytes actually read is not checked, so a short stream leaves the tail
			// of the buffer zeroed.
			reader.Read(buffer, 0, size);

			// Pin the managed memory while, copy it out the data, then unpin it
			GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			object temp = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeToRead);
			handle.Free();

			return temp;
		}

		/// <summary>
		/// This method skips past the number of bytes specified by the given 
		/// structure
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="dataType">Type to skip</param>
		public static void SkipData(this BinaryReader reader, Type dataType)
		{
			// Skips one fixed-size value; for a list property this skips only one value of its
			// item type, not the count or the items.
			long skipBytes = Marshal.SizeOf(dataType);
			reader.BaseStream.Seek(skipBytes, SeekOrigin.Current);
		}
	}
}
