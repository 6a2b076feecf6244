// Stand-in for the csmatio library's MAT-file reader and writer (not available), written from the
// public MAT-file Level 5 format spec: little-endian files only; the writer writes cell, char and
// real double arrays, the reader reads back real double matrices by name and skips other classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using csmatio.types;

namespace csmatio.io
{
    /// <summary>Writes the whole file in its constructor.</summary>
    public class MatFileWriter
    {
        public MatFileWriter(string fileName, ICollection<MLArray> data, bool compress)
        {
            using (var file = new BinaryWriter(File.Create(fileName)))
            {
                var text = "MATLAB 5.0 MAT-file, Created on: "
                           + DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture);
                file.Write(Encoding.ASCII.GetBytes(text.PadRight(116)));
                file.Write(new byte[8]); // no subsystem data
                file.Write((short)0x0100);
                file.Write(new[] { (byte)'I', (byte)'M' });

                foreach (var array in data)
                {
                    var element = new MemoryStream();
                    WriteMatrix(new BinaryWriter(element), array, array.Name);
                    var bytes = element.GetBuffer();
                    var length = (int)element.Length;
                    if (compress)
                    {
                        var zlib = Compress(bytes, length);
                        file.Write(MatFileFormat.MiCompressed);
                        file.Write(zlib.Length);
                        file.Write(zlib);
                    }
                    else
                    {
                        file.Write(bytes, 0, length);
                    }
                }
            }
        }

        /// <summary>Writes one miMATRIX element; a null array is an empty 0x0 double matrix.</summary>
        private static void WriteMatrix(BinaryWriter w, MLArray array, string name)
        {
            w.Write(MatFileFormat.MiMatrix);
            var lengthAt = w.BaseStream.Position;
            w.Write(0);
            var start = w.BaseStream.Position;

            var cell = array as MLCell;
            var chars = array as MLChar;
            var matrix = array as MLDouble;
            int arrayClass;
            int[] dims;
            if (cell != null) { arrayClass = MatFileFormat.MxCellClass; dims = cell.Dims; }
            else if (chars != null) { arrayClass = MatFileFormat.MxCharClass; dims = new[] { 1, chars.Value.Length }; }
            else if (matrix != null) { arrayClass = MatFileFormat.MxDoubleClass; dims = new[] { matrix.M, matrix.N }; }
            else if (array == null) { arrayClass = MatFileFormat.MxDoubleClass; dims = new[] { 0, 0 }; }
            else { throw new NotSupportedException("Cannot write a " + array.GetType().Name + "."); }

            w.Write(MatFileFormat.MiUInt32);
            w.Write(8);
            w.Write(arrayClass); // no complex, global or logical flags
            w.Write(0);

            w.Write(MatFileFormat.MiInt32);
            w.Write(dims.Length * 4);
            foreach (var d in dims) { w.Write(d); }
            Pad(w, dims.Length * 4);

            var nameBytes = Encoding.ASCII.GetBytes(name);
            w.Write(MatFileFormat.MiInt8);
            w.Write(nameBytes.Length);
            w.Write(nameBytes);
            Pad(w, nameBytes.Length);

            if (cell != null)
            {
                // Cells inside a cell carry no name.
                foreach (var c in cell.Cells) { WriteMatrix(w, c, ""); }
            }
            else if (chars != null)
            {
                w.Write(MatFileFormat.MiUInt16);
                w.Write(chars.Value.Length * 2);
                foreach (var c in chars.Value) { w.Write((ushort)c); }
                Pad(w, chars.Value.Length * 2);
            }
            else
            {
                var values = matrix == null ? new double[0] : matrix.ColumnMajor;
                w.Write(MatFileFormat.MiDouble);
                w.Write(values.Length * 8);
                foreach (var v in values) { w.Write(v); }
            }

            var end = w.BaseStream.Position;
            w.BaseStream.Position = lengthAt;
            w.Write((int)(end - start));
            w.BaseStream.Position = end;
        }

