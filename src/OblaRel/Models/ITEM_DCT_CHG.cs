/*
 * Converts one item change line into twelve string properties taken from columns 0 to 11 in
 * sequence, using the same apostrophe-quoted CsvHelper settings as the other record classes here.
 * Unlike the item add record, no value is derived: UpcWithCheckDigit is stored whole and every
 * field keeps its raw text.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;

namespace OblaRel
{
    public class ITEM_DCT_CHG
    {
        public string UpcWithCheckDigit { get; set; }
        public string DepartmentId { get; set; }
        public string UpcFmt { get; set; }
        public string FamilyGroup { get; set; }
        public string SizeDescr { get; set; }
        public string UomDescr { get; set; }
        public string UnitPriceFactor { get; set; }
        public string PrimaryOrderCd { get; set; }
        public string Warehouse { get; set; }
        public string ExtendedDescr { get; set; }
        public string ShelfTagQty { get; set; }
        public string ShelfTagType { get; set; }

        public ITEM_DCT_CHG(string data)
        {
            // A quote character inside an unquoted field triggers BadDataFound, which throws, so
            // the caller receives no partly built object.
            CsvConfiguration csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = args => { throw new BadDataException(args.Context, $"BadDataFound: Bad entry found at field {args.Field}, \n {args.RawRecord}"); },
                Escape = '\'',
                HasHeaderRecord = false,//allows for files with out a header record,
                TrimOptions = TrimOptions.InsideQuotes,//trims whitespace inside quotes,
                Quote = '\'',
            };

            // The input is re-encoded as ASCII, so non-ASCII characters in ExtendedDescr come back
            // as '?'.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            using (MemoryStream stream = new MemoryStream(buffer))
            using (StreamReader reader = new StreamReader(stream))
            using (CsvReader csv = new CsvReader(reader, csvConfiguration))
            {
                // Only the first line of data is parsed, and later lines are ignored.
                csv.Read();
                var index = 0;
                // Sequential reads put UpcFmt at column 2, Warehouse at column 8 and ShelfTagType
                // at column 11. Inserting a line shifts every later mapping.
                this.UpcWithCheckDigit = csv.GetField(index++);
                this.DepartmentId = csv.GetField(index++);
                this.UpcFmt = csv.GetField(index++);
                this.FamilyGroup = csv.GetField(index++);
                this.SizeDescr = csv.GetField(index++);
                this.UomDescr = csv.GetField(index++);
                this.UnitPriceFactor = csv.GetField(index++);
                this.PrimaryOrderCd = csv.GetField(index++);
                this.Warehouse = csv.GetField(index++);
                this.ExtendedDescr = csv.GetField(index++);
                this.ShelfTagQty = csv.GetField(index++);
                this.ShelfTagType = csv.GetField(index++);
            }
        }
    }
}
