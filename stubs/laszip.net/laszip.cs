// STAND-IN for the laszip.net package (not served by any registry reachable here).
// It holds only the members that GarviTor calls (laszip_dll, laszip_header, laszip_point) and
// reads and writes real, uncompressed LAS files: versions 1.0 to 1.4, point data formats 0 to 10,
// the public header block, variable length records, user data, scale and offset, extra bytes.
// LASzip compression is NOT rebuilt: a writer asked to compress stores plain LAS records (which
// this reader reads back), and a truly LASzip-compressed file (or one that is not LAS) is refused:
// laszip_open_reader throws with the reason, which laszip_get_error also gives, so a caller that
// catches exceptions reports the failure instead of an empty cloud. No point is ever misread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace laszip.net
{
    /// <summary>The public header block of a LAS file.</summary>
    public class laszip_header
    {
        /// <summary>
        /// laszip_dll keeps one current header and one current point that callers read and fill.
        /// Opening a reader parses the header block, variable length records and user data into a
        /// new header and seeks to the first record, and each laszip_read_point decodes the next
        /// record into that same point object, overwriting it. A writer writes the header once,
        /// when it is opened, after recomputing the sizes and offsets, and each laszip_write_point
        /// encodes the current point at the header's record length. Failures return 1 and keep
        /// their message for laszip_get_error, and laszip_clean closes any stream and resets both
        /// objects.
        /// </summary>
        public ushort file_source_ID;
        public byte version_major = 1;
        public byte version_minor = 2;
        public ushort file_creation_day;
        public ushort file_creation_year;
        public ushort header_size = 227;
        public uint offset_to_point_data = 227;
        public byte point_data_format;
        public ushort point_data_record_length = 20;
        public uint number_of_point_records;
        public uint[] number_of_points_by_return = new uint[5];
        public double x_scale_factor = 0.01;
        public double y_scale_factor = 0.01;
        public double z_scale_factor = 0.01;
        public double x_offset;
        public double y_offset;
        public double z_offset;
        public double max_x;
        public double min_x;
        public double max_y;
        public double min_y;
        public double max_z;
        public double min_z;
        public ulong extended_number_of_point_records;
        public ulong[] extended_number_of_points_by_return = new ulong[15];
        public uint user_data_after_header_size;

        // Kept so that a header read from a file is written back whole.
        internal ushort global_encoding;
        internal byte[] project_ID = new byte[16];
        internal byte[] system_identifier = Ascii("GarviTor", 32);
        internal byte[] generating_software = Ascii("laszip.net stand-in", 32);
        internal byte[] user_data_in_header = new byte[0];
        internal List<byte[]> vlrs = new List<byte[]>();
        internal byte[] user_data_after_header = new byte[0];

        internal static byte[] Ascii(string text, int length)
        {
            var bytes = new byte[length];
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, length), bytes, 0);
            return bytes;
        }
    }

    /// <summary>One point record. Coordinates are the stored integers (before scale and offset).</summary>
    public class laszip_point
    {
        public int X;
        public int Y;
        public int Z;
        public ushort intensity;
        public byte return_number;
        public byte number_of_returns_of_given_pulse;
        public byte scan_direction_flag;
        public byte edge_of_flight_line;
        public byte classification;
        public sbyte scan_angle_rank;
        public byte user_data;
        public ushort point_source_ID;
        public double gps_time;
        /// <summary>Red, green, blue and near infrared.</summary>
        public ushort[] rgb = new ushort[4];
        public byte extended_point_type;
        public byte extended_scanner_channel;
        public byte extended_classification_flags;
        public byte extended_classification;
        public byte extended_return_number;
        public byte extended_number_of_returns_of_given_pulse;
        public short extended_scan_angle;
        public int num_extra_bytes;

        internal byte[] wave_packet = new byte[29];
        internal byte[] extra_bytes = new byte[0];
    }

    /// <summary>Reader or writer of one LAS file, with the current header and point.</summary>
    public class laszip_dll
    {
        private const ushort s_LaszipVlrRecordId = 22204;

        public laszip_header header = new laszip_header();
        public laszip_point point = new laszip_point();

        private string m_Error = "";
        private Stream m_Stream;
        private bool m_LeaveOpen;
        private BinaryReader m_Reader;
        private BinaryWriter m_Writer;
        private long m_PointsRead;

        public string laszip_get_error() => m_Error;

        /// <summary>Forgets any file and resets the header and point to their defaults.</summary>
        public int laszip_clean()
        {
            Close();
            header = new laszip_header();
            point = new laszip_point();
            m_Error = "";
            return 0;
        }

        #region Reading

        public int laszip_open_reader(Stream stream, ref bool is_compressed, bool leaveOpen)
        {
            m_Stream = stream;
            m_LeaveOpen = leaveOpen;
            m_Reader = new BinaryReader(stream, Encoding.ASCII, true);
            m_PointsRead = 0;
            try
            {
                var read = ReadHeader(m_Reader);
                var compressed = (read.point_data_format & 0xC0) != 0 || read.vlrs.Exists(IsLaszipVlr);
                is_compressed = compressed;
                if (compressed)
                {
                    // Refused: its points are not read, so none can be misread.
                    header = new laszip_header();
                    Fail("The file holds LASzip-compressed points, which this laszip.net stand-in cannot decompress.");
                    throw new NotSupportedException(m_Error);
                }
                header = read;
                point = new laszip_point();
                return laszip_seek_point(0);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException)
            {
                header = new laszip_header();
                Fail("Not a readable LAS file (" + ex.Message + ").");
                throw new InvalidDataException(m_Error, ex);
            }
        }

        public int laszip_seek_point(long index)
        {
            if (m_Reader == null)
                return Fail("No reader is open.");
            m_Stream.Seek(header.offset_to_point_data + index * header.point_data_record_length, SeekOrigin.Begin);
            m_PointsRead = index;
            return 0;
        }

        public int laszip_read_point()
        {
            if (m_Reader == null)
                return Fail("No reader is open.");
            var record = m_Reader.ReadBytes(header.point_data_record_length);
            if (record.Length < header.point_data_record_length)
                return Fail($"The file ends before point {m_PointsRead}.");
            DecodePoint(record, header.point_data_format, point);
            m_PointsRead++;
            return 0;
        }

        public int laszip_close_reader()
        {
            Close();
            return 0;
        }

        #endregion

        #region Writing

        public int laszip_open_writer(string file_name, bool compress)
        {
            try
            {
                return laszip_open_writer(new FileStream(file_name, FileMode.Create, FileAccess.Write), compress, false);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Fail("Cannot create " + file_name + " (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Writes the header at once. Asked to compress, it stores plain LAS records all the same.
        /// </summary>
        public int laszip_open_writer(Stream stream, bool compress, bool leaveOpen)
        {
            var format = header.point_data_format;
            if (header.version_major != 1 || header.version_minor > 4 || format > 10 || header.point_data_record_length < StandardRecordLength(format))
                return Fail($"Cannot write LAS {header.version_major}.{header.version_minor} point data format {format} with {header.point_data_record_length}-byte records.");
            m_Stream = stream;
            m_LeaveOpen = leaveOpen;
            m_Writer = new BinaryWriter(stream, Encoding.ASCII, true);
            WriteHeader(m_Writer, header);
            return 0;
        }

        /// <summary>Copies a point (such as one just read) into the writer's point.</summary>
        public int laszip_set_point(laszip_point source)
        {
            point.X = source.X; point.Y = source.Y; point.Z = source.Z;
            point.intensity = source.intensity;
            point.return_number = source.return_number;
            point.number_of_returns_of_given_pulse = source.number_of_returns_of_given_pulse;
            point.scan_direction_flag = source.scan_direction_flag;
            point.edge_of_flight_line = source.edge_of_flight_line;
            point.classification = source.classification;
            point.scan_angle_rank = source.scan_angle_rank;
            point.user_data = source.user_data;
            point.point_source_ID = source.point_source_ID;
            point.gps_time = source.gps_time;
            Array.Copy(source.rgb, point.rgb, 4);
            point.extended_point_type = source.extended_point_type;
            point.extended_scanner_channel = source.extended_scanner_channel;
            point.extended_classification_flags = source.extended_classification_flags;
            point.extended_classification = source.extended_classification;
            point.extended_return_number = source.extended_return_number;
            point.extended_number_of_returns_of_given_pulse = source.extended_number_of_returns_of_given_pulse;
            point.extended_scan_angle = source.extended_scan_angle;
            point.num_extra_bytes = source.num_extra_bytes;
            point.wave_packet = (byte[])source.wave_packet.Clone();
            point.extra_bytes = (byte[])source.extra_bytes.Clone();
            return 0;
        }

        /// <summary>Sets the point's stored integers from real coordinates, by the header's scale and offset.</summary>
        public int laszip_set_coordinates(double[] coordinates)
        {
            point.X = (int)Math.Round((coordinates[0] - header.x_offset) / header.x_scale_factor);
            point.Y = (int)Math.Round((coordinates[1] - header.y_offset) / header.y_scale_factor);
            point.Z = (int)Math.Round((coordinates[2] - header.z_offset) / header.z_scale_factor);
            return 0;
        }

        public int laszip_write_point()
        {
            if (m_Writer == null)
                return Fail("No writer is open.");
            m_Writer.Write(EncodePoint(point, header.point_data_format, header.point_data_record_length));
            return 0;
        }

        public int laszip_close_writer()
        {
            if (m_Writer == null)
                return Fail("No writer is open.");
            m_Writer.Flush();
            Close();
            return 0;
        }

        #endregion

        private int Fail(string message)
        {
            m_Error = message;
            return 1;
        }

        private void Close()
        {
            m_Reader?.Dispose();
            m_Writer?.Dispose();
            if (!m_LeaveOpen)
                m_Stream?.Dispose();
            m_Reader = null;
            m_Writer = null;
            m_Stream = null;
        }

        private static bool IsLaszipVlr(byte[] vlr) =>
            Encoding.ASCII.GetString(vlr, 2, 16).TrimEnd('\0') == "laszip encoded" && BitConverter.ToUInt16(vlr, 18) == s_LaszipVlrRecordId;

        #region Header

        private static laszip_header ReadHeader(BinaryReader reader)
        {
            var h = new laszip_header();
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "LASF")
                throw new InvalidDataException("no LASF signature");
            h.file_source_ID = reader.ReadUInt16();
            h.global_encoding = reader.ReadUInt16();
            h.project_ID = reader.ReadBytes(16);
            h.version_major = reader.ReadByte();
            h.version_minor = reader.ReadByte();
            h.system_identifier = reader.ReadBytes(32);
            h.generating_software = reader.ReadBytes(32);
            h.file_creation_day = reader.ReadUInt16();
            h.file_creation_year = reader.ReadUInt16();
            h.header_size = reader.ReadUInt16();
            h.offset_to_point_data = reader.ReadUInt32();
            var numberOfVlrs = reader.ReadUInt32();
            h.point_data_format = reader.ReadByte();
            h.point_data_record_length = reader.ReadUInt16();
            h.number_of_point_records = reader.ReadUInt32();
            for (int i = 0; i < 5; i++)
                h.number_of_points_by_return[i] = reader.ReadUInt32();
            h.x_scale_factor = reader.ReadDouble();
            h.y_scale_factor = reader.ReadDouble();
            h.z_scale_factor = reader.ReadDouble();
            h.x_offset = reader.ReadDouble();
            h.y_offset = reader.ReadDouble();
            h.z_offset = reader.ReadDouble();
            h.max_x = reader.ReadDouble();
            h.min_x = reader.ReadDouble();
            h.max_y = reader.ReadDouble();
            h.min_y = reader.ReadDouble();
            h.max_z = reader.ReadDouble();
            h.min_z = reader.ReadDouble();
            var read = 227;
            if (h.version_minor >= 3)
            {
                reader.ReadUInt64();    // start of waveform data packet record: not kept
                read = 235;
            }
            if (h.version_minor >= 4)
            {
                reader.ReadUInt64();    // extended VLRs: not kept
                reader.ReadUInt32();
                h.extended_number_of_point_records = reader.ReadUInt64();
                for (int i = 0; i < 15; i++)
                    h.extended_number_of_points_by_return[i] = reader.ReadUInt64();
                read = 375;
            }
            else
            {
                h.extended_number_of_point_records = h.number_of_point_records;
                for (int i = 0; i < 5; i++)
                    h.extended_number_of_points_by_return[i] = h.number_of_points_by_return[i];
            }
            if (h.header_size < read)
                throw new InvalidDataException($"header size {h.header_size} is too small for LAS 1.{h.version_minor}");
            h.user_data_in_header = reader.ReadBytes(h.header_size - read);

            long position = h.header_size;
            for (uint i = 0; i < numberOfVlrs; i++)
            {
                var vlrHeader = reader.ReadBytes(54);
                if (vlrHeader.Length < 54)
                    throw new InvalidDataException("truncated variable length record");
                var length = BitConverter.ToUInt16(vlrHeader, 20);
                var vlr = new byte[54 + length];
                vlrHeader.CopyTo(vlr, 0);
                reader.ReadBytes(length).CopyTo(vlr, 54);
                h.vlrs.Add(vlr);
                position += vlr.Length;
            }
            if (h.offset_to_point_data < position)
                throw new InvalidDataException("point data offset lies inside the header");
            h.user_data_after_header = reader.ReadBytes((int)(h.offset_to_point_data - position));
            h.user_data_after_header_size = (uint)h.user_data_after_header.Length;
            return h;
        }

        /// <summary>
        /// Writes the header as it stands, but for the sizes and offsets, which follow from the
        /// version and the records written after it.
        /// </summary>
        private static void WriteHeader(BinaryWriter writer, laszip_header h)
        {
            var standardSize = h.version_minor >= 4 ? 375 : h.version_minor == 3 ? 235 : 227;
            if (h.header_size < standardSize)
                h.header_size = (ushort)standardSize;
            Array.Resize(ref h.user_data_in_header, h.header_size - standardSize);
            Array.Resize(ref h.user_data_after_header, (int)h.user_data_after_header_size);
            var vlrBytes = 0;
            h.vlrs.ForEach(v => vlrBytes += v.Length);
            h.offset_to_point_data = (uint)(h.header_size + vlrBytes + h.user_data_after_header_size);

            writer.Write(Encoding.ASCII.GetBytes("LASF"));
            writer.Write(h.file_source_ID);
            writer.Write(h.global_encoding);
            writer.Write(h.project_ID, 0, 16);
            writer.Write(h.version_major);
            writer.Write(h.version_minor);
            writer.Write(h.system_identifier, 0, 32);
            writer.Write(h.generating_software, 0, 32);
            writer.Write(h.file_creation_day);
            writer.Write(h.file_creation_year);
            writer.Write(h.header_size);
            writer.Write(h.offset_to_point_data);
            writer.Write((uint)h.vlrs.Count);
            writer.Write(h.point_data_format);
            writer.Write(h.point_data_record_length);
            writer.Write(h.number_of_point_records);
            for (int i = 0; i < 5; i++)
                writer.Write(h.number_of_points_by_return[i]);
            foreach (var value in new[] { h.x_scale_factor, h.y_scale_factor, h.z_scale_factor, h.x_offset, h.y_offset, h.z_offset,
                                          h.max_x, h.min_x, h.max_y, h.min_y, h.max_z, h.min_z })
                writer.Write(value);
            if (h.version_minor >= 3)
                writer.Write(0UL);
            if (h.version_minor >= 4)
            {
                writer.Write(0UL);
                writer.Write(0U);
                writer.Write(h.extended_number_of_point_records);
                for (int i = 0; i < 15; i++)
                    writer.Write(h.extended_number_of_points_by_return[i]);
            }
            writer.Write(h.user_data_in_header);
            h.vlrs.ForEach(writer.Write);
            writer.Write(h.user_data_after_header);
        }

        #endregion

        #region Point records

        private static bool HasGpsTime(byte format) => format != 0 && format != 2;
        private static bool HasRgb(byte format) => format == 2 || format == 3 || format == 5 || format == 7 || format == 8 || format == 10;
        private static bool HasNir(byte format) => format == 8 || format == 10;
        private static bool HasWavePacket(byte format) => format == 4 || format == 5 || format == 9 || format == 10;

        private static int StandardRecordLength(byte format)
        {
            var length = format >= 6 ? 30 : 20;
            if (format < 6 && HasGpsTime(format)) length += 8;
            if (HasRgb(format)) length += 6;
            if (HasNir(format)) length += 2;
            if (HasWavePacket(format)) length += 29;
            return length;
        }

        private static void DecodePoint(byte[] r, byte format, laszip_point p)
        {
            p.X = BitConverter.ToInt32(r, 0);
            p.Y = BitConverter.ToInt32(r, 4);
            p.Z = BitConverter.ToInt32(r, 8);
            p.intensity = BitConverter.ToUInt16(r, 12);
            int at;
            if (format < 6)
            {
                p.return_number = (byte)(r[14] & 7);
                p.number_of_returns_of_given_pulse = (byte)((r[14] >> 3) & 7);
                p.scan_direction_flag = (byte)((r[14] >> 6) & 1);
                p.edge_of_flight_line = (byte)(r[14] >> 7);
                p.classification = r[15];
                p.scan_angle_rank = (sbyte)r[16];
                p.user_data = r[17];
                p.point_source_ID = BitConverter.ToUInt16(r, 18);
                at = 20;
                p.gps_time = 0;
                if (HasGpsTime(format))
                {
                    p.gps_time = BitConverter.ToDouble(r, at);
                    at += 8;
                }
                p.extended_point_type = 0;
            }
            else
            {
                p.extended_return_number = p.return_number = (byte)(r[14] & 15);
                p.extended_number_of_returns_of_given_pulse = p.number_of_returns_of_given_pulse = (byte)(r[14] >> 4);
                p.extended_classification_flags = (byte)(r[15] & 15);
                p.extended_scanner_channel = (byte)((r[15] >> 4) & 3);
                p.scan_direction_flag = (byte)((r[15] >> 6) & 1);
                p.edge_of_flight_line = (byte)(r[15] >> 7);
                p.extended_classification = p.classification = r[16];
                p.user_data = r[17];
                p.extended_scan_angle = BitConverter.ToInt16(r, 18);
                p.scan_angle_rank = (sbyte)Math.Clamp(Math.Round(p.extended_scan_angle * 0.006), -90, 90);
                p.point_source_ID = BitConverter.ToUInt16(r, 20);
                p.gps_time = BitConverter.ToDouble(r, 22);
                p.extended_point_type = 1;
                at = 30;
            }
            Array.Clear(p.rgb);
            if (HasRgb(format))
            {
                for (int i = 0; i < 3; i++, at += 2)
                    p.rgb[i] = BitConverter.ToUInt16(r, at);
            }
            if (HasNir(format))
            {
                p.rgb[3] = BitConverter.ToUInt16(r, at);
                at += 2;
            }
            if (HasWavePacket(format))
            {
                Array.Copy(r, at, p.wave_packet, 0, 29);
                at += 29;
            }
            p.extra_bytes = r.AsSpan(at).ToArray();
            p.num_extra_bytes = p.extra_bytes.Length;
        }

        private static byte[] EncodePoint(laszip_point p, byte format, int recordLength)
        {
            var r = new byte[recordLength];
            BitConverter.TryWriteBytes(r.AsSpan(0), p.X);
            BitConverter.TryWriteBytes(r.AsSpan(4), p.Y);
            BitConverter.TryWriteBytes(r.AsSpan(8), p.Z);
            BitConverter.TryWriteBytes(r.AsSpan(12), p.intensity);
            int at;
            if (format < 6)
            {
                r[14] = (byte)((p.return_number & 7) | (p.number_of_returns_of_given_pulse & 7) << 3 | (p.scan_direction_flag & 1) << 6 | (p.edge_of_flight_line & 1) << 7);
                r[15] = p.classification;
                r[16] = (byte)p.scan_angle_rank;
                r[17] = p.user_data;
                BitConverter.TryWriteBytes(r.AsSpan(18), p.point_source_ID);
                at = 20;
                if (HasGpsTime(format))
                {
                    BitConverter.TryWriteBytes(r.AsSpan(at), p.gps_time);
                    at += 8;
                }
            }
            else
            {
                var scanAngle = p.extended_scan_angle != 0 || p.scan_angle_rank == 0 ? p.extended_scan_angle : (short)Math.Round(p.scan_angle_rank / 0.006);
                r[14] = (byte)((p.return_number & 15) | (p.number_of_returns_of_given_pulse & 15) << 4);
                r[15] = (byte)((p.extended_classification_flags & 15) | (p.extended_scanner_channel & 3) << 4 | (p.scan_direction_flag & 1) << 6 | (p.edge_of_flight_line & 1) << 7);
                r[16] = p.classification;
                r[17] = p.user_data;
                BitConverter.TryWriteBytes(r.AsSpan(18), scanAngle);
                BitConverter.TryWriteBytes(r.AsSpan(20), p.point_source_ID);
                BitConverter.TryWriteBytes(r.AsSpan(22), p.gps_time);
                at = 30;
            }
            if (HasRgb(format))
            {
                for (int i = 0; i < 3; i++, at += 2)
                    BitConverter.TryWriteBytes(r.AsSpan(at), p.rgb[i]);
            }
            if (HasNir(format))
            {
                BitConverter.TryWriteBytes(r.AsSpan(at), p.rgb[3]);
                at += 2;
            }
            if (HasWavePacket(format))
            {
                Array.Copy(p.wave_packet, 0, r, at, 29);
                at += 29;
            }
            Array.Copy(p.extra_bytes, 0, r, at, Math.Min(p.extra_bytes.Length, recordLength - at));
            return r;
        }

        #endregion
    }
}
