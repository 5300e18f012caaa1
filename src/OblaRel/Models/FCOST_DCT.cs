/*
 * Parses the first line of a comma-separated string into nine string properties, one per column,
 * with the same CsvHelper settings as the other record classes here. Columns past the ninth are
 * ignored, and values keep their raw text.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;

namespace OblaRel
{
    public class FCOST_DCT
    {
        public string UpcWithCheckDigit { get; set; }
        public string UpcFmt { get; set; }
        public string CasePackSize { get; set; }
        public string RecivingPackSize { get; set; }
        public string Warehouse { get; set; }
        public string CaseReceivingBaseCost { get; set; }
        public string JChangeDate { get; set; }
        public string ChangeTime { get; set; }
        public string PrimaryOrderCd { get; set; }

        public FCOST_DCT(string data)
        {
            // Any field the parser flags as bad aborts the constructor with a BadDataException
            // naming the field and the raw record.
            CsvConfiguration csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = args => { throw new BadDataException(args.Context, $"BadDataFound: Bad entry found at field {args.Field}, \n {args.RawRecord}"); },
                Escape = '\'',
                HasHeaderRecord = false,//allows for files with out a header record,
                TrimOptions = TrimOptions.InsideQuotes,//trims whitespace inside quotes,
                Quote = '\'',
            };

            // ASCII encoding turns each character it cannot represent into a question mark before
            // parsing, so an accented character arrives as '?'.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            using (MemoryStream stream = new MemoryStream(buffer))
            using (StreamReader reader = new StreamReader(stream))
            using (CsvReader csv = new CsvReader(reader, csvConfiguration))
            {
                csv.Read();
                int index = 0;
                // Columns map by position, from index 0 to UpcWithCheckDigit through index 8 to
                // PrimaryOrderCd, with index++ advancing after every read.
                this.UpcWithCheckDigit = csv.GetField(index++);
                this.UpcFmt = csv.GetField(index++);
                this.CasePackSize = csv.GetField(index++);
                this.RecivingPackSize = csv.GetField(index++);
                this.Warehouse = csv.GetField(index++);
                this.CaseReceivingBaseCost = csv.GetField(index++);
                this.JChangeDate = csv.GetField(index++);
                this.ChangeTime = csv.GetField(index++);
                this.PrimaryOrderCd = csv.GetField(index++);
            }
        }
    }
}
