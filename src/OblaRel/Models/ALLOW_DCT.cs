/*
 * Turns one comma-separated text record into an object whose eleven string properties hold its
 * columns in order. The constructor encodes the text as ASCII, wraps it in an in-memory stream and
 * reads it with CsvHelper using apostrophe quoting and no header. Only the first record is used.
 * No value is parsed or checked, so amounts and dates stay as the raw text.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;
using System.Text;

namespace OblaRel
{
    public class ALLOW_DCT
    {
        public string UpcWithCheckDigit { get; set; }
        public string AllowAmt { get; set; }
        public string JStartDate { get; set; }
        public string JEndDate { get; set; }
        public string AllowCd { get; set; }
        public string RefNmbr { get; set; }
        public string UpcFmt { get; set; }
        public string Warehouse { get; set; }
        public string BaseCostIndicator { get; set; }
        public string DunsNmbr { get; set; }
        public string PrimaryItemCode { get; set; }

        public ALLOW_DCT(string data)
        {
            // An apostrophe both opens a quoted field and escapes itself, so 'DON''T' reads as
            // DON'T. Malformed quoting throws instead of being skipped.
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
                csv.Read();
                var index = 0;
                // Each call reads the current column and then advances, so UpcWithCheckDigit is
                // column 0 and PrimaryItemCode is column 10. Reordering these lines remaps the
                // columns.
                this.UpcWithCheckDigit = csv.GetField(index++);
                this.AllowAmt = csv.GetField(index++);
                this.JStartDate = csv.GetField(index++);
                this.JEndDate = csv.GetField(index++);
                this.AllowCd = csv.GetField(index++);
                this.RefNmbr = csv.GetField(index++);
                this.UpcFmt = csv.GetField(index++);
                this.Warehouse = csv.GetField(index++);
                this.BaseCostIndicator = csv.GetField(index++);
                this.DunsNmbr = csv.GetField(index++);
                this.PrimaryItemCode = csv.GetField(index++);
            }
        }
    }
}
