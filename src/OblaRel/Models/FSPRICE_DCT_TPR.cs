/*
 * Parses a temporary price reduction line into sixteen string properties taken from columns 0 to
 * 15 in order, ignoring any further columns and any further lines. The CsvHelper settings match
 * the other record classes here: apostrophe as quote and escape, no header, trimming inside
 * quotes, and an exception on bad data. Its layout shares columns 0 to 8 and 14 to 15 with the
 * sale price record class.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;

namespace OblaRel
{
    public class FSPRICE_DCT_TPR
    {
        public string UpcWithCheckDigit { get; set; }
        public string UpcFmt { get; set; }
        public string PriceReason { get; set; }
        public string JPriceStartDate { get; set; }
        public string StartTime { get; set; }
        public string Level { get; set; }
        public string Warehouse { get; set; }
        public string PrimaryOrderCd { get; set; }
        public string UnitPriceFactor { get; set; }
        public string TprAmt { get; set; }
        public string TprMult { get; set; }
        public string JTprStartDate { get; set; }
        public string JTprEndDate { get; set; }
        public string TprPriceMethod { get; set; }
        public string PriceTypePrecedenceCd { get; set; }
        public string PriceTypeCd { get; set; }

        public FSPRICE_DCT_TPR(string data)
        {
            // With the escape equal to the quote, two apostrophes inside a quoted field yield one,
            // as in 'CAN''T' read as CAN'T.
            CsvConfiguration csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = args => { throw new BadDataException(args.Context, $"BadDataFound: Bad entry found at field {args.Field}, \n {args.RawRecord}"); },
                Escape = '\'',
                HasHeaderRecord = false,//allows for files with out a header record,
                TrimOptions = TrimOptions.InsideQuotes,//trims whitespace inside quotes,
                Quote = '\'',
            };

            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            using (MemoryStream stream = new MemoryStream(buffer))
            using (StreamReader reader = new StreamReader(stream))
            using (CsvReader csv = new CsvReader(reader, csvConfiguration))
            {
                // Read positions the parser on the first record, which every GetField call below
                // reads from.
                csv.Read();
                int index = 0;
                this.UpcWithCheckDigit = csv.GetField(index++);
                this.UpcFmt = csv.GetField(index++);
                this.PriceReason = csv.GetField(index++);
                this.JPriceStartDate = csv.GetField(index++);
                this.StartTime = csv.GetField(index++);
                this.Level = csv.GetField(index++);
                this.Warehouse = csv.GetField(index++);
                this.PrimaryOrderCd = csv.GetField(index++);
                this.UnitPriceFactor = csv.GetField(index++);
                // Column 9 holds TprAmt and column 10 holds TprMult, the opposite order from the
                // sale price record.
                this.TprAmt = csv.GetField(index++);
                this.TprMult = csv.GetField(index++);
                this.JTprStartDate = csv.GetField(index++);
                this.JTprEndDate = csv.GetField(index++);
                // TprPriceMethod is column 13, followed by the precedence code in column 14 and
                // the type code in column 15.
                this.TprPriceMethod = csv.GetField(index++);
                this.PriceTypePrecedenceCd = csv.GetField(index++);
                this.PriceTypeCd = csv.GetField(index++);
            }
        }
    }
}
