/*
 * Describes one property line of a PLY file header and converts between its text form and .NET
 * numeric types. CreateProperty parses a header line that has already been split into tokens, and
 * FileHeaderString writes it back. Both go through the PropertyTypes table, which accepts either
 * of two spellings per type when reading but writes only the Alias spelling. A property counts as
 * a list exactly when ListCountType is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarviTor.Spatial.PLYFiles
{
    public class PlyProperty
    {

        private const string s_ListTag = "list";

        /// <summary>
        /// A non-list property takes 3 items to define. 
        /// </summary>
        private const int s_ItemsDefininingNonList = 3;

        /// <summary>
        /// A list property takes 5 items to define. 
        /// </summary>
        private const int s_ItemsDefininingList = 5;

        /// <summary>
        /// Type of the count that precedes each list's items; null for a scalar property, which is
        /// what IsList tests.
        /// </summary>
        public Type ListCountType { get; set; }

        public Type PropertyType { get; set; }


        public bool IsList => ListCountType != null;

        public string Name { get; set; }


        /// <summary>
        /// Gives the header text without a leading keyword. For example, a float list counted by
        /// uchar and named vertex_indices becomes "list uchar float vertex_indices", and a scalar
        /// double named x becomes "double x". A type missing from PropertyTypes leaves an empty
        /// slot, since string.Format writes null as empty.
        /// </summary>
        public string FileHeaderString
        {
            get
            {
                if (IsList)
                {
                    return string.Format("list {0} {1} {2}",
                        PropertyTypeAliasFromType(ListCountType),
                        PropertyTypeAliasFromType(PropertyType),
                        Name);
                }
                return string.Format("{0} {1}",
                    PropertyTypeAliasFromType(PropertyType),
                    Name);
            }
        }

        /// <summary>
        /// Private constructor for use inside of our builder function.
        /// </summary>
        private PlyProperty() { }

        /// <summary>
        /// Consructor to make a non-list property.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="propertyType"></param>
        public PlyProperty(string name, Type propertyType)
        {
            this.Name = name;
            this.PropertyType = propertyType;
        }

        /// <summary>
        /// Constructor to make a list property.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="propertyType"></param>
        /// <param name="listCountType"></param>
        public PlyProperty(string name, Type propertyType, Type listCountType) : this(name, propertyType)
        {
            this.ListCountType = listCountType;
        }

        /// <summary>
        /// Create a property from a property line of a ply file.
        /// </summary>
        /// <param name="propertyDefinition"></param>
        /// <returns></returns>
        public static PlyProperty CreateProperty(string[] propertyDefinition)
        {

            PlyProperty newProperty = new PlyProperty();

            // Null, or any token count other than 3 or 5, rejects the line. Accepted shapes are
            // like ["property","float","x"] and
            // ["property","list","uchar","int","vertex_indices"].
            if (propertyDefinition == null || (propertyDefinition.Length != s_ItemsDefininingList &&
                                               propertyDefinition.Length != s_ItemsDefininingNonList))
            {
                return null;
            }

            // Token 0 is skipped without being checked. The pointer then moves through list tag,
            // count type, value type and name in that order, so a scalar line reads its type at
            // token 1.
            int propertyDefinitionItemPointer = 1;
            if (propertyDefinition.Length == s_ItemsDefininingList)
            {
                // The tag must match "list" exactly, case included, or a five-token line is
                // rejected.
                if (propertyDefinition[propertyDefinitionItemPointer++] != s_ListTag)
                {
                    return null;
                }

                // An unknown count type fails the whole parse rather than falling back to a scalar
                // property.
                newProperty.ListCountType = PropertyTypeFromString(propertyDefinition[propertyDefinitionItemPointer++]);
                if (newProperty.ListCountType == null)
                {
                    return null;
                }
            }

            // For a list this is the item type at token 3; for a scalar it is token 1.
            newProperty.PropertyType = PropertyTypeFromString(propertyDefinition[propertyDefinitionItemPointer++]);

            if (newProperty.PropertyType == null)
            {
                return null;
            }

            newProperty.Name = propertyDefinition[propertyDefinitionItemPointer++];

            return newProperty;
        }


        /// <summary>
        /// Lookup table shared by both conversions. Each NumericType, Alias and DotNetName appears
        /// in one row only, and the two spelling sets do not overlap, so Single finds at most one
        /// row.
        /// </summary>
        private static readonly List<PropertyTypeInfo>
            PropertyTypes = new List<PropertyTypeInfo>()
            {
                new PropertyTypeInfo()
                {
                    NumericType = typeof(sbyte),
                    Bytes = 1,
                    Alias = "char",
                    DotNetName = "int8",
                },
                new PropertyTypeInfo()
                {
                    NumericType = typeof(byte),
                    Bytes = 1,
                    Alias = "uchar",
                    DotNetName = "uint8",
                },
                new PropertyTypeInfo()
                {
                    NumericType = typeof(short),
                    Bytes = 2,
                    Alias = "short",
                    DotNetName = "int16",
                },
                new PropertyTypeInfo()
                {
                    NumericType = typeof(ushort),
                    Bytes = 2,
                    Alias = "ushort",
                    DotNetName = "uint16",
                },
                new PropertyTypeInfo()
                {
                    NumericType = typeof(int),
                    Bytes = 4,
                    Alias = "int",
                    DotNetName = "int32",
                },
                new PropertyTypeInfo()
                {
                    NumericType = typeof(uint),
                    Bytes = 4,
                    Alias = "uint",
                    DotNetName = "uint32",
                },
                new PropertyTypeInfo()
                {
                    NumericType = typeof(float),
                    Bytes = 4,
                    Alias = "float",
                    DotNetName = "float32",
                },
                new PropertyTypeInfo()
                {
                    NumericType = typeof(double),
                    Bytes = 8,
                    Alias = "double",
                    DotNetName = "float64",
                },
            };

        /// <summary>
        /// Extract property type from string.
        /// </summary>
        /// <param name="typeString"></param>
        /// <returns></returns>
        public static Type PropertyTypeFromString(string typeString)
        {
            try
            {
                // Either spelling maps to the same type; for example, "float" and "float32" both
                // give typeof(float). An unknown or null string makes Single throw
                // InvalidOperationException, which is turned into null.
                return PropertyTypes.Single(x => x.Alias == typeString || x.DotNetName == typeString).NumericType;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Get alias for property type.
        /// </summary>
        /// <param name="propertyType"></param>
        /// <returns></returns>
        public static string PropertyTypeAliasFromType(Type propertyType)
        {
            try
            {
                // Reverse lookup used when writing headers; a null type or one outside the eight
                // rows returns null.
                return PropertyTypes.Single(x => x.NumericType == (propertyType)).Alias;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// One row of PropertyTypes, pairing a .NET type with its size and its two header
        /// spellings.
        /// </summary>
        public class PropertyTypeInfo
        {
            public Type NumericType { get; set; }

            /// <summary>
            /// Number of bytes the property takes.
            /// </summary>
            public int Bytes { get; set; }

            /// <summary>
            /// Spelling written by FileHeaderString and also accepted by PropertyTypeFromString.
            /// </summary>
            public string Alias { get; set; }

            /// <summary>
            /// Second spelling, accepted when reading but never written.
            /// </summary>
            public string DotNetName { get; set; }
        }
    }
}