        private static void Pad(BinaryWriter w, int length)
        {
            w.Write(new byte[(8 - length % 8) % 8]);
        }

        /// <summary>A zlib stream: header, raw deflate data, big-endian Adler-32 of the input.</summary>
        private static byte[] Compress(byte[] bytes, int length)
        {
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (var deflater = new DeflateStream(zlib, CompressionMode.Compress, true))
            {
                deflater.Write(bytes, 0, length);
            }
            var adler = MatFileFormat.Adler32(bytes, length);
            for (var shift = 24; shift >= 0; shift -= 8) { zlib.WriteByte((byte)(adler >> shift)); }
            return zlib.ToArray();
        }
    }

    /// <summary>Reads the whole file in its constructor and keeps its real double matrices.</summary>
    public class MatFileReader
    {
        private readonly Dictionary<string, MLArray> _arrays = new Dictionary<string, MLArray>();

        public MatFileReader(string fileName)
        {
            var bytes = File.ReadAllBytes(fileName);
            if (bytes.Length < 128 || BitConverter.ToUInt16(bytes, 124) != 0x0100 || bytes[126] != 'I' || bytes[127] != 'M')
            {
                throw new InvalidDataException("Not a little-endian MAT-file Level 5: " + fileName);
            }

            var r = new BinaryReader(new MemoryStream(bytes, 128, bytes.Length - 128));
            while (r.BaseStream.Length - r.BaseStream.Position >= 8)
            {
                var type = r.ReadInt32();
                var length = r.ReadInt32();
                var data = r.ReadBytes(length);
                if (data.Length != length) { throw new EndOfStreamException("Truncated MAT-file: " + fileName); }
                if (type == MatFileFormat.MiCompressed)
                {
                    // A compressed element holds one whole element, tag included, and is not padded.
                    var inner = new BinaryReader(new MemoryStream(Inflate(data)));
                    var innerType = inner.ReadInt32();
                    var innerLength = inner.ReadInt32();
                    if (innerType == MatFileFormat.MiMatrix) { ReadMatrix(inner.ReadBytes(innerLength)); }
                }
                else
                {
                    if (type == MatFileFormat.MiMatrix) { ReadMatrix(data); }
                    r.BaseStream.Position += (8 - length % 8) % 8;
                }
            }
        }

        /// <summary>The real double matrix of that name, or null if the file holds none.</summary>
        public MLArray GetMLArray(string name)
        {
            MLArray array;
            return _arrays.TryGetValue(name, out array) ? array : null;
        }

        /// <summary>Keeps a real double matrix; more than two dimensions fold into the columns.</summary>
        private void ReadMatrix(byte[] body)
        {
            if (body.Length == 0) { return; }
            var r = new BinaryReader(new MemoryStream(body));
            int type;
            var flags = ReadElement(r, out type);
            var dims = ToDoubles(ReadElement(r, out type), type);
            var name = Encoding.ASCII.GetString(ReadElement(r, out type));
            if (flags[0] != MatFileFormat.MxDoubleClass) { return; }

            // The complex flag in the second byte of the flags is never read, so only the real
            // part of a complex double matrix is kept, whereas csmatio reads such a matrix with
            // its imaginary part as well.
            var real = ToDoubles(ReadElement(r, out type), type);
            var columns = 1;
            for (var i = 1; i < dims.Length; i++) { columns *= (int)dims[i]; }
            if (real.Length != (int)dims[0] * columns) { throw new InvalidDataException("Bad size of matrix " + name + "."); }
            _arrays[name] = new MLDouble(name, real, (int)dims[0], columns);
        }

        /// <summary>Reads one data element, in the small or the normal format, padding skipped.</summary>
        private static byte[] ReadElement(BinaryReader r, out int type)
        {
            var tag = r.ReadUInt32();
            if ((tag >> 16) != 0)
            {
                type = (int)(tag & 0xFFFF);
                var small = r.ReadBytes(4);
                Array.Resize(ref small, (int)(tag >> 16));
                return small;
            }
            type = (int)tag;
            var length = r.ReadInt32();
            var data = r.ReadBytes(length);
            if (data.Length != length) { throw new EndOfStreamException("Truncated data element."); }
            r.BaseStream.Position += (8 - length % 8) % 8;
            return data;
        }

        private static double[] ToDoubles(byte[] data, int type)
        {
            int size;
            switch (type)
            {
                case 1: case 2: size = 1; break;                 // miINT8, miUINT8
                case 3: case 4: size = 2; break;                 // miINT16, miUINT16
                case 5: case 6: case 7: size = 4; break;         // miINT32, miUINT32, miSINGLE
                case 9: case 12: case 13: size = 8; break;       // miDOUBLE, miINT64, miUINT64
                default: throw new InvalidDataException("Unexpected numeric data type " + type + ".");
            }
            var values = new double[data.Length / size];
            for (var i = 0; i < values.Length; i++)
            {
                var at = i * size;
                switch (type)
                {
                    case 1: values[i] = (sbyte)data[at]; break;
                    case 2: values[i] = data[at]; break;
                    case 3: values[i] = BitConverter.ToInt16(data, at); break;
                    case 4: values[i] = BitConverter.ToUInt16(data, at); break;
                    case 5: values[i] = BitConverter.ToInt32(data, at); break;
                    case 6: values[i] = BitConverter.ToUInt32(data, at); break;
                    case 7: values[i] = BitConverter.ToSingle(data, at); break;
                    case 9: values[i] = BitConverter.ToDouble(data, at); break;
                    case 12: values[i] = BitConverter.ToInt64(data, at); break;
                    case 13: values[i] = BitConverter.ToUInt64(data, at); break;
                }
            }
            return values;
        }

        /// <summary>Unpacks a zlib stream, checking its header and Adler-32.</summary>
        private static byte[] Inflate(byte[] zlib)
        {
            if (zlib.Length < 6 || (zlib[0] & 0x0F) != 8 || ((zlib[0] << 8) | zlib[1]) % 31 != 0 || (zlib[1] & 0x20) != 0)
            {
                throw new InvalidDataException("Bad zlib header in a compressed element.");
            }
            var output = new MemoryStream();
            using (var inflater = new DeflateStream(new MemoryStream(zlib, 2, zlib.Length - 6), CompressionMode.Decompress))
            {
                inflater.CopyTo(output);
            }
            var bytes = output.ToArray();
            var at = zlib.Length - 4;
            var adler = (uint)(zlib[at] << 24 | zlib[at + 1] << 16 | zlib[at + 2] << 8 | zlib[at + 3]);
            if (MatFileFormat.Adler32(bytes, bytes.Length) != adler)
            {
                throw new InvalidDataException("Adler-32 mismatch in a compressed element.");
            }
            return bytes;
        }
    }

    /// <summary>Data and array type codes of the MAT-file Level 5 format, and zlib's checksum.</summary>
    internal static class MatFileFormat
    {
        public const int MiInt8 = 1, MiUInt16 = 4, MiInt32 = 5, MiUInt32 = 6, MiDouble = 9, MiMatrix = 14, MiCompressed = 15;
        public const int MxCellClass = 1, MxCharClass = 4, MxDoubleClass = 6;

        public static uint Adler32(byte[] data, int length)
        {
            uint a = 1, b = 0;
            for (var i = 0; i < length;)
            {
                // 5552 bytes is the most that can be summed before the 32-bit sums may overflow.
                var end = Math.Min(length, i + 5552);
                for (; i < end; i++)
                {
                    a += data[i];
                    b += a;
                }
                a %= 65521;
                b %= 65521;
            }
            return (b << 16) | a;
        }
    }
}
