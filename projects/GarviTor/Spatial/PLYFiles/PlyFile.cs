/*
 * Reads and writes binary little-endian PLY files. For reading, the stream constructor parses the
 * text header into Comments and Elements and leaves the stream at the first data byte. Callers
 * then register lists with the ConfigureRead methods and call ReadRequestedData, which walks every
 * element row in header order, filling registered lists and skipping everything else. For writing,
 * the Add methods declare elements and properties and bind data lists, then WriteFile emits the
 * header followed by the rows. Both directions share m_DataTable, which maps an "element-property"
 * key to the list holding that property's values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GarviTor.Spatial.PLYFiles
{
	/// <summary>
	/// This is a class for reading ply-files.
	/// for specification see http://www.cs.cmu.edu/afs/cs/academic/class/15462-s13/www/lec_slides/Ply.pdf
	/// </summary>
	public class PlyFile
	{
		#region Const Members
		private const string s_PlyFirstLine = "ply";
		private const string s_BinaryLittleEndian = "binary_little_endian";
		private const string s_FormatVersio = "1.0";
		private const string s_EndOfHeader = "end_header";

		private const string s_FormatTag = "format";
		/// <summary>
		/// Evaluates to "format binary_little_endian 1.0". ReadHeader requires the second header
		/// line to match it exactly and WriteHeader writes it, so only this format and version are
		/// accepted.
		/// </summary>
		private const string s_FormatLine = s_FormatTag + " " + s_BinaryLittleEndian + " " + s_FormatVersio;
		private const string s_CommentTag = "comment";
		private const string s_ElementTag = "element";
		private const string s_PropertyTag = "property";
		private const string s_HeaderError = "PLY file header error: ";
		#endregion

		#region Properties
		/// <summary>
		/// Set only when the stream constructor's header parse fails. The constructor discards
		/// ReadHeader's return value, so callers check this property, which stays null on success.
		/// </summary>
		public string HeaderReadError { get; private set; }
		public List<string> Comments { get; private set; }
		public List<PlyElement> Elements { get; private set; }
		#endregion

		#region Members
		private readonly Stream m_InputStream;
		/// <summary>
		/// Names of the elements whose data ReadRequestedData stores; rows of every other element
		/// are skipped.
		/// </summary>
		private List<string> m_RequestedElements = new List<string>();
		/// <summary>
		/// Maps MakeKey(element, property) to the list that is filled on read or written from on
		/// write. Several keys can point at one list, whose values are then interleaved row by row.
		/// </summary>
		private Dictionary<string, IList> m_DataTable = new Dictionary<string, IList>();
		#endregion

		/// <summary>
		/// Builds an empty file that the Add methods fill before writing.
		/// </summary>
		public PlyFile()
		{
			Comments = new List<string>();
			Elements = new List<PlyElement>();
		}

		/// <summary>
		/// Parses the header at once. The stream must be seekable, because ReadHeader rewinds it
		/// and later seeks to the start of the data.
		/// </summary>
		public PlyFile(Stream inputStream) : this()
		{
			m_InputStream = inputStream;
			ReadHeader();
		}

		private bool ReadHeader()
		{
			if (m_InputStream == null)
			{
				HeaderReadError = "No PLY file stream to read.";
				return false;
			}

			// The header's line end is one byte, or two where the "ply" line ends in a carriage
			// return.
			byte[] firstBytes = new byte[s_PlyFirstLine.Length + 1];
			m_InputStream.Read(firstBytes, 0, firstBytes.Length);
			// Rewinds so that the StreamReader below starts again from the first byte.
			m_InputStream.Seek(0, SeekOrigin.Begin);
			// Looks at the byte right after "ply". With "ply\r\n" it is a carriage return, so
			// every header line is counted as ending in two bytes; with "ply\n" it is the line
			// feed, so one. The same length is assumed for all later lines.
			int lineEndLength = firstBytes[s_PlyFirstLine.Length] == '\r' ? 2 : 1;

			// leaveOpen is true, so disposing this reader keeps m_InputStream open for the binary
			// read. Byte-order-mark detection is enabled and UTF-8 decodes the ASCII header.
			using (StreamReader reader = new StreamReader(m_InputStream, Encoding.UTF8, true, 1024, true))
			{
				int charCount = 0;
				// Check PLY file
				string line = reader.ReadLine();
				if (line == null || line != s_PlyFirstLine)
				{
					// This does not appear to be a PLY file
					HeaderReadError = "PLY file header error: File does not appear to be PLY file.";
					return false;
				}
				// The offset counts the UTF-8 bytes of each line and its line end.
				charCount += Encoding.UTF8.GetByteCount(line) + lineEndLength;

				// Check Binary Little Endian
				line = reader.ReadLine();
				if (line == null || line != s_FormatLine)
				{
					HeaderReadError = "Only binary little endian PLY files currently supported.";
					return false;
				}
				// With one-byte line ends the offset is now 4 + 32 = 36: "ply" is 3 bytes and the
				// format line is 31, each plus its line feed.
				charCount += Encoding.UTF8.GetByteCount(line) + lineEndLength;

				bool isEndofHeader = false;
				// Reads lines until end_header and dispatches each on its first space-separated
				// word. Any word other than comment, element, property or end_header fails the
				// parse.
				while (!isEndofHeader)
				{
					line = reader.ReadLine();
					// ReadLine returns null at end of stream, so a header that never reaches
					// end_header fails here.
					if (line == null)
					{
						HeaderReadError = "PLY file header error: Empty line.";
						return false;
					}
					charCount += Encoding.UTF8.GetByteCount(line) + lineEndLength;
					string[] items = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					switch (items[ 0 ])
					{
						case s_CommentTag:
							// Strips the "comment " prefix, so "comment scanned indoors" is stored
							// as "scanned indoors".
							Comments.Add(line.Remove(0, s_CommentTag.Length + 1));
							break;
						case s_ElementTag:
							PlyElement element = PlyElement.CreateElement(items);
							if (element == null)
							{
								HeaderReadError = s_HeaderError + "Element definition.";
								return false;
							}
							Elements.Add(element);
							break;
						case s_PropertyTag:
							// A property line attaches to the most recently declared element, so
							// at least one element must come before it.
							if (Elements.Count < 1)
							{
								HeaderReadError = s_HeaderError + "Property defined before element.";
								return false;
							}
							PlyProperty elementProperty = PlyProperty.CreateProperty(items);
							// A null result from CreateProperty is reported as a header error.
							if (elementProperty == null)
							{
								HeaderReadError = s_HeaderError + "Element definition.";
								return false;
							}
							Elements.Last().Properties.Add(elementProperty);
							break;
						case s_EndOfHeader:
							isEndofHeader = true;
							// The StreamReader has buffered bytes beyond the header. Its buffer is
							// therefore dropped and the base stream is moved to charCount, the
							// byte offset just after the end_header line, where the binary data
							// begins.
							reader.DiscardBufferedData();
							reader.BaseStream.Seek(charCount, SeekOrigin.Begin);
							break;
						default:
							HeaderReadError = s_HeaderError + "Unrecognised text.";
							return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Single-name form of the overload below.
		/// </summary>
		public bool ConfigureReadOfPropertiesFromElement<T>(string elementName, string propertyName, List<T> data, out string errorMessage)
		{
			return ConfigureReadOfPropertiesFromElement(elementName, new List<string> { propertyName }, data, out errorMessage);
		}

		/// <summary>
		/// Registers a caller's list to receive the values of one or more properties of an element
		/// when ReadRequestedData runs. Every name is checked before any is registered, so a
		/// failure leaves nothing bound.
		/// </summary>
		public bool ConfigureReadOfPropertiesFromElement<T>(string elementName, List<string> propertyNames, List<T> data, out string errorMessage)
		{
			errorMessage = "";
			foreach (string propertyName in propertyNames)
			{
				try
				{
					// Single throws when the element or the property is absent or is named more
					// than once; the catch turns that into an error message.
					PlyProperty property = Elements.Single(x => x.Name == elementName).Properties.Single(x => x.Name == propertyName);
					// T must equal the property's declared type exactly, and each property can be
					// bound only once.
					if (typeof(T) != property.PropertyType || (m_DataTable.ContainsKey(MakeKey(elementName, propertyName))))
					{
						errorMessage = "Error configuring PLY file header property.";
						return false;
					}
				}
				catch (Exception exception)
				{
					errorMessage = "Error configuring PLY file header property: " + exception.Message;
					return false;
				}
			}

			if (!m_RequestedElements.Contains(elementName))
			{
				m_RequestedElements.Add(elementName);
			}

			// Every name is mapped to the same list, so reading x, y and z into one list yields
			// x0, y0, z0, x1, ... in header property order.
			foreach (string propertyName in propertyNames)
			{
				m_DataTable[MakeKey(elementName, propertyName)] = (IList)data;
			}
			return true;
		}

		/// <summary>
		/// Registers a List&lt;List&lt;T&gt;&gt; that receives one inner list per row of a list
		/// property. T must match the type of the values, not the count type. Any failure,
		/// including a throw from Single, produces the same generic message.
		/// </summary>
		public bool ConfigureReadOfListPropertyFromElement<T>(string elementName, string propertyName, List<List<T>> data, out string errorMessage)
		{
			errorMessage = "";
			try
			{
				PlyProperty listProperty = Elements.Single(x => x.Name == elementName).Properties.Single(x => x.Name == propertyName);
				string key = MakeKey(elementName, propertyName);
				if (typeof(T) == listProperty.PropertyType && !m_DataTable.ContainsKey(key))
				{
					m_RequestedElements.Add(elementName);
					m_DataTable[ key ] = data;
					return true;
				}
			}
			catch
			{
			}
			errorMessage = "Error configuring PLY file list property.";
			return false;
		}

		/// <summary>
		/// Joins the names with a hyphen, e.g. "vertex-x".
		/// </summary>
		private string MakeKey(string element, string property)
		{
			return element + "-" + property;
		}

		/// <summary>
		/// Disposing the BinaryReader also closes m_InputStream.
		/// </summary>
		public bool ReadRequestedData(out string errorMessage)
		{
			using (BinaryReader reader = new BinaryReader(m_InputStream))
			{
				return ReadRequestedData(reader, out errorMessage);
			}
		}

		/// <summary>
		/// Expects the reader to sit at the first data byte, as the stream constructor leaves it.
		/// Binary rows carry no delimiters, so every element and property must be consumed in
		/// header order, either read or skipped, for later values to line up. Any exception,
		/// including reaching end of stream, is returned as the message, possibly with the lists
		/// partly filled.
		/// </summary>
		public bool ReadRequestedData(BinaryReader reader, out string errorMessage)
		{
			errorMessage = "";
			try
			{
				foreach (PlyElement element in Elements)
				{
					// Elements that were not requested are skipped, so later requested elements
					// are read from their own data.
					if (m_RequestedElements.Contains(element.Name))
					{
						// when getting data, make sure that it comes from the element
						// that is requested. 
						// Also make sure that it is an element that is specified for each
						// data column (i.e. not a list of elements).
						for (long elementNumber = 0; elementNumber < element.Size; elementNumber++)
						{
							foreach (PlyProperty property in element.Properties)
							{
								IList list;
								// for the requested data only
								if (m_DataTable.TryGetValue(MakeKey(element.Name, property.Name), out list))
								{
									if (property.IsList)
									{
										// A list value is its count, stored as ListCountType,
										// followed by that many values. For example, a count of 3
										// reads three values into a new List of the property's
										// type, which is added as one row.
										uint size = Convert.ToUInt32(reader.ReadDataType(property.ListCountType));
										IList sublist = (IList)Activator.CreateInstance(typeof(List<>)
											.MakeGenericType(property.PropertyType));
										list.Add(sublist);
										for (int i = 0; i < size; i++)
										{
											sublist.Add(reader.ReadDataType(property.PropertyType));
										}
									}
									else
									{
										list.Add(reader.ReadDataType(property.PropertyType));
									}
								}
								else
								{
									// 'forget' about this element, skip it
									SkipProperty(reader, property);
								}
							}
						}
					}
					else
					{
						// Unrequested elements still have to be stepped over row by row, because
						// list counts make each row's byte length vary.
						for (long elementNumber = 0; elementNumber < element.Size; elementNumber++)
						{
							element.Properties.ForEach(property => SkipProperty(reader, property));
						}
					}
				}
				return true;
			}
			catch (Exception exception)
			{
				errorMessage = "Error reading PLY file data: " + exception.Message;
				return false;
			}
		}

		/// <summary>
		/// Skips one value of a property; a list property is its count and that many values.
		/// </summary>
		private static void SkipProperty(BinaryReader reader, PlyProperty property)
		{
			// Reading the count advances the reader. Each value is then skipped by the marshalled
			// size of PropertyType.
			long count = property.IsList ? Convert.ToInt64(reader.ReadDataType(property.ListCountType)) : 1;
			for (long i = 0; i < count; i++)
			{
				reader.SkipData(property.PropertyType);
			}
		}

		/// <summary>
		/// Single-name form of the overload below.
		/// </summary>
		public bool AddElementProperties<T>(string elementName, string propertyName, List<T> data, out string errorMessage)
		{
			return AddElementProperties(elementName, new List<string> { propertyName }, data, out errorMessage);
		}

		/// <summary>
		/// Declares properties on an element for writing and binds data to them. With several
		/// names, data holds their values interleaved, and the row count is data.Count /
		/// propertyNames.Count in integer division; for example 30 values for x, y and z give 10
		/// rows.
		/// </summary>
		public bool AddElementProperties<T>(string elementName, List<string> propertyNames, List<T> data, out string errorMessage)
		{
			errorMessage = "";
			if (data == null || data.Count < 1 || string.IsNullOrEmpty(elementName) || propertyNames == null || propertyNames.Count < 1)
			{
				errorMessage = "Invalid definition of PLY file property.";
				return false;
			}
			var dataSize = data.Count / propertyNames.Count;

			// check to see if element already exists
			PlyElement element = null;
			// Single throws when no element, or more than one, has the name, and the empty catch
			// then leaves element null so a new one is created below. An existing element must
			// already have dataSize rows and must not contain any of the names.
			try
			{
				element = Elements.Single(x => x.Name == elementName);
				if (element.Size != dataSize)
				{
					errorMessage = "Invalid definition of PLY file property: mismatch in size.";
					return false;
				}

				foreach (string propertyName in propertyNames)
				{
					if (string.IsNullOrEmpty(propertyName)
						|| element.Properties.Any(x => x.Name == propertyName)
						|| m_DataTable.ContainsKey(MakeKey(elementName, propertyName)))
					{
						errorMessage = "Invalid definition of PLY file property name.";
						return false;
					}
				}
			}
			catch
			{
			}
			if (element == null)
			{
				element = new PlyElement(elementName, dataSize);
				Elements.Add(element);
			}

			// Add all the properties to the element
			foreach (string propertyName in propertyNames)
			{
				// Each property is declared as T and mapped to the same data list, which WriteData
				// reads in interleaved order.
				element.Properties.Add(new PlyProperty(propertyName, typeof(T)));
				m_DataTable[ MakeKey(elementName, propertyName) ] = data;
			}
			return true;
		}

		public bool AddFalseElementProperties<T>(string elementName, string propertyName, int numberOfElements, out string errorMessage)
		{
			return AddFalseElementProperties<T>(elementName, new List<string> { propertyName }, numberOfElements, out errorMessage);
		}

		/// <summary>
		/// Declares properties the way AddElementProperties does, but with the row count given and
		/// no data. The keys map to null, which still makes later Add or Configure calls for the
		/// same names fail their ContainsKey check.
		/// </summary>
		public bool AddFalseElementProperties<T>(string elementName, List<string> propertyNames, int numberOfElements, out string errorMessage)
		{
			errorMessage = "";
			if (string.IsNullOrEmpty(elementName) || propertyNames == null || propertyNames.Count < 1)
			{
				errorMessage = "Invalid definition of PLY file property.";
				return false;
			}

			// check to see if element already exists
			PlyElement element = null;
			try
			{
				element = Elements.Single(x => x.Name == elementName);
				if (element.Size != numberOfElements)
				{
					errorMessage = "Invalid definition of PLY file property: mismatch in size.";
					return false;
				}

				foreach (string propertyName in propertyNames)
				{
					if (string.IsNullOrEmpty(propertyName)
						|| element.Properties.Any(x => x.Name == propertyName)
						|| m_DataTable.ContainsKey(MakeKey(elementName, propertyName)))
					{
						errorMessage = "Invalid definition of PLY file property name.";
						return false;
					}
				}
			}
			catch
			{
			}
			if (element == null)
			{
				element = new PlyElement(elementName, numberOfElements);
				Elements.Add(element);
			}

			// Add all the properties to the element
			foreach (string propertyName in propertyNames)
			{
				element.Properties.Add(new PlyProperty(propertyName, typeof(T)));
				m_DataTable[ MakeKey(elementName, propertyName) ] = null;
			}
			return true;
		}

		/// <summary>
		/// Adds a new element holding a single list property, with one row per inner list of data;
		/// the element name must not exist yet. listCountType sets the type in which each row's
		/// count is stored.
		/// </summary>
		public bool AddListPropertyToElement<T>(string elementName, string propertyName, List<List<T>> data, Type listCountType, out string errorMessage)
		{
			errorMessage = "";
			if (data == null
				|| data.Count < 1
				|| string.IsNullOrEmpty(elementName)
				|| string.IsNullOrEmpty(propertyName)
				|| Elements.Any(x => x.Name == elementName)
				|| m_DataTable.ContainsKey(MakeKey(elementName, propertyName)))
			{
				errorMessage = "Invalid definition of PLY file list property.";
				return false;
			}
			PlyElement element = new PlyElement(elementName, data.Count);
			PlyProperty property = new PlyProperty(propertyName, typeof(T), listCountType);
			element.Properties.Add(property);
			Elements.Add(element);
			m_DataTable[ MakeKey(elementName, propertyName) ] = data;
			return true;
		}

			/// <summary>
			/// Works like AddListPropertyToElement, but takes the row count as given and binds no
			/// data.
			/// </summary>
			public bool AddFalseListPropertyToElement<T>(string elementName, string propertyName, int numberOfElements, Type listCountType, out string errorMessage)
			{
			errorMessage = "";
			if (string.IsNullOrEmpty(elementName)
				|| string.IsNullOrEmpty(propertyName)
				|| Elements.Any(x => x.Name == elementName)
				|| m_DataTable.ContainsKey(MakeKey(elementName, propertyName)))
			{
				errorMessage = "Invalid definition of PLY file list property.";
				return false;
			}
			PlyElement element = new PlyElement(elementName, numberOfElements);
			PlyProperty property = new PlyProperty(propertyName, typeof(T), listCountType);
			element.Properties.Add(property);
			Elements.Add(element);
			m_DataTable[ MakeKey(elementName, propertyName) ] = null;
			return true;
		}

		/// <summary>
		/// Removes the element only when exactly one element has the name; zero or several matches
		/// return false with a message.
		/// </summary>
		public bool RemoveElement(string elementName, out string errorMessage)
		{
			errorMessage = "";
			var matchingElements = Elements.Where(x => x.Name == elementName);
			if (matchingElements == null || matchingElements.Count() < 1)
			{
				errorMessage = "Element not found.";
			}
			else if (matchingElements.Count() > 1)
			{
				errorMessage = "Multiple elements with same name.";
			}
			else
			{
				Elements.Remove(matchingElements.First());
				return true;
			}
			return false;

		}

		/// <summary>
		/// The header must come first, because its end_header line marks where the rows begin.
		/// </summary>
		public void WriteFile(BinaryWriter writer)
		{
			WriteHeader(writer);
			WriteData(writer);
		}

		/// <summary>
		/// Writes each element's rows in order, and each row as its properties' values in
		/// declaration order, matching what ReadRequestedData consumes.
		/// </summary>
		public void WriteData(BinaryWriter writer)
		{
			foreach (PlyElement element in Elements)
			{
				// preserve the columnar data ordering: each data list keeps its own row, so a data
				// list shared by several properties is read in interleaved order.
				var elementRows = new Dictionary<IList, int>();
				for (uint i = 0; i < element.Size; i++)
				{
					foreach (PlyProperty property in element.Properties)
					{
						IList dataList = m_DataTable[MakeKey(element.Name, property.Name)];
						// elementRows counts how many values have been taken from each list, keyed
						// by list reference, and TryGetValue gives 0 on first use. With x, y and z
						// sharing one list, row 0 takes indices 0, 1, 2 and row 1 takes 3, 4, 5;
						// separate lists each advance by one per row.
						elementRows.TryGetValue(dataList, out int elementRow);
						// For a list property the count is converted to ListCountType, so its
						// marshalled width matches the type the header declares, and the values
						// follow it.
						if (property.IsList)
						{
							IList sublist = (IList)dataList[elementRow];
							// A null inner list is written as a count of zero followed by no
							// values.
							if (sublist == null)
							{
								// Write the size of the list
								writer.WriteDataType(Convert.ChangeType(0, property.ListCountType));

							}
							else
							{
								// Write the size of the list
								writer.WriteDataType(Convert.ChangeType(sublist.Count, property.ListCountType));
								for (int j = 0; j < sublist.Count; j++)
								{
									writer.WriteDataType(sublist[j]);
								}
							}
						}
						else
						{
							writer.WriteDataType(dataList[elementRow]);
						}
						elementRows[dataList] = elementRow + 1;
					}
				}
			}
		}

		/// <summary>
		/// Writes lines in the order ReadHeader expects: ply, the format line, comments, each
		/// element followed by its properties, then end_header. Each line is ASCII ending in a line
		/// feed.
		/// </summary>
		public void WriteHeader(BinaryWriter writer)
		{
			writer.WriteHeaderLine(s_PlyFirstLine);
			writer.WriteHeaderLine(s_FormatLine);
			foreach (string comment in Comments)
			{
				writer.WriteHeaderLine(string.Format("{0} {1}", s_CommentTag, comment));
			}

			foreach (PlyElement element in Elements)
			{
				writer.WriteHeaderLine(string.Format("{0} {1}", s_ElementTag, element.FileHeaderString));
				foreach (PlyProperty property in element.Properties)
				{
					writer.WriteHeaderLine(string.Format("{0} {1}", s_PropertyTag, property.FileHeaderString));
				}
			}
			writer.WriteHeaderLine(s_EndOfHeader);
		}
	}
}
