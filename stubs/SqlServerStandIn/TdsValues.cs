// Part of SqlServerStandIn, the stand-in for SQL Server: reads and writes the TDS values of the
// types the library sends and reads (int, bigint, bit, datetime, nvarchar, NULL).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace EvraNix.Stubs
{
    /// <summary>
    /// A parameter of a request, or a column of a result set.
    /// </summary>
    public class TdsField
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsOutput { get; set; }
        public object Value { get; set; }
    }

    internal static class TdsValues
    {
        /// <summary>
        /// SQL_Latin1_General_CP1_CI_AS.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        public static TdsField ReadParameter(BinaryReader r)
        {
            var field = new TdsField { Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)) };
            field.IsOutput = (r.ReadByte() & 0x01) != 0;
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6F:
                    byte size = r.ReadByte();
                    field.Type = type == 0x68 ? "bit" : type == 0x6F ? "datetime" : size == 8 ? "bigint" : "int";
                    byte[] bytes = r.ReadBytes(r.ReadByte());
                    field.Value = bytes.Length == 0 ? null : FromBytes(field.Type, bytes);
                    break;
                case 0xE7:
                    field.Type = "nvarchar";
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    field.Value = maxLength == 0xFFFF ? ReadPartlyLengthPrefixed(r) : ReadText(r, r.ReadUInt16());
                    break;
                default:
                    // Any parameter type other than int, bigint, bit, datetime and nvarchar ends
                    // the request with NotSupportedException in this stub, whereas SQL Server
                    // accepts many more types, such as decimal or varbinary, in an RPC request.
                    throw new NotSupportedException($"TDS type 0x{type:X2} of parameter {field.Name}");
            }
            return field;
        }

        private static object FromBytes(string type, byte[] bytes)
        {
            switch (type)
            {
                case "bit": return bytes[0] != 0;
                case "datetime": return BaseDate.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0));
                case "bigint": return BitConverter.ToInt64(bytes, 0);
                default: return BitConverter.ToInt32(bytes, 0);
            }
        }

        private static string ReadText(BinaryReader r, int length)
        {
            return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
        }

        /// <summary>
        /// nvarchar(max): the total length, then chunks each with its length, up to a zero one.
        /// </summary>
        private static string ReadPartlyLengthPrefixed(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
                text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
            return Encoding.Unicode.GetString(text.ToArray());
        }

        /// <summary>
        /// A value as written in a replies file; NULL (or nothing) is null.
        /// </summary>
        public static object Parse(string type, string text)
        {
            if (text == null || text == "NULL")
                return null;
            switch (type)
            {
                case "int": return int.Parse(text, CultureInfo.InvariantCulture);
                case "bigint": return long.Parse(text, CultureInfo.InvariantCulture);
                case "bit": return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture);
                case "nvarchar": return text;
                default: throw new FormatException($"unknown type '{type}'");
            }
        }

        public static void WriteResultSet(BinaryWriter w, List<TdsField> columns, List<object[]> rows)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (var column in columns)
            {
                // User type is always 0 and the flags always 0x0001, marking every column
                // nullable; SQL Server sets these from each column's definition.
                w.Write(0);
                w.Write((ushort)0x0001);
                WriteTypeInfo(w, column.Type);
                SqlServerStandIn.BVarChar(w, column.Name);
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Count; i++)
                    WriteValue(w, columns[i].Type, row[i]);
            }
        }

        public static void WriteReturnValue(BinaryWriter w, TdsField parameter, string value)
        {
            w.Write((byte)0xAC);
            w.Write((ushort)0);
            SqlServerStandIn.BVarChar(w, parameter.Name);
            w.Write((byte)0x01);
            w.Write(0);
            w.Write((ushort)0x0001);
            WriteTypeInfo(w, parameter.Type);
            WriteValue(w, parameter.Type, Parse(parameter.Type, value));
        }

        private static void WriteTypeInfo(BinaryWriter w, string type)
        {
            if (type == "nvarchar")
            {
                w.Write((byte)0xE7);
                // Every nvarchar column and return value is announced with a maximum of 8000 bytes
                // and this fixed collation, whatever the value; SQL Server sends the declared
                // length and collation of the column or parameter.
                w.Write((ushort)8000);
                w.Write(Collation);
                return;
            }
            w.Write((byte)(type == "bit" ? 0x68 : type == "datetime" ? 0x6F : 0x26));
            w.Write((byte)Size(type));
        }

        private static int Size(string type)
        {
            return type == "bit" ? 1 : type == "int" ? 4 : 8;
        }

        private static void WriteValue(BinaryWriter w, string type, object value)
        {
            if (type == "nvarchar")
            {
                byte[] text = value == null ? null : Encoding.Unicode.GetBytes(value.ToString());
                w.Write((ushort)(text?.Length ?? 0xFFFF));
                if (text != null)
                    w.Write(text);
                return;
            }
            w.Write((byte)(value == null ? 0 : Size(type)));
            if (value == null)
                return;
            switch (type)
            {
                case "bit": w.Write((byte)(Convert.ToBoolean(value) ? 1 : 0)); break;
                case "int": w.Write(Convert.ToInt32(value)); break;
                case "bigint": w.Write(Convert.ToInt64(value)); break;
                default:
                    var date = Convert.ToDateTime(value);
                    w.Write((int)(date.Date - BaseDate).TotalDays);
                    w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
            }
        }
    }
}
