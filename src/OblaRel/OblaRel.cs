/*
 * Imports SQL-style batch files into the application database, first optionally downloading new
 * .dat files over SFTP. Main validates settings before any file work, because CheckSettings also
 * fills the static warehouse-to-supplier map that the item, cost and allowance handlers read.
 * Local .dat files are processed oldest first, both those already present and those just
 * downloaded, and each is moved to an archive folder after Process returns success. Process picks
 * a section type from each HEADER_DCT batch description and sends every following row to the
 * matching Process* handler. The flags each handler returns feed per-section add, change,
 * up-to-date and skip counts.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CTS.Common;
using OblaRel;
using CydeRex.Data.AppDb;
using Serilog;
using WinSCP;

namespace CydeRex
{
    /// <summary>
    /// All state lives in static fields, so the warehouse map, the -listHeaders mode and the line
    /// counter carry over across every file processed in one run.
    /// </summary>
    class OblaRel
    {
        /// <summary>
        /// Outcome of one input row. Process counts a row as added, changed or skipped by these
        /// flags, and as up to date when none is set. Each handler sets at most one flag, so every
        /// row lands in exactly one count.
        /// </summary>
        private class RecordResult { 
            public Boolean DidAdd { get; set; }
            public Boolean DidChange { get; set; }
            public Boolean DidSkip { get; set; }
        }
        /// <summary>
        /// ProcessLocalFiles archives a file only when WasSuccessful is true.
        /// </summary>
        private class FileResult
        {
            public Boolean WasSuccessful { get; set; }
            public String ErrorMessage { get; set; }
        }

        /// <summary>
        /// Maps a warehouse code from the input rows to its supplier. CheckSettings adds the single
        /// key "LOWHSE", so rows carrying any other warehouse code are logged and skipped. Because
        /// Dictionary.Add throws on a duplicate key, CheckSettings must run only once per process.
        /// </summary>
        static Dictionary<string, Supplier> _whseSupplier = new Dictionary<string, Supplier>();
        /// <summary>
        /// Set from the -listHeaders switch. When true, rows are still read and parsed so section
        /// line counts can be logged, but no handler writes to the database and processed files
        /// stay in place instead of being archived.
        /// </summary>
        static Boolean _listHeaders = false;
        /// <summary>
        /// Physical line number in the file being read. Process resets it at the start of each
        /// file, and both Process and ReadDataSingle advance it, so warnings can point at the exact
        /// line of a bad row.
        /// </summary>
        static Int32 _fileLineCount = 0;
        /// <summary>
        /// Returns 0 on success or after printing help. Returns -1 when the mutex cannot be
        /// acquired, the system type is refused, settings are invalid or any exception escapes. The
        /// order matters: settings are checked before any file is touched, leftover local files are
        /// processed before downloading, and a second pass picks up what the download added.
        /// </summary>
        static Int32 Main(string[] args)
        {
            try
            {
                using (var app = new ConsoleApp(args, false))
                {
                    // The "?" switch only prints usage and exits with 0, before the mutex is taken
                    // or the database is opened.
                    if (app.CommandLineParser.Params.ContainsKey("?"))
                    {
                        Console.WriteLine("\r\n" +
                            "USAGE: OblaRel [<switches>] \r\n" +
                            "\r\n" +
                            "<switches>:\r\n" +
                            "\r\n" +
                            "\t-noftp : skip ftp check for new files \r\n" +
                            "\t-nolocal : skip processing any local files \r\n" +
                            "\t-listHeaders : just print out section headers and line counts\r\n" +
                            "\r\n");
                        return 0;
                    }

                    if (!app.AcquireMutex()){
                        return -1; //error is reported before return
                    }

                    // Verify Settings.Licensing.StoreType is not the store-level type
                    if (Settings.Licensing.StoreType == StoreType.TellaNex)
                    {
                        Log.Error($"{app.Assembly.GetName().Name} can only run at HQ,SS, this system is {StoreType.TellaNex}");
                        return -1;
                    }

                    // Read before any file work, so both ProcessLocalFiles passes and every row
                    // handler see the same mode.
                    _listHeaders = app.CommandLineParser.Params.ContainsKey("listHeaders");
                    

                    // One connection and one AppDb instance serve the whole run. Every handler
                    // receives this db, and both are disposed when Main returns or throws.
                    using (var conn = App.Instance.Connection.NewConnection("OblaRel"))
                    using (var db = new CydeRex.Data.AppDb.AppDb(conn, "OblaRel"))
                    {
                        //verify settings
                        Int32 settingsIssues = CheckSettings(db);
                        // Any blocking setting ends the run before files are listed. GetLocalFiles
                        // depends on SwatLocalPath existing, and the row handlers depend on the
                        // warehouse map that CheckSettings fills.
                        if (settingsIssues >0 )
                        {
                            Log.Error($"{settingsIssues} settings need to be fixed");
                            return -1;
                        }

                        // Files already in the folder are handled before any new download, so
                        // older data is applied first.
                        var localFileList = GetLocalFiles();
                        if (localFileList.Length > 0)
                        {
                            // With -nolocal the files are only counted in the log; they stay in
                            // the folder for a later run.
                            if (app.CommandLineParser.Params.ContainsKey("nolocal"))
                            {
                                Log.Debug($"{localFileList.Length} local files exist but will not be processed because of '-nolocal' command-line switch");
                            }else
                                ProcessLocalFiles(db);
                        }
                        // Stays 0 when -noftp is given, so the second processing pass below is
                        // skipped too. DownloadNewFiles also returns 0 when any SFTP setting is
                        // blank.
                        Int32 newFiles = 0;
                        if (app.CommandLineParser.Params.ContainsKey("noftp"))
                        {
                            Log.Warning($"skipping ftp check for new files becuase of -noftp command-line switch");
                        }
                        else
                            newFiles = DownloadNewFiles();
                        // ProcessLocalFiles lists the folder again, so this pass sees the newly
                        // downloaded files. With -nolocal those files stay unprocessed, as do any
                        // leftovers from the first check.
                        if (newFiles>0)                     {
                            if (app.CommandLineParser.Params.ContainsKey("nolocal"))
                            {
                                Log.Debug($"{newFiles} new files downloaded, but will not be processed because of -nolocal command-line switch");
                            }
                            else
                                ProcessLocalFiles(db);
                        }
                        return 0;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the whole run with -1, including one raised partway through a
                // file. That file then stays in the local folder, because the archive move happens
                // only after Process returns.
                ExceptionHandler.Handle(e);
                return -1;
            }
        }

        /// <summary>
        /// Counts blocking problems and logs each one; Main stops when the count is above zero.
        /// Only the warehouse supplier id and the local path are blocking. Blank SFTP settings only
        /// produce warnings, since DownloadNewFiles skips the download when any of them is blank.
        /// As a side effect, a valid supplier is stored in _whseSupplier under "LOWHSE".
        /// </summary>
        private static Int32 CheckSettings(AppDb db)
        {
            Int32 issues = 0;
            if (String.IsNullOrEmpty(Settings.TellaNex.SwatLoWhseSupplierId))
            {
                issues++;
                Log.Error($"Setting '{nameof(Settings.TellaNex.SwatLoWhseSupplierId)}' value '{Settings.TellaNex.SwatLoWhseSupplierId}' is invalid");
            }else
            {
                // The supplier must exist in the database, not just be configured. Its record is
                // what rows for warehouse LOWHSE are assigned to.
                var whse = db.Supplier.Get(Settings.TellaNex.SwatLoWhseSupplierId);
                if (whse == null)
                {
                    issues++;
                    Log.Error($"Setting '{nameof(Settings.TellaNex.SwatLoWhseSupplierId)}' value '{Settings.TellaNex.SwatLoWhseSupplierId}' does not exist");
                }else
                {
                    // "LOWHSE" is the only warehouse code the row handlers will accept.
                    _whseSupplier.Add("LOWHSE", whse);
                }
            }

            if (String.IsNullOrEmpty(Settings.TellaNex.SwatLocalPath))
            {
                issues++;
                Log.Error($"Setting '{nameof(Settings.TellaNex.SwatLocalPath)}' value '{Settings.TellaNex.SwatLocalPath}' is invalid");
            }
            else
            {
                // A missing directory counts as an issue here because DirectoryInfo.GetFiles in
                // GetLocalFiles throws when the folder does not exist.
                if (!Directory.Exists(Settings.TellaNex.SwatLocalPath))
                {
                    issues++;
                    Log.Error($"'{nameof(Settings.TellaNex.SwatLocalPath)}' {Settings.TellaNex.SwatLocalPath} does not exist");
                }
            }

            if (String.IsNullOrWhiteSpace( Settings.TellaNex.SwatFtpHost ))
                Log.Warning($"Setting '{nameof(Settings.TellaNex.SwatFtpHost)}' value '{Settings.TellaNex.SwatFtpHost}' is invalid, execution can proceed, but new files will not be downloaded");

            if (String.IsNullOrWhiteSpace( Settings.TellaNex.SwatFtpUser ))
                Log.Warning($"Setting '{nameof(Settings.TellaNex.SwatFtpUser)}' value '{Settings.TellaNex.SwatFtpUser}' is invalid, execution can proceed, but new files will not be downloaded");

            if (String.IsNullOrWhiteSpace( Settings.TellaNex.SwatFtpPassword ))
                Log.Warning($"Setting '{nameof(Settings.TellaNex.SwatFtpPassword)}' value '{Settings.TellaNex.SwatFtpPassword}' is invalid, execution can proceed, but new files will not be downloaded");

            if (String.IsNullOrWhiteSpace( Settings.TellaNex.SwatFtpPath ))
                Log.Warning($"Setting '{nameof(Settings.TellaNex.SwatFtpPath)}' value '{Settings.TellaNex.SwatFtpPath}' is invalid, execution can proceed, but new files will not be downloaded");

            if (String.IsNullOrWhiteSpace( Settings.TellaNex.SwatFtpHostKeyFingerprint ))
                Log.Warning($"Setting '{nameof(Settings.TellaNex.SwatFtpHostKeyFingerprint)}' value '{Settings.TellaNex.SwatFtpHostKeyFingerprint}' is invalid, execution can proceed, but new files will not be downloaded");

            // Zero means the run can continue, possibly without downloading.
            return issues;
        }
        /// <summary>
        /// Downloads every remote .dat file into the local folder and moves each remote copy into
        /// an archiv subfolder on the host, so it is not fetched again. Returns how many files were
        /// downloaded. Local names carry the remote modification time, so files with the same
        /// remote name from different drops do not overwrite each other.
        /// </summary>
        private static Int32 DownloadNewFiles()
        {
            // These are the same five settings CheckSettings warns about. A single blank value
            // means no connection is attempted and 0 is returned.
            if (new[] { Settings.TellaNex.SwatFtpHost, Settings.TellaNex.SwatFtpUser, Settings.TellaNex.SwatFtpPassword, Settings.TellaNex.SwatFtpPath, Settings.TellaNex.SwatFtpHostKeyFingerprint }.Any(String.IsNullOrWhiteSpace))
                return 0; //CheckSettings has warned that new files will not be downloaded
            Log.Debug("checking for new files");
            var sessionOpt = new SessionOptions()
            {
                HostName = Settings.TellaNex.SwatFtpHost,
                UserName = Settings.TellaNex.SwatFtpUser,
                Password = Settings.TellaNex.SwatFtpPassword,
                Protocol = Protocol.Sftp,
                SshHostKeyFingerprint = Settings.TellaNex.SwatFtpHostKeyFingerprint,
            };
            int count = 0;
            using (Session session = new Session())
            {
                // The WinSCP session log goes into the same local folder as the data files.
                // GetLocalFiles picks only *.dat, so the log is never read as input.
                session.SessionLogPath = Path.Combine(Settings.TellaNex.SwatLocalPath, "session.log");
                // The session timeout is set 30 seconds longer than the connection option's 15
                // minutes.
                session.Timeout = TimeSpan.FromMinutes(15).Add( TimeSpan.FromSeconds(30));
                sessionOpt.Timeout = TimeSpan.FromMinutes(15);
                Log.Debug($"\tconnecting to {sessionOpt.Protocol}://{sessionOpt.HostName} as '{sessionOpt.UserName}'");
                session.Open(sessionOpt);

                Log.Debug($"\tlisting *.dat in {Settings.TellaNex.SwatFtpPath}");
                // Only the listed directory itself is scanned; entries such as the archiv
                // subfolder are passed over by the IsDirectory check below.
                RemoteDirectoryInfo directory = session.ListDirectory(Settings.TellaNex.SwatFtpPath);
                foreach (RemoteFileInfo file in directory.Files)
                {
                    if (file.IsDirectory)
                        continue;

                    // ToUpper makes the extension test case-insensitive, so x.dat, X.DAT and x.Dat
                    // all qualify.
                    if (file.Name.ToUpper().EndsWith(".DAT"))
                    {
                        // The local name is the remote name without its extension, an underscore,
                        // the remote last-write time as yyyyMMdd_HHmmss, then lower-case .dat. Two
                        // drops with the same remote name therefore get distinct local names
                        // unless both were written in the same second.
                        var localName = $"{Path.GetFileNameWithoutExtension(file.Name)}_{ file.LastWriteTime:yyyyMMdd_HHmmss}.dat";
                        var localPath = Path.Combine(Settings.TellaNex.SwatLocalPath, localName);
                        Log.Debug($"\tdownloading {file.FullName}, {file.Length:n0} bytes to {localPath}");
                        // Overwrite replaces a local file of the same name. PreserveTimestamp
                        // keeps the remote write time, which GetLocalFiles sorts on, so processing
                        // order follows the remote write order. Ascii mode lets WinSCP convert
                        // line endings during the transfer.
                        TransferOptions transferOptions = new TransferOptions
                        {
                            OverwriteMode = OverwriteMode.Overwrite,
                            PreserveTimestamp = true,
                            TransferMode = TransferMode.Ascii,
                        };
                        // The remove flag is false, so the remote file stays in place until the
                        // explicit move below.
                        session.GetFiles(file.FullName, localPath, false, transferOptions);
                        count++;
                        // The path is joined with "/" because remote paths use forward slashes.
                        // The archived name is the timestamped local name, not the original one.
                        var remoteArchivePath = Settings.TellaNex.SwatFtpPath + "/archiv/" + localName;
                        Log.Debug($"\tmove to host archive: {remoteArchivePath}");
                        // The move happens only after the download call returns. If an earlier
                        // call throws, the remote file stays where it was and is fetched again on
                        // the next run.
                        session.MoveFile(file.FullName, remoteArchivePath);
                            
                    }
                }
            }
            // The count covers only files downloaded in this run, not files already in the folder.
            if (count == 0)
                Log.Debug("\tno new files to download");
            else
                Log.Debug($"\t{count} files downloads");
            return count;
        }
        /// <summary>
        /// Lists *.dat in the top level of SwatLocalPath only, so files already moved into its
        /// archive subfolder are never picked up again. The list is sorted by last-write time,
        /// oldest first, so earlier data is applied before later data.
        /// </summary>
        private static FileInfo[] GetLocalFiles()
        {
            var directory = new DirectoryInfo(Settings.TellaNex.SwatLocalPath);
            var localFiles = directory.GetFiles("*.dat",SearchOption.TopDirectoryOnly);
            return localFiles.OrderBy(x => x.LastWriteTime).ToArray();
        }
        /// <summary>
        /// Processes each file, then moves it into the archive subfolder under a free name. A file
        /// stays in place when -listHeaders is on or when Process reports failure, so a later run
        /// tries it again.
        /// </summary>
        private static void ProcessLocalFiles(AppDb db)
        {
            // Listing the folder here, instead of taking Main's list, lets the second call from
            // Main see newly downloaded files.
            var localFiles = GetLocalFiles();
            if (localFiles.Length == 0)
            {
                Log.Debug($"no local files to process");
                return;
            }
            Log.Debug($"{localFiles.Length} local files to process");
            Int32 count = 0;
            // The list is already sorted by GetLocalFiles; this keeps the oldest-first order.
            foreach (var fi in localFiles.OrderBy(x => x.LastWriteTime))
            {
                Log.Debug($"process {fi.Name} ({++count}/{localFiles.Length})");

                // Process is the only step that writes to the database; the archive step below
                // runs after it returns.
                var results = Process(fi, db);
                if (results.WasSuccessful)
                {
                    if (!_listHeaders)
                    {
                        Log.Debug($"successfully processed {fi.Name}, move to archive");
                        // The archive folder sits inside SwatLocalPath and is created on first
                        // use. GetLocalFiles never descends into it.
                        var archiveDir = Path.Combine(Settings.TellaNex.SwatLocalPath, "archive");
                        if (!Directory.Exists(archiveDir))
                        {
                            Directory.CreateDirectory(archiveDir);
                            Log.Debug($"created {archiveDir}");
                        }
                        // Finds the first archive name not yet taken. Example: if the archive
                        // already holds A.dat and A-001.dat, the loop tries A.dat, then A-001.dat,
                        // and settles on A-002.dat. The 000 format gives the suffix three digits.
                        String archiveFile = "";
                        int suffix = 0;
                        do
                        {
                            if (suffix == 0)
                                archiveFile = Path.Combine(archiveDir, fi.Name);
                            else
                            {
                                var an = $"{Path.GetFileNameWithoutExtension(fi.Name)}-{suffix:000}{fi.Extension}";
                                archiveFile = Path.Combine(archiveDir, an);
                            }
                            suffix++;
                        }
                        while (File.Exists(archiveFile));
                            
                        // File.Move throws if the target exists, which the loop above rules out.
                        // The renamed file keeps its original extension.
                        File.Move(fi.FullName, archiveFile);
                        Log.Debug($"moved {fi.FullName} to {archiveFile}");
                    }
                    else
                    {
                        Log.Warning($"not archiving {fi.Name} because of '-listHeaders' command-line switch");
                    }
                }else
                {
                    Log.Debug($"ERROR PROCESSING {fi.Name}");
                }
            }
        }
        /// <summary>
        /// Reads one file from top to bottom. An INSERT INTO HEADER_DCT statement starts a batch
        /// and selects which handler the following sections use. Any other INSERT INTO line opens a
        /// data section whose rows run until a line that is just ";", and all other lines are
        /// ignored. Counters reset at each header, so the totals logged after each section cover
        /// every row since that header.
        /// </summary>
        private static FileResult Process(FileInfo fi, AppDb db)
        {
            using (FileStream fileStream = File.OpenRead(fi.FullName))
            using (StreamReader sr = new StreamReader(fileStream))
            {
                HEADER_DCT batchHeader = null;
                // Starts at None, so rows that appear before any header are read and counted but
                // passed to no handler.
                SilTable currentTable = SilTable.None;
                // Reset per file, so line numbers in warnings are relative to the current file.
                _fileLineCount = 0;
                Int32 adds = 0;
                Int32 changes = 0;
                Int32 unchanged = 0;
                Int32 skipped = 0;
                // Label passed to the FSPRICE handlers and embedded in their batch descriptions.
                // Only the headers that choose an FSPRICE table set it, and it keeps its value
                // until the next such header.
                String fspricePriceVariant = null;
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    _fileLineCount++;
                    // Tested before the general INSERT INTO branch, because a HEADER_DCT line also
                    // starts with that prefix.
                    if (line.StartsWith("INSERT INTO HEADER_DCT"))
                    {
                        // The header's values may span several lines. ReadDataSingle reads up to
                        // the ';' and consumes the rest of that line, so the next ReadLine starts
                        // on a fresh statement.
                        var rawData = ReadDataSingle(sr);
                        var header = new HEADER_DCT(rawData);
                        batchHeader = header;
                        // Matching is exact on the whole description, leading zeros and spaces
                        // included. Any unlisted text falls to default, and that batch's rows are
                        // read but not applied.
                        switch (header.H13_BatchDescription)
                        {
                            
                            case "0000000LOAD FDRSG DATA DICTIONARY":
                                currentTable = SilTable.None;
                                break;
                            case "0000000PRODUCT HOST ADDITIONS":
                                currentTable = SilTable.ITEM_DCT_ADD;
                                break;
                            case "0000000MISC HOST CHANGES":
                                currentTable = SilTable.ITEM_DCT_CHG;
                                break;
                            case "0000000HOST COST ALLOWANCE":
                                currentTable = SilTable.ALLOW_DCT;
                                break;
                            case "0000000COST HOST DECREASE":
                            case "0000000COST HOST INCREASE":
                                currentTable = SilTable.FCOST_DCT;
                                break;
                            case "0000000RETAIL HOST DECREASE":
                            case "0000000RETAIL HOST INCREASE":
                                currentTable = SilTable.FPRICE_DCT;
                                break;
                            // Several batch types share FSPRICE_DCT_TPR and differ only in the
                            // variant label. Because the label is part of the batch description,
                            // their batches stay separate.
                            case "0000000TRP HOST":
                                currentTable = SilTable.FSPRICE_DCT_TPR;
                                fspricePriceVariant = "TRP";
                                break;
                            case "0000000WEEKLY HOST AD":
                                currentTable = SilTable.FSPRICE_DCT_AD;
                                fspricePriceVariant = "WEEKLY AD";
                                break;
                            case "0000000PRICE FREEZE AD":
                                currentTable = SilTable.FSPRICE_DCT_TPR;
                                fspricePriceVariant = "PRICE FREEZE";
                                break;
                            case "0000000 BOV HOST AD":
                                currentTable = SilTable.FSPRICE_DCT_TPR;
                                fspricePriceVariant = "BOV";
                                break;
                            case "0000000WOV HOST AD":
                                currentTable = SilTable.FSPRICE_DCT_TPR;
                                fspricePriceVariant = "WOV";
                                break;
                            default:
                                currentTable = SilTable.None;
                                break;
                        }
                        // Logged at information level only when a handler will actually run for
                        // this batch.
                        if (currentTable != SilTable.None)
                            Log.Information("PROCESSING: BatchType:{BatchType}, OriginDate:{OriginDate}, Dest Identifier:{DestinationIdentifier}, Desription:{BatchDescription}", header.H01_BatchType, header.H07_OriginDate, header.H04_DestinationIdentifer, header.H13_BatchDescription);
                        else
                        {
                            // The dictionary batch is expected and not worth an error; every other
                            // unknown description is logged as skipped.
                            if (header.H13_BatchDescription != "0000000LOAD FDRSG DATA DICTIONARY")
                                Log.Error("SKIPPING: BatchType:{BatchType}, OriginDate:{OriginDate}, Dest Identifier:{DestinationIdentifier}, Desription:{BatchDescription}", header.H01_BatchType, header.H07_OriginDate, header.H04_DestinationIdentifer, header.H13_BatchDescription);
                        }
                        // Counters restart here, so the section totals below cover rows since the
                        // last header, not since the start of the file.
                        adds = 0;
                        changes = 0;
                        unchanged = 0;
                        skipped = 0;
                    }
                    else if (line.StartsWith("INSERT INTO "))
                    {
                        //next line will have all the data for this section
                        Int32 lineCount = 0;
                        // Rows for the section follow the INSERT INTO line, one row per line.
                        while (true)
                        {
                            // Trim lets an indented terminator still match ";". The file must
                            // contain that line, because the loop stops only there.
                            string readLine = sr.ReadLine().Trim();
                            _fileLineCount++;
                            // Any other line is a data row. Substring(2, Length - 3) drops two
                            // leading characters and the last one; for example, a 12-character
                            // line keeps 9 characters starting at index 2. A row shorter than 3
                            // characters makes Substring throw.
                            if (readLine == ";")
                                break;

                            //strip leading and trailing parentheses
                            var readData  = readLine.Substring(2, readLine.Length - 3);

                            // lineCount is the row number within this section. It appears in skip
                            // warnings next to the file line number.
                            lineCount++;
                            RecordResult result = null;
                            // Each table type has its own record class that parses readData.
                            // Parsing runs even under -listHeaders; only the database handler call
                            // is suppressed.
                            switch (currentTable)
                            {
                                case SilTable.ALLOW_DCT:
                                    var allow = new ALLOW_DCT(readData);
                                    if (!_listHeaders)
                                        result = ProcessAllow(allow, db);
                                    break;
                                case SilTable.ITEM_DCT_ADD:
                                    var addItem = new ITEM_DCT_ADD(readData);
                                    // Item adds check the warehouse before the handler runs,
                                    // because ProcessItemAdd indexes _whseSupplier directly and
                                    // would throw on an unknown key. Such a row gets no result and
                                    // is not counted.
                                    if (!_whseSupplier.ContainsKey(addItem.SwatWarehouse))
                                    {
                                        Log.Error($"Invalid SWAT warehouse '{addItem.SwatWarehouse}' on file line {_fileLineCount}, {addItem.Upc} {addItem.ItemDescr}");
                                    }
                                    else if (!_listHeaders)
                                        result = ProcessItemAdd(addItem, db);
                                    break;
                                case SilTable.ITEM_DCT_CHG:
                                    var item = new ITEM_DCT_CHG(readData);
                                    if (!_listHeaders)
                                        result = ProcessItemChg(item, db);
                                    break;
                                case SilTable.FCOST_DCT:
                                    var cost = new FCOST_DCT(readData);
                                    if (!_listHeaders)
                                        result = ProcessCost(cost, db);
                                    break;
                                case SilTable.FPRICE_DCT:
                                    var fprice = new FPRICE_DCT(readData);
                                    if (!_listHeaders)
                                        result = ProcessFPrice(fprice, db);
                                    break;
                                case SilTable.FSPRICE_DCT_TPR:
                                    var tpr = new FSPRICE_DCT_TPR(readData);
                                    if (!_listHeaders)
                                        result = ProcessFSPriceTpr(tpr, fspricePriceVariant, db);
                                    break;
                                case SilTable.FSPRICE_DCT_AD:
                                    var ad = new FSPRICE_DCT_AD(readData);
                                    if (!_listHeaders)
                                        result = ProcessFSPriceAd(ad, fspricePriceVariant, db);
                                    break;
                            }
                            // Rows rejected for an unknown warehouse on item adds, rows in
                            // unrouted sections, and every row under -listHeaders leave result
                            // null, so they are left out of all four counts.
                            if (result != null)
                            {
                                if (result.DidAdd)
                                    adds++;
                                if (result.DidChange)
                                    changes++;
                                // A result with no flag set means the row already matched the
                                // database.
                                if ((!result.DidAdd) && (!result.DidChange) && (!result.DidSkip))
                                    unchanged++;
                                if (result.DidSkip)
                                    skipped++;

                                if (result.DidSkip)
                                    Log.Warning($"skipped input record on section line {lineCount}, file line {_fileLineCount}.  Data->{readLine}");
                            }
                            // Logs progress every 1,000 rows of a section, after row 1000, 2000
                            // and so on. The figures are totals since the last header.
                            if (lineCount > 0 && lineCount % 1000 == 0 && !_listHeaders)
                            {
                                Log.Debug($"\t{lineCount:n0} lines read, {adds:n0} added, {changes:n0} changed, {unchanged:n0} up-to-date, {skipped:n0} skipped...");
                            }

                        }
                        // Under -listHeaders no handler ran, so only the row count is meaningful.
                        if (!_listHeaders)
                        {
                            Log.Debug($"\t{lineCount} lines in section, {adds:n0} adds, {changes:n0} changes, {unchanged:n0} up-to-date, {skipped:n0} skipped");
                        }
                        else
                        {
                            Log.Debug($"\t{lineCount} lines in section");
                        }
                    }
                    else
                    {
                        //ignore unsupported lines...
                    }

                }

            }
            // Exceptions from reading or from any handler propagate to Main instead of becoming a
            // failed FileResult, so reaching this line returns success.
            return new FileResult() { WasSuccessful = true };
        }
        /// <summary>
        /// Records an allowance amount for one UPC in a batch keyed by supplier and a description
        /// built from the warehouse and date range, creating the batch header on first use. An
        /// unparsable field, an unknown UPC, an unknown warehouse, or a UPC the supplier does not
        /// carry marks the row skipped. An existing detail is updated only when the amount differs;
        /// otherwise the row counts as up to date.
        /// </summary>
        private static RecordResult ProcessAllow(ALLOW_DCT allow, AppDb db)
        {
            var result = new RecordResult();
            decimal allowAmt;
            // Parsed with the current culture's decimal rules.
            var ok = decimal.TryParse(allow.AllowAmt, out allowAmt);
            if (!ok)
            {
                Log.Warning($"Invalid allowance amount: {allow.AllowAmt}");
                result.DidSkip = true;
                return result;
            }
            // Julian dates are read as a four-digit year followed by a three-digit day of the
            // year. A string shorter than 7 characters makes Substring throw, and that exception
            // is not caught here.
            var allowStartYear = allow.JStartDate.Substring(0, 4);
            var yearOk = Int32.TryParse(allowStartYear, out Int32 startYear);
            if (!yearOk)
            {
                Log.Warning($"Invalid start year from {allow.JStartDate}");
                result.DidSkip = true;
                return result;
            }
            DateTime startDatebase = new DateTime(startYear, 1, 1);
            var allowStartDay = allow.JStartDate.Substring(4, 3);
            var dayOk = Int32.TryParse(allowStartDay, out Int32 dayAdd);
            if (!dayOk)
            {
                Log.Warning($"Invalid start day from {allow.JStartDate}");
                result.DidSkip = true;
                return result;
            }
            // One is subtracted because day 001 is the base date itself: day 001 adds nothing and
            // gives 1 January, while day 032 adds 31 days and gives 1 February.
            DateTime startDate = startDatebase.AddDays(dayAdd - 1);

            // The end date is parsed the same way, reusing the start-date variables.
            allowStartYear = allow.JEndDate.Substring(0, 4);
            yearOk = Int32.TryParse(allowStartYear, out startYear);
            if (!yearOk)
            {
                Log.Warning($"Invalid end year from {allow.JEndDate}");
                result.DidSkip = true;
                return result;
            }
            DateTime endDatebase = new DateTime(startYear, 1, 1);
            var allowEndDay = allow.JEndDate.Substring(4, 3);
            dayOk = Int32.TryParse(allowEndDay, out dayAdd);
            if (!dayOk)
            {
                Log.Warning($"Invalid end day from {allow.JEndDate}");
                result.DidSkip = true;
                return result;
            }
            DateTime endDate = endDatebase.AddDays(dayAdd - 1);

            // The last character of the UPC field is dropped as the check digit before ExpandUpc
            // turns the rest into the form used as the product key. Every handler in this file
            // builds its UPC the same way.
            var cd = allow.UpcWithCheckDigit.Substring(0, allow.UpcWithCheckDigit.Length - 1);
            cd = StringUtils.ExpandUpc(cd);
            var upc = db.Product.Get(cd);
            if (upc == null)
            {
                Log.Warning($"Upc {cd} not on file, skipping");
                result.DidSkip = true;
                return result;
            }

            // Only "LOWHSE" is in the map, so allowance rows for any other warehouse are skipped.
            if (!_whseSupplier.TryGetValue(allow.Warehouse, out Supplier supplier))
            {
                Log.Warning($"Invalid SWAT warehouse '{allow.Warehouse}', skipping");
                result.DidSkip = true;
                return result;
            }
            // The allowance is recorded only for items this supplier carries.
            var spProduct = db.SupplierProduct.Get(cd, supplier.SupplierId);
            if (spProduct == null)
            {
                Log.Warning($"Upc {cd} not assigned to supplier {supplier.SupplierId}, skipping");
                result.DidSkip = true;
                return result;
            }


            // Because the description embeds both dates, all rows for the same warehouse and range
            // collect into one batch. A row whose range differs by even one day opens a new batch.
            var description = $"{allow.Warehouse} ALLOW {startDate:MM/dd/yyyy} - {endDate:MM/dd/yyyy}";
            // SingleOrDefault returns null when no batch matches and throws when more than one
            // batch shares this supplier and description, so that pair must stay unique.
            var batchHeader = db.AllowanceBatchHeader
                .Where("SupplierId=@p1 and Description=@p2", new { p1 = supplier.SupplierId, p2 = description })
                .SingleOrDefault();
            if (batchHeader == null)
            {
                var newBatchId = db.AllowanceBatchHeader.Insert(new AllowanceBatchHeader()
                {
                    StoreId = Settings.Shared.StoreNumber,
                    Description = description,
                    SupplierId = supplier.SupplierId,
                    AllowanceStartDate = startDate,
                    AllowanceEndDate = endDate,
                    HostCreated = true,
                    HostKey = ""
                });
                // The header is read back by the id that Insert returns, so its BatchId is
                // available for the detail rows.
                batchHeader = db.AllowanceBatchHeader.Get(newBatchId);
                Log.Debug($"created allowance batch {batchHeader.BatchId}:{batchHeader.Description}");
            }

            // The detail is keyed by batch and UPC, so a UPC repeated within one batch updates the
            // same row.
            var batchDetail = db.AllowanceBatchDetail.Get(batchHeader.BatchId, cd);
            if (batchDetail != null)
            {
                // A matching amount leaves the result with no flag set, which Process counts as up
                // to date.
                if (batchDetail.AllowanceAmount != allowAmt)
                {
                    batchDetail.AllowanceAmount = allowAmt;
                    db.AllowanceBatchDetail.Update(batchDetail);
                    result.DidChange = true;
                }

            }
            else
            {
                // New details carry type "A" with the amount and a zero percent. The remaining
                // fields get the same fixed values for every allowance loaded this way.
                db.AllowanceBatchDetail.Insert(new AllowanceBatchDetail()
                {
                    BatchId = batchHeader.BatchId,
                    UPC = cd,
                    AllowanceType = "A",
                    AllowanceAmount = allowAmt,
                    AllowancePercent = 0,
                    StoreId = Settings.Shared.StoreNumber,
                    CommonDealType = 0m,
                    AllowanceThreshold = 1m
                });
                result.DidAdd = true;
            }

            return result;
        }
        /// <summary>
        /// Stores a case cost for one UPC in a cost batch for the warehouse supplier, one batch per
        /// effective date. The effective date falls back to today when the change date cannot be
        /// parsed, whereas the FSPRICE handlers skip such rows. An existing detail is rewritten
        /// only when the cost has changed.
        /// </summary>
        private static RecordResult ProcessCost(FCOST_DCT cost, AppDb db)
        {
            var result = new RecordResult();
            //upc
            var cd = cost.UpcWithCheckDigit.Substring(0, cost.UpcWithCheckDigit.Length - 1);
            cd = StringUtils.ExpandUpc(cd);
            //cost
            var costOk = decimal.TryParse(cost.CaseReceivingBaseCost, out decimal costAmt);
            if (!costOk)
            {
                Log.Warning($"Invalid case receiving base cost: {cost.CaseReceivingBaseCost}");
                result.DidSkip = true;
                return result;
            }
            //effective date
            DateTime effDate = DateTime.Today;
            // Parse failures are logged and swallowed, leaving effDate at today.
            try
            {
                var ys = cost.JChangeDate.Substring(0, 4);
                var ychanged = Int32.Parse(ys);
                var ds = cost.JChangeDate.Substring(4, 3);
                var dchanged = Int32.Parse(ds);
                // A year of 0, such as an all-zero date field, also keeps today, and nothing is
                // logged.
                if (ychanged > 0)
                {
                    var basedate = new DateTime(ychanged, 1, 1);
                    effDate = basedate.AddDays(dchanged - 1);
                }
            }
            catch (Exception caughtEx)
            {
                // The exception is logged at error level, and a second warning names the UPC and
                // the fallback date.
                Log.Error(caughtEx, "un-parsable cost change date");
                Log.Warning("unparsable cost change date - using today (Upc:{Upc}, Cost:{Cost}, Date:{Date})", cd, costAmt, effDate);
            }

            //product object and whse-supplier
            var upc = db.Product.Get(cd);
            if (upc == null)
            {
                Log.Warning($"Upc {cd} not on file, skipping");
                result.DidSkip = true;
                return result;
            }
            if (!_whseSupplier.TryGetValue(cost.Warehouse, out Supplier supplier))
            {
                Log.Warning($"Invalid SWAT warehouse '{cost.Warehouse}', skipping");
                result.DidSkip = true;
                return result;
            }
            var spProduct = db.SupplierProduct.Get(cd, supplier.SupplierId);
            if (spProduct == null)
            {
                Log.Warning($"Upc {cd} not assigned to supplier {supplier.SupplierId}, skipping");
                result.DidSkip = true;
                return result;
            }

            //batch
            var description = $"{cost.Warehouse} FCOST {effDate:MM/dd/yyyy}";
            // Rows with the same warehouse and effective date share one header per supplier.
            // SingleOrDefault throws if two headers share this description.
            var batchHeader = db.CostBatchHeader.Where("SupplierId=@p1 and Description=@p2",
                new { p1 = supplier.SupplierId, p2 = description }).SingleOrDefault();
            if (batchHeader == null)
            {
                var newBatchId = db.CostBatchHeader.Insert(new CostBatchHeader()
                {
                    StoreId = Settings.Shared.StoreNumber,
                    SupplierId = supplier.SupplierId,
                    Description = description,
                    StartDate = effDate
                });
                // The header is read back by its new id, so BatchId is available for the detail
                // below.
                batchHeader = db.CostBatchHeader.Get(newBatchId);
                Log.Debug($"created cost batch {newBatchId}:{batchHeader.Description}");
            }

            //batch detil
            var batchDetail = db.CostBatchDetail.Get(batchHeader.BatchId, cd);
            // Upsert is used both for the changed row here and for the new row below.
            if (batchDetail != null)
            {
                if (batchDetail.Cost != costAmt)
                {
                    batchDetail.Cost = costAmt;
                    // Clearing HasProcessed marks the changed cost as not yet processed, the same
                    // state a newly inserted detail gets.
                    batchDetail.HasProcessed = false;
                    db.CostBatchDetail.Upsert(batchDetail);
                    result.DidChange = true;
                }
            }
            else
            {
                // The pack size comes from the supplier-product record, not from the input row.
                // New details are not marked primary.
                db.CostBatchDetail.Upsert(new CostBatchDetail()
                {
                    BatchId = batchHeader.BatchId,
                    Upc = cd,
                    Cost = costAmt,
                    PackSize = spProduct.PackageSize,
                    HasProcessed = false,
                    IsPrimary = false,
                    StoreId = Settings.Shared.StoreNumber
                });
                result.DidAdd = true;
            }

            return result;
        }
        /// <summary>
        /// Adds a product from an item-add row, or brings an existing product in line with it. A
        /// new product is cloned from the configured template UPC, then given the row's size, unit,
        /// description, department, regular price, tax flags, POS and sign descriptions, and the
        /// warehouse supplier as its only, primary supplier. For an existing product only changed
        /// fields are written, and a missing supplier link is added. Optional fields that fail to
        /// parse fall back to template values or defaults instead of skipping the row.
        /// </summary>
        private static RecordResult ProcessItemAdd(ITEM_DCT_ADD item, AppDb db)
        {
            var result = new RecordResult();
            Department silDept = null;
            //upc
            var cd = item.UpcWithCheckDigit.Substring(0, item.UpcWithCheckDigit.Length - 1);
            cd = StringUtils.ExpandUpc(cd);
            //input Department
            var deptOk = Int16.TryParse(item.DepartmentId, out Int16 deptId);
            //package size
            var sizeOk = decimal.TryParse(item.Size, out decimal size);
            //Unit of measure - create if does not exist
            var uom = db.UnitOfMeasure.Get(item.Uom);
            // The unit is inserted even when the row only updates an existing product, so any unit
            // code the product receives exists in UnitOfMeasure.
            if (uom == null)
            {
                Log.Debug($"adding new unit of measure: {item.Uom}");
                db.UnitOfMeasure.Insert(new UnitOfMeasure() { UOMCode = item.Uom, UOMDescription = item.Uom });
            }
            //regular prices
            var regOk = Int16.TryParse(item.PriceMult, out Int16 regDq);
            var regOk2 = decimal.TryParse(item.PriceAmt, out decimal regPr);
            //case cost and pack size
            var caseCostOk = decimal.TryParse(item.CaseCost, out decimal caseCost);
            var casePackOk = Int16.TryParse(item.CasePack, out Int16 casePack);

            //create if not exist
            var product = db.Product.Get(cd);
            // Only a missing product gets the full setup; an existing one goes to the comparison
            // branch below.
            if (product == null)
            {
                //create from template upc, set size,uom,item descr
                db.Product.Clone(Settings.Shared.DefaultItem, cd, Settings.Shared.ItemMaintenance_AutoReviewNewItems);
                // Re-read after Clone so the cloned record is loaded; the row's own fields are
                // then applied on top of it.
                product = db.Product.Get(cd);
                // An unparsable size keeps the cloned size, while the unit and description are
                // always taken from the row.
                if (sizeOk) product.ProductSize = size;
                product.ProductUom = item.Uom;
                product.BrandItemDescription = item.ItemDescr;
                //set dept
                if (deptOk)
                {
                    // A department id that parses but is not found keeps the template's
                    // department. silDept then stays null, so tax flags are not copied either.
                    silDept = db.Department.Get(deptId);
                    if (silDept == null)
                        Log.Warning($"Department {deptId} not found, upc {cd} will stay in model upc's department of {product.DepartmentId.Value}");
                    else
                        product.DepartmentId = deptId;
                }
                else
                {
                    Log.Warning($"Upc {cd} input dept {item.DepartmentId} not parsed");
                }

                // The product is saved before the price, store and register rows below are edited,
                // each through its own table.
                db.Product.Update(product);
                //save prices
                var price = db.ProductPrice.Get(cd, "N", Settings.Shared.StoreNumber);
                // Price and deal quantity are replaced only when they parse; otherwise the cloned
                // values stay.
                if (regOk2) price.Price = regPr;
                if (regOk) price.DealQty = regDq;
                // Method "B" is used for multi-unit deals and "A" otherwise, and a null deal
                // quantity counts as 1. Example: a deal quantity of 3 gives "B", and a quantity of
                // 1 gives "A".
                price.PriceMethod = (price.DealQty ?? 1) > 1 ? "B" : "A";
                db.ProductPrice.Update(price);

                //save tax flags - after product-clone, so they stick
                if (silDept != null)
                {
                    // The tax and stamp flags come from the department row, so an item added to a
                    // taxed department inherits its flags at this store.
                    var prdStore = db.ProductStore.Get(cd, Settings.Shared.StoreNumber);
                    prdStore.WIC = silDept.WIC;
                    prdStore.TaxA = silDept.TaxA;
                    prdStore.TaxB = silDept.TaxB;
                    prdStore.TaxC = silDept.TaxC;
                    prdStore.TaxD = silDept.TaxD;
                    prdStore.TaxE = silDept.TaxE;
                    prdStore.FoodStamp = silDept.FoodStamp;
                    prdStore.TradingStamp = silDept.TradingStamp;
                    db.ProductStore.Update(prdStore);
                }

                // The POS description is capped at 20 characters or the setting, whichever is
                // smaller. Example: a setting of 18 keeps 18 characters, a setting of 40 keeps 20,
                // and a 12-character description is kept whole either way.
                int maxPosLen = Math.Min(20, Settings.Shared.PosDescriptionMaxLength);
                var posDesc = item.ItemDescr.Substring(0, Math.Min(maxPosLen, item.ItemDescr.Length));
                //save pos descr
                var reg = db.Register4680.Get(cd, Settings.Shared.StoreNumber);
                reg.POSDescription = posDesc;
                db.Register4680.Update(reg);

                // The sign description is capped at 50 characters. It is written only when a sign
                // row exists and the description is not empty.
                var sign = db.ProductSign.Get(product.Upc);
                if (sign != null)
                {
                    if (item.ItemDescr != null && item.ItemDescr.Length > 0)
                    {
                        sign.DisplayDescription = item.ItemDescr.Substring(0, Math.Min(50, item.ItemDescr.Length));
                        db.ProductSign.Update(sign);
                    }
                }

                //item supplier
                var supplier = _whseSupplier[item.SwatWarehouse];
                var supProds = db.SupplierProduct.Where("Upc=@p1", new { p1 = product.Upc });
                {
                    // The new item gets exactly one supplier link, to the warehouse supplier. Cost
                    // is 0 and pack size 1 when those fields do not parse.
                    var newProdSup = new SupplierProduct();
                    newProdSup.Upc = product.Upc;
                    newProdSup.SupplierId = supplier.SupplierId;
                    newProdSup.SupplierSku = StringUtils.ExpandSku(item.OrderCd);
                    newProdSup.PackageSize = casePackOk ? casePack : (Int16)1;
                    newProdSup.ProductCost = caseCostOk ? caseCost : 0.0M;
                    newProdSup.IsAuthorizedForOrdering = supplier.IsAuthorizedForOrdering;
                    newProdSup.IsAuthorizedForReceiving = supplier.IsAuthorizedForReceiving;

                    db.SupplierProduct.Insert(newProdSup);

                    //remove any other supplier assignments - view needs this because it doesn't have per-store concept
                    var oldSuppliers = db.MultiStoreSupplier.Where("Upc=@p1", new { p1 = product.Upc });
                    // Every existing MultiStoreSupplier row for the UPC is removed before the
                    // single primary row for this store is inserted.
                    foreach (var os in oldSuppliers)
                        db.MultiStoreSupplier.Delete(os);

                    //add this store record
                    var newMS = new MultiStoreSupplier();
                    newMS.Upc = product.Upc;
                    newMS.SupplierId = supplier.SupplierId;
                    newMS.StoreId = Settings.Shared.StoreNumber;
                    newMS.IsPrimarySupplier = 1;
                    newMS.IsAuthorizedForOrdering = supplier.IsAuthorizedForOrdering;
                    newMS.IsAuthorizedForReceiving = supplier.IsAuthorizedForReceiving;
                    db.MultiStoreSupplier.Insert(newMS);

                    result.DidAdd = true;
                }
            }
            else
            {
                // updProd collects changes so the product is written once, and only when a field
                // actually differs.
                bool updProd = false;
                if (sizeOk && (product.ProductSize != size))
                {
                    product.ProductSize = size;
                    updProd = true;
                }
                if (product.ProductUom != item.Uom)
                {
                    product.ProductUom = item.Uom;
                    updProd = true;
                }
                if (product.BrandItemDescription != item.ItemDescr)
                {
                    product.BrandItemDescription = item.ItemDescr;
                    updProd = true;
                }
                // Status and type are forced to "1" and "0". A product already holding both values
                // is not rewritten on their account.
                if (product.ProductStatus != "1")
                {
                    product.ProductStatus = "1";
                    updProd = true;
                }
                if (product.ProductType != "0")
                {
                    product.ProductType = "0";
                    updProd = true;
                }
                if (updProd)
                {
                    db.Product.Update(product);
                    result.DidChange = true;
                }


                //supplier product changes
                var supSku = StringUtils.ExpandSku(item.OrderCd);
                //primary
                var spProductPrimary = db.SupplierProduct.GetPrimary(cd, Settings.Shared.StoreNumber);
                // Looks up the link for the warehouse supplier specifically. spProductPrimary,
                // fetched first, tells whether the store already has any primary supplier for the
                // UPC.
                var spProduct = db.SupplierProduct.Get(cd, _whseSupplier[item.SwatWarehouse].SupplierId);
                if (spProduct == null)
                {
                    var supplier = _whseSupplier[item.SwatWarehouse];
                    spProduct = new SupplierProduct();
                    spProduct.Upc = product.Upc;
                    spProduct.SupplierId = supplier.SupplierId;
                    spProduct.SupplierSku = supSku;
                    spProduct.PackageSize = casePackOk ? casePack : (Int16)1;
                    spProduct.ProductCost = caseCostOk ? caseCost : 0.0M;
                    spProduct.IsAuthorizedForOrdering = supplier.IsAuthorizedForOrdering;
                    spProduct.IsAuthorizedForReceiving = supplier.IsAuthorizedForReceiving;

                    db.SupplierProduct.Insert(spProduct);

                    var newMS = new MultiStoreSupplier();
                    newMS.Upc = product.Upc;
                    newMS.SupplierId = supplier.SupplierId;
                    newMS.StoreId = Settings.Shared.StoreNumber;
                    // The new link becomes primary only if the store has no primary supplier yet.
                    // Otherwise it is added as a secondary link and the existing primary stays.
                    newMS.IsPrimarySupplier = spProductPrimary == null ? (Int16)1 : (Int16)0;
                    newMS.IsAuthorizedForOrdering = supplier.IsAuthorizedForOrdering;
                    newMS.IsAuthorizedForReceiving = supplier.IsAuthorizedForReceiving;
                    db.MultiStoreSupplier.Insert(newMS);
                    result.DidChange = true;
                }
                else
                {
                    // Only SKU and cost are refreshed on an existing link. Pack size is left as
                    // stored, and an unparsable cost keeps the old cost.
                    bool updSpProd = false;
                    if (spProduct.SupplierSku != supSku)
                    {
                        spProduct.SupplierSku = supSku;
                        updSpProd = true;
                    }
                    if (caseCostOk && spProduct.ProductCost != caseCost)
                    {
                        spProduct.ProductCost = caseCost;
                        updSpProd = true;
                    }
                    if (updSpProd)
                    {
                        db.SupplierProduct.Update(spProduct);
                        result.DidChange = true;
                    }
                }


            }


            return result;
        }
        /// <summary>
        /// Applies an item-change row to an existing product. Size and unit come from the size
        /// description, and the brand description comes from the extended description when that is
        /// not blank. Rows for UPCs not on file are skipped, not created. The row counts as changed
        /// only when at least one product field differs.
        /// </summary>
        private static RecordResult ProcessItemChg(ITEM_DCT_CHG item, AppDb db)
        {
            var result = new RecordResult();
            //upc
            var cd = item.UpcWithCheckDigit.Substring(0, item.UpcWithCheckDigit.Length - 1);
            cd = StringUtils.ExpandUpc(cd);
            //size description in format ("nnN UOM", e.g. "16OZ")
            if (item.SizeDescr.Length < 4)
            {
                Log.Warning($"un-recognizable SizeDescr, must be at least 4 chars", item.SizeDescr);
                result.DidSkip = true;
                return result;
            }
            // Size is everything except the last three characters, and the unit is the last two,
            // so the third character from the end acts as a separator. Example: "12.5 LB" has
            // length 7, giving size "12.5" and unit "LB".
            var size = item.SizeDescr.Substring(0, item.SizeDescr.Length - 3);
            var uomChg = item.SizeDescr.Substring(item.SizeDescr.Length - 2, 2);
            // An unparsable size leaves the product size unchanged, but the unit is still applied.
            var sizeOk = decimal.TryParse(size, out decimal sizeNum);
            //Unit of measure - create if does not exist
            var uom = db.UnitOfMeasure.Get(uomChg);
            // The unit is created even if the UPC turns out to be missing and the row is then
            // skipped.
            if (uom == null)
            {
                Log.Debug($"adding new unit of measure: {uomChg}");
                db.UnitOfMeasure.Insert(new UnitOfMeasure() { UOMCode = uomChg, UOMDescription = uomChg });
            }

            //upc
            var upc = db.Product.Get(cd);
            if (upc == null)
            {
                //skip, too much grief.  Item maintenance should create it..  
                Log.Warning($"upc {cd} not-on-file");
                result.DidSkip = true;
                return result;
            }
            else
            {
                //ok, do some changes...  brand item descr, size, uom

                bool updProd = false;
                // Only differing values set updProd, so a row that matches the product leaves the
                // result with no flags set.
                if (sizeOk && (upc.ProductSize != sizeNum))
                {
                    upc.ProductSize = sizeNum;
                    updProd = true;
                }
                if (upc.ProductUom != uomChg)
                {
                    upc.ProductUom = uomChg;
                    updProd = true;
                }
                // A blank extended description keeps the current brand description instead of
                // erasing it.
                if (!string.IsNullOrWhiteSpace(item.ExtendedDescr))
                {
                    if (upc.BrandItemDescription != item.ExtendedDescr)
                    {
                        upc.BrandItemDescription = item.ExtendedDescr;
                        updProd = true;
                    }
                }
                if (updProd)
                {
                    db.Product.Update(upc);
                    result.DidChange = true;
                }
            }

            return result;
        }
        /// <summary>
        /// Puts a regular price for one UPC into a product batch named by store, warehouse,
        /// configured prefix and effective date, creating the batch and linking it to this store on
        /// first use. Price and multiple must parse, and a blank mix-match slot means 0. An
        /// existing detail is updated when the deal quantity, price or slot differs.
        /// </summary>
        private static RecordResult ProcessFPrice(FPRICE_DCT fprice, AppDb db)
        {
            var result = new RecordResult();
            //upc
            var cd = fprice.UpcWithCheckDigit.Substring(0, fprice.UpcWithCheckDigit.Length - 1);
            cd = StringUtils.ExpandUpc(cd);
            //price
            var priceOk = decimal.TryParse(fprice.PriceAmt, out decimal priceVal);
            if (!priceOk)
            {
                Log.Warning($"Invalid PriceAmt: {fprice.PriceAmt}");
                result.DidSkip = true;
                return result;
            }
            // The multiple becomes the deal quantity and decides the price method for new details.
            var qtyOk = Int16.TryParse(fprice.PriceMult, out Int16 priceQty);
            if (!qtyOk)
            {
                Log.Warning($"Invalid PriceMult: {fprice.PriceMult}");
                result.DidSkip = true;
                return result;
            }
            //multi-price slot
            var slotOk = Int16.TryParse(fprice.PriceMixMatch, out Int16 priceSlot);
            // Only a non-blank value that fails to parse is rejected; a blank or whitespace value
            // means no mix-match group.
            if (!slotOk)
            {
                if (string.IsNullOrWhiteSpace(fprice.PriceMixMatch))
                {
                    priceSlot = 0;
                }
                else
                {
                    Log.Warning($"Invalid MixMatch: {fprice.PriceMixMatch}");
                    result.DidSkip = true;
                    return result;
                }
            }

            //pk=upc
            var upc = db.Product.Get(cd);
            if (upc == null)
            {
                Log.Warning($"Upc {cd} not on file, skipping");
                result.DidSkip = true;
                return result;
            }

            //batch name: year? month? day? - start date since its not null (end date is sometimes null)
            DateTime effDate = DateTime.Today;
            //chg date
            try
            {
                var ys = fprice.JStartDate.Substring(0, 4);
                var ychanged = Int32.Parse(ys);
                var ds = fprice.JStartDate.Substring(4, 3);
                var dchanged = Int32.Parse(ds);
                // An unparsable start date is logged and today is used instead. A year of 0 keeps
                // today without any log entry.
                if (ychanged > 0)
                {
                    var basedate = new DateTime(ychanged, 1, 1);
                    effDate = basedate.AddDays(dchanged - 1);
                }
            }
            catch (Exception caughtEx)
            {
                Log.Error(caughtEx, "un-parsable price change date");
                Log.Warning("unparsable price change date - using today (Upc:{Upc}, PriceAmt:{PriceAmt}, StartDate:{StartDate})", cd, fprice.PriceAmt, fprice.JStartDate);
            }

            // The store number is zero-padded to four digits and the date is written as MM/dd/yy,
            // so store 7 gives a description starting "0007 ". All rows with the same warehouse
            // and effective date share one batch.
            var description = string.Format("{0:0000} {1} {2} {3:MM/dd/yy}",
                Settings.Shared.StoreNumber, fprice.Warehouse, Settings.TellaNex.SwatFpriceBatchPrefix, effDate);
            // The header is found by description alone, so the description must stay unique across
            // batch types.
            var batchHeader = db.ProductBatchHeader.Get(description);
            if (batchHeader == null)
            {
                batchHeader = new ProductBatchHeader()
                {
                    StoreId = Settings.Shared.StoreNumber,
                    ProductBatchTypeId = Settings.TellaNex.SwatFpriceBatchType,
                    StartDate = effDate,
                    Description = description,
                    CreateTime = DateTime.Now,
                    IsReadOnly = false,
                };
                // With auto-release on, a new batch is released when it is created; existing
                // batches are not touched.
                if (Settings.TellaNex.SwatFpriceAutoRelease)
                    batchHeader.ReleasedTime = DateTime.Now;

                // The header is read back by its new id so that its BatchId is filled in.
                var newId = db.ProductBatchHeader.Insert(batchHeader);
                //re-read
                batchHeader = db.ProductBatchHeader.Get(newId);

                // The store link is added only when the header is created.
                db.ProductBatchStore.Insert(new ProductBatchStore() { BatchId = batchHeader.BatchId, StoreId = Settings.Shared.StoreNumber });
            }

            //update detail: include slot
            var batchDetail = db.ProductBatchDetail.Get(batchHeader.BatchId, cd);
            // New details take method "B" when the multiple is above 1 and "A" otherwise; for
            // example, 2 for 3.00 gives "B" with a deal quantity of 2.
            if (batchDetail == null)
            {
                //insert
                db.ProductBatchDetail.Upsert(new ProductBatchDetail()
                {
                    UPC = cd,
                    BatchId = batchHeader.BatchId,
                    BatchPriceMethod = (priceQty) > 1 ? "B" : "A",
                    BatchDealQty = priceQty,
                    BatchSpecialPrice = priceVal,
                    BatchMultiPriceGroup = priceSlot
                });
                result.DidAdd = true;
            }
            else
            {
                //check changes
                bool updRec = false;
                // Changed values are copied field by field and written in one Upsert. The price
                // method set at insert is kept.
                if (batchDetail.BatchDealQty != priceQty)
                {
                    batchDetail.BatchDealQty = priceQty;
                    updRec = true;
                }
                if (batchDetail.BatchSpecialPrice != priceVal)
                {
                    batchDetail.BatchSpecialPrice = priceVal;
                    updRec = true;
                }
                if (batchDetail.BatchMultiPriceGroup != priceSlot)
                {
                    batchDetail.BatchMultiPriceGroup = priceSlot;
                    updRec = true;
                }
                if (updRec)
                {
                    db.ProductBatchDetail.Upsert(batchDetail);
                    result.DidChange = true;
                }
            }


            return result;
        }
        /// <summary>
        /// Puts a temporary price for one UPC into a batch whose description holds the store, the
        /// warehouse, the variant label from the header and both dates, creating and linking the
        /// batch on first use. Unlike ProcessFPrice, an unparsable start or end date skips the row
        /// instead of falling back to today. The detail is either inserted or has its deal quantity
        /// and price updated.
        /// </summary>
        private static RecordResult ProcessFSPriceTpr( FSPRICE_DCT_TPR tpr, String variant, AppDb db)
        {
            var result = new RecordResult();
            //upc
            var cd = tpr.UpcWithCheckDigit.Substring(0, tpr.UpcWithCheckDigit.Length - 1);
            cd = StringUtils.ExpandUpc(cd);
            //tpr lvl
            var priceOk = decimal.TryParse(tpr.TprAmt, out decimal priceVal);
            if (!priceOk)
            {
                Log.Warning($"Invalid Tpr: {tpr.TprAmt}");
                result.DidSkip = true;
                return result;
            }
            var qtyOk = Int16.TryParse(tpr.TprMult, out Int16 priceQty);
            if (!qtyOk)
            {
                Log.Warning($"Invalid TprMult: {tpr.TprMult}");
                result.DidSkip = true;
                return result;
            }

            //upc
            var upc = db.Product.Get(cd);
            if (upc == null)
            {
                Log.Warning($"Upc {cd} not on file, skipping");
                result.DidSkip = true;
                return result;
            }

            // Both dates default to today, which only a year of 0 leaves in place; any parse error
            // skips the row.
            DateTime startDate = DateTime.Today;
            DateTime endDate = DateTime.Today;
            //start date
            try
            {
                // Parse errors skip the row. A year of 0 does not throw and leaves the date at
                // today.
                var ys = tpr.JTprStartDate.Substring(0, 4);
                var ychanged = Int32.Parse(ys);
                var ds = tpr.JTprStartDate.Substring(4, 3);
                var dchanged = Int32.Parse(ds);
                if (ychanged > 0)
                {
                    var basedate = new DateTime(ychanged, 1, 1);
                    startDate = basedate.AddDays(dchanged - 1);
                }
            }
            catch (Exception)
            {
                //skip whole row, we don't want to start with today
                Log.Warning($"unparsable tpr start date {tpr.JTprStartDate}, skipping)");
                result.DidSkip = true;
                return result;
            }
            //end date
            try
            {
                var ys = tpr.JTprEndDate.Substring(0, 4);
                var ychanged = Int32.Parse(ys);
                var ds = tpr.JTprEndDate.Substring(4, 3);
                var dchanged = Int32.Parse(ds);
                if (ychanged > 0)
                {
                    var basedate = new DateTime(ychanged, 1, 1);
                    endDate = basedate.AddDays(dchanged - 1);
                }
            }
            catch (Exception)
            {
                //skip whole row, we don't want to start with today
                Log.Warning($"unparsable tpr end date {tpr.JTprEndDate}, skipping)");
                result.DidSkip = true;
                return result;
            }

            //batch name: year? month? day? - start date since its not null (end date is sometimes null)
            var description = string.Format("{0:0000} {1} {2} {3:MM/dd/yy}-{4:MM/dd/yy}",
                Settings.Shared.StoreNumber, tpr.Warehouse, variant, startDate, endDate);
            // Both dates and the variant are in the description, so a TRP batch and a PRICE FREEZE
            // batch with the same range stay separate. Example: store 12 gives a description
            // starting "0012 LOWHSE TRP ".
            var batchHeader = db.ProductBatchHeader.Get(description);
            if (batchHeader == null)
            {
                //create new
                batchHeader = new ProductBatchHeader()
                {
                    StoreId = Settings.Shared.StoreNumber,
                    ProductBatchTypeId = Settings.TellaNex.SwatFSpriceBatchType,
                    StartDate = startDate,
                    EndDate = endDate,
                    Description = description,
                    CreateTime = DateTime.Now,
                    IsReadOnly = false,
                };
                // The batch type and the auto-release flag come from the FSPRICE settings, not the
                // FPRICE ones.
                if (Settings.TellaNex.SwatFSpriceAutoRelease)
                    batchHeader.ReleasedTime = DateTime.Now;

                var newId = db.ProductBatchHeader.Insert(batchHeader);
                //re-read
                batchHeader = db.ProductBatchHeader.Get(newId);

                db.ProductBatchStore.Insert(new ProductBatchStore() { BatchId = batchHeader.BatchId, StoreId = Settings.Shared.StoreNumber });
            }

            // Details here carry no mix-match group; only deal quantity and special price are
            // compared.
            var batchDetail = db.ProductBatchDetail.Get(batchHeader.BatchId, cd);
            if (batchDetail == null)
            {
                //insert
                db.ProductBatchDetail.Upsert(new ProductBatchDetail()
                {
                    UPC = cd,
                    BatchId = batchHeader.BatchId,
                    BatchPriceMethod = (priceQty) > 1 ? "B" : "A",
                    BatchDealQty = priceQty,
                    BatchSpecialPrice = priceVal
                });
                result.DidAdd = true;
            }
            else
            {
                //check changes
                bool updRec = false;
                if (batchDetail.BatchDealQty != priceQty)
                {
                    batchDetail.BatchDealQty = priceQty;
                    updRec = true;
                }
                if (batchDetail.BatchSpecialPrice != priceVal)
                {
                    batchDetail.BatchSpecialPrice = priceVal;
                    updRec = true;
                }
                if (updRec)
                {
                    db.ProductBatchDetail.Upsert(batchDetail);
                    result.DidChange = true;
                }
            }


            return result;
        }
        /// <summary>
        /// Same flow as ProcessFSPriceTpr, but it reads the sale-price fields of an ad row. Ad
        /// batches use the same batch type, auto-release setting and description layout, so only
        /// the variant label, which Process sets to "WEEKLY AD" for this table, tells them apart.
        /// </summary>
        private static RecordResult ProcessFSPriceAd(FSPRICE_DCT_AD ad, String variant, AppDb db)
        {
            var result = new RecordResult();
            //upc
            var cd = ad.UpcWithCheckDigit.Substring(0, ad.UpcWithCheckDigit.Length - 1);
            cd = StringUtils.ExpandUpc(cd);
            //max temp price
            var priceOk = decimal.TryParse(ad.SalePriceAmt, out decimal priceVal);
            if (!priceOk)
            {
                Log.Warning($"Invalid SalePriceAmt: {ad.SalePriceAmt}");
                result.DidSkip = true;
                return result;
            }
            var qtyOk = Int16.TryParse(ad.SalePriceMult, out Int16 priceQty);
            if (!qtyOk)
            {
                Log.Warning($"Invalid SalePriceMult: {ad.SalePriceMult}");
                result.DidSkip = true;
                return result;
            }

            //upc
            var upc = db.Product.Get(cd);
            if (upc == null)
            {
                Log.Warning($"Upc {cd} not on file, skipping");
                result.DidSkip = true;
                return result;
            }

            // Both dates default to today, but any parse error skips the row; a year of 0 keeps
            // today.
            DateTime startDate = DateTime.Today;
            DateTime endDate = DateTime.Today;
            //start date
            try
            {
                var ys = ad.JSalePriceStartDate.Substring(0, 4);
                var ychanged = Int32.Parse(ys);
                var ds = ad.JSalePriceStartDate.Substring(4, 3);
                var dchanged = Int32.Parse(ds);
                if (ychanged > 0)
                {
                    var basedate = new DateTime(ychanged, 1, 1);
                    startDate = basedate.AddDays(dchanged - 1);
                }
            }
            catch (Exception)
            {
                //skip whole row, we don't want to start with today
                Log.Warning($"unparsable sale price start date {ad.JSalePriceStartDate}, skipping)");
                result.DidSkip = true;
                return result;
            }
            //end date
            try
            {
                var ys = ad.JSalePriceEndDate.Substring(0, 4);
                var ychanged = Int32.Parse(ys);
                var ds = ad.JSalePriceEndDate.Substring(4, 3);
                var dchanged = Int32.Parse(ds);
                if (ychanged > 0)
                {
                    var basedate = new DateTime(ychanged, 1, 1);
                    endDate = basedate.AddDays(dchanged - 1);
                }
            }
            catch (Exception)
            {
                //skip whole row, we don't want to start with today
                Log.Warning($"unparsable sale price end date {ad.JSalePriceEndDate}, skipping)");
                result.DidSkip = true;
                return result;
            }

            //batch name: year? month? day? - start date since its not null (end date is sometimes null)
            var description = string.Format("{0:0000} {1} {2} {3:MM/dd/yy}-{4:MM/dd/yy}",
                Settings.Shared.StoreNumber, ad.Warehouse, variant, startDate, endDate);
            // The header is looked up by description alone, so an ad batch and a TPR batch would
            // share a header only if their variant labels and dates matched.
            var batchHeader = db.ProductBatchHeader.Get(description);
            if (batchHeader == null)
            {
                //create new
                batchHeader = new ProductBatchHeader()
                {
                    StoreId = Settings.Shared.StoreNumber,
                    ProductBatchTypeId = Settings.TellaNex.SwatFSpriceBatchType,
                    StartDate = startDate,
                    EndDate = endDate,
                    Description = description,
                    CreateTime = DateTime.Now,
                    IsReadOnly = false,
                };
                if (Settings.TellaNex.SwatFSpriceAutoRelease)
                    batchHeader.ReleasedTime = DateTime.Now;

                var newId = db.ProductBatchHeader.Insert(batchHeader);
                //re-read
                batchHeader = db.ProductBatchHeader.Get(newId);

                db.ProductBatchStore.Insert(new ProductBatchStore() { BatchId = batchHeader.BatchId, StoreId = Settings.Shared.StoreNumber });
            }

            var batchDetail = db.ProductBatchDetail.Get(batchHeader.BatchId, cd);
            if (batchDetail == null)
            {
                //insert
                db.ProductBatchDetail.Upsert(new ProductBatchDetail()
                {
                    UPC = cd,
                    BatchId = batchHeader.BatchId,
                    BatchPriceMethod = (priceQty) > 1 ? "B" : "A",
                    BatchDealQty = priceQty,
                    BatchSpecialPrice = priceVal
                });
                result.DidAdd = true;
            }
            else
            {
                //check changes
                bool updRec = false;
                if (batchDetail.BatchDealQty != priceQty)
                {
                    batchDetail.BatchDealQty = priceQty;
                    updRec = true;
                }
                if (batchDetail.BatchSpecialPrice != priceVal)
                {
                    batchDetail.BatchSpecialPrice = priceVal;
                    updRec = true;
                }
                if (updRec)
                {
                    db.ProductBatchDetail.Upsert(batchDetail);
                    result.DidChange = true;
                }
            }


            return result;
        }

        /// <summary>
        /// Reads one SQL values clause character by character through its terminating ';', possibly
        /// across several lines, and returns the text inside the outer parentheses. Spaces outside
        /// quotes and all line breaks are dropped, and _fileLineCount is advanced for each line
        /// feed. Example: the input (a, 'b c'); yields a,'b c'.
        /// </summary>
        private static String ReadDataSingle(StreamReader sr)
        {
            //read data chars into string till semi-colon, ignoring spaces that appear outside quotes

            char prevChar = 'x';  //anything but another quote
            // Tracks whether the reader is inside a quoted value; spaces there are kept as data.
            bool inQuote = false;
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                // Read returns an int, and the cast turns each code unit into a char.
                char c = (char)sr.Read();
                // A doubled quote inside a value flips the state twice, leaving it as it was.
                if (c == '\'' && prevChar != '\'')
                    inQuote = !inQuote;

                // Carriage returns are dropped and line feeds are only counted, so a statement
                // spread over several lines is joined into one string.
                if (c == '\r')
                {
                    //eat cr and track line count
                    continue;
                }
                else if (c == '\n')
                {
                    _fileLineCount++;
                    continue;
                }

                // Only spaces are dropped outside quotes; tabs are kept.
                if (!inQuote && c == ' ')
                    continue;

                sb.Append(c);
                // The ';' itself is kept, which is why the final Substring removes two trailing
                // characters.
                if (c == ';')
                    break;

            }
            // Anything after the ';' on the same physical line is discarded. The CR/LF is then
            // consumed, so the next ReadLine in Process starts on the following line.
            while (sr.Peek() != '\r' && sr.Peek() != '\n')
                sr.Read();  //discard the trailing crlf
            if (sr.Peek() == '\r')
                sr.Read();
            if (sr.Peek() == '\n')
            {
                sr.Read();
                // Counts the line on which the ';' appeared.
                _fileLineCount++;
            }

            //strip off leading ( and trailing ) so they do not parse into the first and last field
            var stripped = sb.ToString();
            // Drops the leading '(' and the trailing ");". For example, "(x);" has length 4, and
            // Substring(1, 1) returns "x".
            return stripped.Substring(1, stripped.Length - 3);
        }
    }
}
