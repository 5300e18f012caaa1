/*
 * Parses a batch header line into twenty-three string properties whose prefixes H01 to H23 follow
 * the column order, so a property's number is its zero-based column plus one. The constructor
 * copies the text into an ASCII memory stream, reads the first record with CsvHelper and assigns
 * the columns in sequence. Values such as dates, times and counts are kept as text, leaving any
 * conversion or validation to callers.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;

namespace OblaRel
{
    public class HEADER_DCT
    {
        public string H01_BatchType { get; set; }
        public string H02_BatchIdentifier { get; set; }
        public string H03_SourceIdentifer { get; set; }
        public string H04_DestinationIdentifer { get; set; }
        public string H05_AuditFileName { get; set; }
        public string H06_ResponseFileName { get; set; }
        public string H07_OriginDate { get; set; }
        public string H08_OriginTime { get; set; }
        public string H09_ExecutionApplyDate { get; set; }
        public string H10_ExecutionApplyTime { get; set; }
        public string H11_PurgeDate { get; set; }
        public string H12_ActionType { get; set; }
        public string H13_BatchDescription { get; set; }
        public string H14_UserDefined1 { get; set; }
        public string H15_UserDefined2 { get; set; }
        public string H16_UserDefined3 { get; set; }
        public string H17_WarningLevel { get; set; }
        public string H18_MaximumErrorCount { get; set; }
        public string H19_SilLevelRevision { get; set; }
        public string H20_SoftwareRevision { get; set; }
        public string H21_PrimaryKey { get; set; }
        public string H22_SystemSpecificCommand { get; set; }
        public string H23_DictionaryRevision { get; set; }

        /// <summary>
        /// Columns 0 to 22 are read. Anything after the twenty-third column is ignored, and only
        /// the first line of data is considered.
        /// </summary>
        public HEADER_DCT(string data)
        {
            // Because HasHeaderRecord is false, the header line itself is treated as an ordinary
            // data record rather than as column names to be skipped.
            CsvConfiguration csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                BadDataFound = args => { throw new BadDataException(args.Context, $"BadDataFound: Bad entry found at field {args.Field}, \n {args.RawRecord}"); },
                Escape = '\'',
                HasHeaderRecord = false,//allows for files with out a header record,
                TrimOptions = TrimOptions.InsideQuotes,//trims whitespace inside quotes,
                Quote = '\'',
            };

            // ASCII encoding swaps any non-ASCII character for '?', which then passes through
            // parsing unchanged.
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);
            using (MemoryStream stream = new MemoryStream(buffer))
            using (StreamReader reader = new StreamReader(stream))
            using (CsvReader csv = new CsvReader(reader, csvConfiguration))
            {
                // Read loads only the first record, and GetField then indexes into that record by
                // position.
                csv.Read();
                int index = 0;
                // For example, column index 11 lands in H12_ActionType and index 17 in
                // H18_MaximumErrorCount, each read before the index advances.
                this.H01_BatchType = csv.GetField(index++);
                this.H02_BatchIdentifier = csv.GetField(index++);
                this.H03_SourceIdentifer = csv.GetField(index++);
                this.H04_DestinationIdentifer = csv.GetField(index++);
                this.H05_AuditFileName = csv.GetField(index++);
                this.H06_ResponseFileName = csv.GetField(index++);
                this.H07_OriginDate = csv.GetField(index++);
                this.H08_OriginTime = csv.GetField(index++);
                this.H09_ExecutionApplyDate = csv.GetField(index++);
                this.H10_ExecutionApplyTime = csv.GetField(index++);
                this.H11_PurgeDate = csv.GetField(index++);
                this.H12_ActionType = csv.GetField(index++);
                this.H13_BatchDescription = csv.GetField(index++);
                this.H14_UserDefined1 = csv.GetField(index++);
                this.H15_UserDefined2 = csv.GetField(index++);
                this.H16_UserDefined3 = csv.GetField(index++);
                this.H17_WarningLevel = csv.GetField(index++);
                this.H18_MaximumErrorCount = csv.GetField(index++);
                this.H19_SilLevelRevision = csv.GetField(index++);
                this.H20_SoftwareRevision = csv.GetField(index++);
                // H21_PrimaryKey through H23_DictionaryRevision are the last three columns,
                // indexes 20 to 22.
                this.H21_PrimaryKey = csv.GetField(index++);
                this.H22_SystemSpecificCommand = csv.GetField(index++);
                this.H23_DictionaryRevision = csv.GetField(index++);
            }
        }
    }
}
