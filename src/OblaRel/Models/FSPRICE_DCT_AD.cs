/*
 * Reads one comma-separated sale price line into sixteen string properties, mapping columns by
 * position from 0 to 15. Parsing runs through CsvHelper over an ASCII byte copy of the input with
 * apostrophe quoting, and a malformed field stops construction with an exception. The first nine
 * columns line up with the TPR record class here. In this class column 9 is the multiple and
 * column 10 the amount, the reverse of the TPR layout.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;

namespace OblaRel
{
    public class FSPRICE_DCT_AD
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
        public string SalePriceMult { get; set; }
        public string SalePriceAmt { get; set; }
        public string JSalePriceStartDate { get; set; }
        public string JSalePriceEndDate { get; set; }
        public string PriceMethod { get; set; }
        public string PriceTypePrecedenceCd { get; set; }
        public string PriceTypeCd { get; set; }

        /// <summary>
        /// Reads columns 0 to 15 only, and any further columns in the line are ignored.
        /// </summary>
        public FSPRICE_DCT_AD(string data)
        {
            CsvConfiguration csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = args => { throw new BadDataException(args.Context, $"BadDataFound: Bad entry found at field {args.Field}, \n {args.RawRecord}"); },
                Escape = '\'',
                HasHeaderRecord = false,//allows for files with out a header record,
                TrimOptions = TrimOptions.InsideQuotes,//trims whitespace inside quotes,
                Quote = '\'',
            };

            // Characters outside ASCII become '?' in the buffer, so the parsed strings contain
            // only ASCII.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            using (MemoryStream stream = new MemoryStream(buffer))
            using (StreamReader reader = new StreamReader(stream))
            using (CsvReader csv = new CsvReader(reader, csvConfiguration))
            {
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
                // Column 9 goes to SalePriceMult and column 10 to SalePriceAmt. Swapping these two
                // lines would exchange them.
                this.SalePriceMult = csv.GetField(index++);
                this.SalePriceAmt = csv.GetField(index++);
                // JSalePriceStartDate and JSalePriceEndDate come from columns 11 and 12 and are
                // stored unparsed.
                this.JSalePriceStartDate = csv.GetField(index++);
                this.JSalePriceEndDate = csv.GetField(index++);
                this.PriceMethod = csv.GetField(index++);
                this.PriceTypePrecedenceCd = csv.GetField(index++);
                this.PriceTypeCd = csv.GetField(index++);
            }
        }
    }
}
