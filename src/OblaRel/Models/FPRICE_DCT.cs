/*
 * Builds a price record from one line of comma-separated text, copying its first sixteen columns
 * into string properties in column order. The constructor parses with CsvHelper over an in-memory
 * ASCII copy of the input, treating the first line as data rather than a header, and reads no
 * later lines. Nothing is converted, so PriceAmt, PriceMult and the date and time fields hold
 * exactly the text found.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;

namespace OblaRel
{
    public class FPRICE_DCT
    {
        public string UpcWithCheckDigit { get; set; }
        public string UpcFmt { get; set; }
        public string PriceAmt { get; set; }
        public string PriceMult { get; set; }
        public string PriceMixMatch { get; set; }
        public string PriceMethod { get; set; }
        public string PriceReason { get; set; }
        public string JStartDate { get; set; }
        public string StartTime { get; set; }
        public string Originator { get; set; }
        public string Level { get; set; }
        public string Warehouse { get; set; }
        public string PrimaryOrderCd { get; set; }
        public string UnitPriceFactor { get; set; }
        public string PriceTypePrecedence { get; set; }
        public string PriceTypeCd { get; set; }

        public FPRICE_DCT(string data)
        {
            // Trimming applies only inside apostrophe quotes: ' 1.99 ' becomes 1.99, while an
            // unquoted value keeps its surrounding spaces.
            CsvConfiguration csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = args => { throw new BadDataException(args.Context, $"BadDataFound: Bad entry found at field {args.Field}, \n {args.RawRecord}"); },
                Escape = '\'',
                HasHeaderRecord = false,//allows for files with out a header record,
                TrimOptions = TrimOptions.InsideQuotes,//trims whitespace inside quotes,
                Quote = '\'',
            };

            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            // The three readers are disposed in reverse order when the block ends, after every
            // property has been set.
            using (MemoryStream stream = new MemoryStream(buffer))
            using (StreamReader reader = new StreamReader(stream))
            using (CsvReader csv = new CsvReader(reader, csvConfiguration))
            {
                // Only the first record is read, so a second line in data is never reached.
                csv.Read();
                int index = 0;
                // Positions run from 0 to 15, so PriceAmt is column 2, Warehouse is column 11 and
                // PriceTypeCd is column 15.
                this.UpcWithCheckDigit = csv.GetField(index++);
                this.UpcFmt = csv.GetField(index++);
                this.PriceAmt = csv.GetField(index++);
                this.PriceMult = csv.GetField(index++);
                this.PriceMixMatch = csv.GetField(index++);
                this.PriceMethod = csv.GetField(index++);
                this.PriceReason = csv.GetField(index++);
                this.JStartDate = csv.GetField(index++);
                this.StartTime = csv.GetField(index++);
                this.Originator = csv.GetField(index++);
                this.Level = csv.GetField(index++);
                this.Warehouse = csv.GetField(index++);
                this.PrimaryOrderCd = csv.GetField(index++);
                this.UnitPriceFactor = csv.GetField(index++);
                this.PriceTypePrecedence = csv.GetField(index++);
                this.PriceTypeCd = csv.GetField(index++);
            }
        }
    }
}
