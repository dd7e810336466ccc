/*
 * Holds one PLY header element, meaning its name, its row count and the ordered properties that
 * each row carries. It parses an "element <name> <count>" header line into that form, and
 * FileHeaderString gives the name and count back for writing.
 */
using System.Collections.Generic;

namespace GarviTor.Spatial.PLYFiles
{
	public class PlyElement
	{
		#region Const Members
		private const int s_ItemsDefiningElement = 3;
		#endregion

		#region Properties

		public string Name { get; set; }
		public int Size { get; set; }
		public List<PlyProperty> Properties { get; set; }

		public string FileHeaderString
		{
			get { return string.Format("{0} {1}", Name, Size); }
		}
		#endregion

		#region Constructor

		public PlyElement(string name, int size)
		{
			Name = name;
			Size = size;
			Properties = new List<PlyProperty>();
		}

		/// <summary>
		/// Returns null instead of throwing when the split line is null, has other than three
		/// items, or has a count that is not an integer. For example ["element", "vertex", "100"]
		/// gives an element named vertex with Size 100. The first item is not checked.
		/// </summary>
		public static PlyElement CreateElement(string[] elementDefinition)
		{
			if (elementDefinition == null)
			{
				return null;
			}

			if (elementDefinition.Length != s_ItemsDefiningElement)
			{
				return null;
			}

			int elementCount;
			if (!int.TryParse(elementDefinition[ 2 ], out elementCount))
			{
				return null;
			}

			return new PlyElement(elementDefinition[ 1 ], elementCount);
		}
		#endregion
	}
}
