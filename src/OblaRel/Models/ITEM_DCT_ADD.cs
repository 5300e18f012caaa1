/*
 * Extracts selected columns from an item add line by fixed position, skipping the columns between
 * them, and derives two values from raw fields. Upc is the check-digit UPC with its last character
 * removed, and Uom is the last two characters of column 11. The CsvHelper settings match the other
 * record classes here.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;

namespace OblaRel
{
    public class ITEM_DCT_ADD
    {
        public string UpcWithCheckDigit { get; set; }
        public string DepartmentId { get; set; }
        public string CasePack { get; set; }
        public string Uom { get; set; }
        public string Size { get; set; }
        public string OrderCd { get; set; }
        public string ItemDescr { get; set; }
        public string PriceAmt { get; set; }
        public string PriceMult { get; set; }
        public string CaseCost { get; set; }
        public string SwatWarehouse { get; set; }
        public string Upc { get; set; }

        public ITEM_DCT_ADD(string data)
        {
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
                this.UpcWithCheckDigit = csv.GetField(0);
                // Drops the final character, so 0123456789012 becomes 012345678901. An empty
                // column 0 makes Substring throw ArgumentOutOfRangeException.
                this.Upc = this.UpcWithCheckDigit.Substring(0, this.UpcWithCheckDigit.Length - 1);
                // Columns 1, 3 to 8, 10, 12 and 19 are never read.
                this.DepartmentId = csv.GetField(2);
                this.CasePack = csv.GetField(9);
                string uom = csv.GetField(11);
                // Keeps only the last two characters, so a value ending in LB gives LB. A value
                // shorter than two characters throws.
                this.Uom = uom.Substring(uom.Length - 2, 2);
                this.Size = csv.GetField(13);
                this.OrderCd = csv.GetField(14);
                // SwatWarehouse is read from column 15 before ItemDescr from column 16, so the
                // assignment order differs from the order in which the properties are declared.
                this.SwatWarehouse = csv.GetField(15);
                this.ItemDescr = csv.GetField(16);
                this.PriceAmt = csv.GetField(17);
                this.PriceMult = csv.GetField(18);
                this.CaseCost = csv.GetField(20);
            }
        }
    }
}
