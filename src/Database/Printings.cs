/*
 * Plain row type for a print job. It ties an optional object, optional second object and mould to
 * a name, binary content or file path, copy count and printer settings.
 */
using System;

namespace EvraNix.Database
{
    public class Printings
    {
        public int Id { get; set; }
        public Nullable<int> ObjectId { get; set; }
        public Nullable<int> ObjectTypeId { get; set; }
        public Nullable<int> MouldId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Date is always set, while Printed is nullable, so a row can exist with no print time
        /// recorded.
        /// </summary>
        public System.DateTime Date { get; set; }
        public Nullable<System.DateTime> Printed { get; set; }
        /// <summary>
        /// The printable content can travel inline here; FilePath is a separate column for a file
        /// location.
        /// </summary>
        public byte[] BinaryData { get; set; }
        public Nullable<int> PrintingType { get; set; }
        public Nullable<int> Object2Id { get; set; }
        public Nullable<int> ObjectType2Id { get; set; }
        public Nullable<int> CopiesNo { get; set; }
        public string ExternalPrinterName { get; set; }
        public string FilePath { get; set; }
        public string PrintLabel { get; set; }
        public Nullable<bool> SkipPrinter { get; set; }
    }
}
