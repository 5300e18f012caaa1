/*
 * Imports queued maintenance files at a headquarters store. Main checks the mutex and the store
 * type, then DoWork works through the maint_queue rows oldest first and records start and stop
 * times around HandleFile. HandleFile looks inside each zip. Packages holding ZippedDataset.xml
 * are loaded into staging tables by LoadMaintenanceToStagingTables and then merged by a
 * per-profile stored procedure in ApplyMaintenance. PRICEBATCH and PRODUCTAUDIT packages are
 * applied record by record through AppDb. Staging rows are tagged with the file name as session
 * key, which links the staging load to the stored procedure call, and each handled file is moved
 * into an archive subfolder.
 */
using System;
using System.IO;
using CydeRex;
using CydeRex.Settings;
using Serilog;
using Rebex.IO.Compression;
using CTS.Data;
using System.Data.SqlClient;
using CydeRex.ChainTransfer;
using System.Data;
using ICSharpCode.SharpZipLib.Zip;
using CydeRex.Shared.Biz;
using System.Linq;
using Humanizer.Bytes;
using Newtonsoft.Json;
using Humanizer;
using System.Collections.Generic;
using Dapper;
using CydeRex.Data.AppDb;
using System.Text;
using SD.LLBLGen.Pro.ORMSupportClasses;
using System.Threading;
using CydeRex.Shared.Dal.EntityClasses;
using CydeRex.Shared.Dal.DatabaseSpecific;

namespace CydeRex.Hq
{
	class HqImportProgram
	{
		/// <summary>
		/// Returns -1 when the mutex is not acquired, when the store is not HeadQuarters, or when
		/// any exception escapes; otherwise it returns DoWork's result.
		/// </summary>
		static int Main( string[] args )
		{
			try {
				using( ConsoleApp app = new ConsoleApp() ) {
					if( !app.AcquireMutex() ) return -1;
					if( Licensing.StoreType != StoreType.HeadQuarters ) {
						Log.Warning( "Only allowed for HQ" );
						return -1;
					}
					return DoWork();
				}
			}
			catch( Exception ex ) {
				ExceptionHandler.Handle( ex );
				return -1;
			}
		}

		/// <summary>
		/// Each pass takes the lowest row_id whose process_stop_time is still null and stamps that
		/// time once HandleFile returns, so the next pass moves on to the next row. An exception
		/// from HandleFile skips the stop-time save, so that row stays unfinished and is selected
		/// first on the next run.
		/// </summary>
		static int DoWork()
		{
			ValidateConfiguration();
			int procCount = 0;
			// The loop only ends through the break below, once no unprocessed row is left.
			while( true ) {
				int rowId = -1;			// maint_queue.row_id

				using( SqlConnection cn = Utils.NewConnection( ConnectionType.Normal ) ) {
					string sql;
					sql = "SELECT TOP 1 row_id FROM maint_queue WHERE process_stop_time IS NULL ORDER BY row_id ";
					using( SqlCommand cmd = new SqlCommand( sql, cn ) ) {
						using( SqlDataReader rdr = cmd.ExecuteReader() ) {
							if( rdr.Read() ) {
								rowId = rdr.GetInt32( 0 );
							}
							rdr.Close();
						}
					}
					if( rowId == -1 ) {
						Log.Debug( "no unprocessed changes" );
						break;
					}

					// clear the staging tables
					ClearStagingTables( cn );

					using( DataAccessAdapter adapter = Utils.NewAdapter( ConnectionType.Normal ) ) {
						MaintQueueEntity q = new MaintQueueEntity( rowId );

						// The row was just read from maint_queue, so this throw only happens if
						// the row disappears in between.
						if( !adapter.FetchEntity( q ) ) throw new ORMException( string.Format( "maint_queue not found (row_id={0})", rowId ) );
						q.ProcessStartTime = DateTime.Now;
						// The start time is saved before the file is handled, so a row that has a
						// start time but no stop time marks an item that was cut off by an
						// exception.
						adapter.SaveEntity( q, true );
						Log.Debug( string.Format( "{1}, {3} (RowId={0})", q.RowId, q.Filename.Trim(), q.ActionType, q.Filesize.Bytes().Humanize( "#.#" ) ) );
						// A missing file returns false. That is still saved as unsuccessful with a
						// stop time, so the queue does not stall on it.
						bool success = HandleFile( q.ProfileName, q.ActionType, q.Filename );
						q.ProcessStopTime = DateTime.Now;
						q.Successful = success;
						adapter.SaveEntity( q, true );
					}
				}
			}
			return procCount;
		}

		/// <summary>
		/// Names carrying a "|Dw" suffix are truncated on a separate Dw connection, and only the
		/// part before the bar is used. For example, "maint_staging_realtime_sales_summary|Dw"
		/// splits into two parts and truncates maint_staging_realtime_sales_summary on Dw. Every
		/// other name is truncated on the caller's Normal connection.
		/// </summary>
		static void ClearStagingTables( SqlConnection cn )
		{
			List<string> stagingTables = new List<string>();
			stagingTables.Add( "maint_staging_productprice" );
			stagingTables.Add( "maint_staging_productstore" );
			stagingTables.Add( "maint_staging_register4680" );
			stagingTables.Add( "maint_staging_realtime_sales_summary|Dw" );
			stagingTables.Add( "maint_staging_receiveheader" );
			stagingTables.Add( "maint_staging_receivedetail" );
			stagingTables.Add( "maint_staging_returndetail" );
			stagingTables.Add( "maint_staging_productbatchheader" );
			stagingTables.Add( "maint_staging_productbatchstore" );
			stagingTables.Add( "maint_staging_productbatchdetail" );
			stagingTables.Add( "maint_staging_price_audit_detail" );
			stagingTables.Add( "maint_staging_audit" );
			foreach( string tableName in stagingTables ) {
				string[] parts = tableName.Split( '|' );
				if( 1 == parts.Length ) {
					using( SqlCommand cmd = new SqlCommand( string.Format( "TRUNCATE TABLE {0}", tableName ) ) ) {
						cmd.Connection = cn;
						cmd.CommandTimeout = 900;
						cmd.ExecuteNonQuery();
					}
				}
				else {
					using( SqlConnection cn2 = Utils.NewConnection( ConnectionType.Dw ) ) {
						using( SqlCommand cmd = new SqlCommand( string.Format( "TRUNCATE TABLE {0}", parts[0] ) ) ) {
							cmd.Connection = cn2;
							cmd.CommandTimeout = 900;
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
		}

		/// <summary>
		/// Maps the lower-cased, trimmed profile to a Normal or Dw connection. Only
		/// realtime_sales_summary goes to Dw, and any other unlisted profile throws
		/// ArgumentException. The caller owns and disposes the returned connection.
		/// </summary>
		static SqlConnection GetSqlConnectionByProfileName( string profile )
		{
			SqlConnection cn = null;
			switch( profile.ToLower().Trim() ) {
				case "productprice":
				case "productstore":
				case "register4680":
				case "receiveheader":
				case "productbatchheader":
					cn = Utils.NewConnection( ConnectionType.Normal );
					break;
				case "realtime_sales_summary":
					cn = Utils.NewConnection( ConnectionType.Dw );
					break;
				case "price_audit_detail":
					cn = Utils.NewConnection( ConnectionType.Normal );
					break;
				default:
					throw new ArgumentException( string.Format( "unsupported profile '{0}'", profile ), "profile" );
			}
			return cn;
		}

		/// <summary>
		/// Uses the same profile mapping as the overload above, but forwards appNamePrefix to
		/// Utils.NewConnection. ApplyMaintenance passes "NoTrack" here.
		/// </summary>
		static SqlConnection GetSqlConnectionByProfileName( string profile, string appNamePrefix )
		{
			SqlConnection cn = null;
			switch( profile.ToLower().Trim() ) {
				case "productprice":
				case "productstore":
				case "register4680":
				case "receiveheader":
				case "productbatchheader":
					cn = Utils.NewConnection( ConnectionType.Normal, appNamePrefix );
					break;
				case "realtime_sales_summary":
					cn = Utils.NewConnection( ConnectionType.Dw, appNamePrefix );
					break;
				case "price_audit_detail":
					cn = Utils.NewConnection( ConnectionType.Normal, appNamePrefix );
					break;
				default:
					throw new ArgumentException( string.Format( "unsupported profile '{0}'", profile ), "profile" );
			}
			return cn;
		}

		/// <summary>
		/// Returns true once the file has been handled and archived, and false only when the file
		/// is missing. Exceptions from the loaders propagate, which leaves the file unarchived in
		/// the import folder.
		/// </summary>
		static bool HandleFile( string profile, string action, string filename )
		{
			string path = Path.Combine( ChainHq.HqImport_Path, filename );
			if( !File.Exists( path ) ) {
				Log.Warning( "FILE NOT FOUND: " + path );
				return false;
			}

			// test whether it's a dataset package or db batch package
			bool isDatasetPackage = false;
			using( ZipArchive za = new ZipArchive( path ) ) {
				// The presence of ZippedDataset.xml inside the zip is the only test that separates
				// dataset packages from the other kinds.
				isDatasetPackage = za.FileExists( "ZippedDataset.xml" );
			}

			if( isDatasetPackage ) {
				string sessionKey = LoadMaintenanceToStagingTables( filename, profile );
				ApplyMaintenance( sessionKey, profile, action );
			}
			else {
				// Non-dataset packages with a profile other than these two match no case, but they
				// still fall through to archiving and return true.
				switch( profile.ToUpper().Trim() ) {
					case "PRICEBATCH":
						ProcessPriceBatch( path );
						break;
					case "PRODUCTAUDIT":
						ProcessProductAudit( path );
						break;
				}
			}

			// finally,  write the archive file
			ArchiveFile( path );
			return true;
		}

		/// <summary>
		/// The action is checked before any connection is opened, and only "change" or "delete" is
		/// accepted. The action is also part of the stored procedure name built below.
		/// </summary>
		static void ApplyMaintenance( string sessionKey, string profile, string action )
		{
			switch( action ) {
				case "change":
					break;
				case "delete":
					break;
				default:
					throw new ArgumentException( string.Format( "unsupported action '{0}'", action ), "action" );
			}

			string cleanProfile = profile.ToLower().Trim();
			// Uses the second overload so the connection is opened with the "NoTrack"
			// application-name prefix.
			using( SqlConnection cn = GetSqlConnectionByProfileName( cleanProfile, "NoTrack" ) ) {
				switch( profile.ToUpper().Trim() ) {
					case "RECEIVEHEADER":
						CTS.Data.SqlHelper.SetContextInfo( cn, "HqImport", null, 0 );
						break;
					case "PRODUCTSTORE":
					case "PRODUCTPRICE":
					case "REGISTER4680":
						CTS.Data.SqlHelper.SetContextInfo( cn, "HqImport", null, 0 );
						break;
					default:
						CTS.Data.SqlHelper.SetContextInfo( cn, "HqImport" );
						break;
				}

				// Forwards server info messages, such as PRINT output from the stored procedure,
				// to the debug log.
				cn.InfoMessage += delegate( object sender, SqlInfoMessageEventArgs e )
				{
					foreach( SqlError err in e.Errors ) {
						Log.Debug( err.Message );
					}
				};

				string txName = string.Format( "ApplyMaint.{0}", profile );
				// SQL Server limits transaction names to 32 characters, so longer profile names
				// are cut off.
				if( txName.Length > 32 ) txName = txName.Substring( 0, 32 );
				SqlTransaction xact = cn.BeginTransaction( IsolationLevel.ReadCommitted, txName );
				// The name keeps the profile's case as queued. For example, profile "ProductPrice"
				// with action "change" calls ApplyMaintBatch_ProductPrice_change.
				string spEnt = string.Format( "ApplyMaintBatch_{0}_{1}", profile.Trim(), action );
				using( SqlCommand cmd = new SqlCommand( spEnt, cn, xact ) ) {
					try {
						cmd.CommandType = CommandType.StoredProcedure;
						cmd.Parameters.AddWithValue( "@SessionKey", sessionKey );
						cmd.CommandTimeout = 900;
						Log.Debug( "Executing {0}", spEnt );
						cmd.ExecuteNonQuery();
						xact.Commit();
					}
					catch( Exception ex ) {
						Log.Error( string.Format( "ERROR: {0}", ex.Message ) );
						// Rolls back and rethrows, so nothing from a failed procedure is committed
						// and the queue row is left without a stop time.
						xact.Rollback();
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Moves the file into an archive subfolder and never overwrites an existing copy. If
		/// "a.zip" is already archived, the file becomes "a^001.zip"; if that exists too,
		/// "a^002.zip", and so on until a free name is found.
		/// </summary>
		static void ArchiveFile( string file )
		{
			string archiveFolder = Path.Combine( ChainHq.HqImport_Path, "archive" );
			if( !Directory.Exists( archiveFolder ) ) Directory.CreateDirectory( archiveFolder );
			string archivePath = Path.Combine( archiveFolder, Path.GetFileName( file ) );
			if( File.Exists( archivePath ) ) {
				FileInfo fi = new FileInfo( archivePath );
				int copyNum = 0;
				bool retry = true;
				do {
					copyNum++;
					string archiveRetryFile = string.Format( "{0}^{1:000}{2}", Path.GetFileNameWithoutExtension( file ), copyNum, fi.Extension );
					archivePath = Path.Combine( archiveFolder, archiveRetryFile );
					retry = File.Exists( archivePath );
				}
				while( retry );
			}
			File.Move( file, archivePath );
		}

		static string LoadMaintenanceToStagingTables( string filename, string profile )
		{
			Log.Debug( string.Format( "loading {0}", filename ) );

			string sessionKey = filename;
			string path = Path.Combine( ChainHq.HqImport_Path, filename );
			MemoryStream ms = ReadZipFileToMemoryStream( path );
			Log.Debug( "Loading dataset..." );

			using( DataSet ds = new DataSet() ) {
				// ReadZipFileToMemoryStream leaves the stream positioned at its end, so it has to
				// be rewound before ReadXml.
				ms.Seek( 0, SeekOrigin.Begin );
				ds.ReadXml( ms );

				string cleanProfile = profile.ToLower().Trim();
				// An unknown profile already throws inside GetSqlConnectionByProfileName, before
				// this switch is reached.
				using( SqlConnection cn = GetSqlConnectionByProfileName( cleanProfile ) ) {
					switch( cleanProfile ) {
						case "productprice":
							// A table name that is absent from the dataset yields null here, and
							// LoadStagingTable returns without doing anything for null.
							LoadStagingTable( sessionKey, ds.Tables[ "ProductPrice" ], "maint_staging_productprice", cn );
							break;
						case "productstore":
							LoadStagingTable( sessionKey, ds.Tables[ "ProductStore" ], "maint_staging_productstore", cn );
							break;
						case "register4680":
							LoadStagingTable( sessionKey, ds.Tables[ "Register4680" ], "maint_staging_register4680", cn );
							break;
						case "realtime_sales_summary":
							LoadStagingTable( sessionKey, ds.Tables[ "RealtimeSalesSummary" ], "maint_staging_realtime_sales_summary", cn );
							break;
						// A receiveheader package loads four related tables over one connection.
						case "receiveheader":
							LoadStagingTable( sessionKey, ds.Tables[ "ReceiveHeader" ], "maint_staging_receiveheader", cn );
							LoadStagingTable( sessionKey, ds.Tables[ "ReceiveDetail" ], "maint_staging_receivedetail", cn );
							LoadStagingTable( sessionKey, ds.Tables[ "ReturnDetail" ], "maint_staging_returndetail", cn );
							LoadStagingTable( sessionKey, ds.Tables[ "Audit" ], "maint_staging_audit", cn );
							break;
						case "productbatchheader":
							LoadStagingTable( sessionKey, ds.Tables[ "ProductBatchHeader" ], "maint_staging_productbatchheader", cn );
							LoadStagingTable( sessionKey, ds.Tables[ "ProductBatchStore" ], "maint_staging_productbatchstore", cn );
							LoadStagingTable( sessionKey, ds.Tables[ "ProductBatchDetail" ], "maint_staging_productbatchdetail", cn );
							break;
						case "price_audit_detail":
							LoadStagingTable( sessionKey, ds.Tables[ "price_audit_detail" ], "maint_staging_price_audit_detail", cn );
							break;
						default:
							throw new ArgumentException( string.Format( "unsupported profile '{0}'", profile ), "profile" );
					}
				}

				return sessionKey;
			}
		}

		/// <summary>
		/// Copies the DataTable into the staging table with batched, parameterised INSERTs. Each
		/// row gets its source columns plus session_key, seq and loaded_time. Null or empty tables
		/// are ignored.
		/// </summary>
		static void LoadStagingTable( string sessionKey, DataTable table, string stagingTableName, SqlConnection cn )
		{
			if( table == null ) return;
			if( table.Rows.Count == 0 ) return;
			Log.Debug( string.Format( "loading {0}", stagingTableName ) );

			// build the insert column list
			string colList = "";
			for( int i = 0; i < table.Columns.Count; i++ ) {
				// Column names are bracket-quoted, and any closing bracket inside a name is
				// doubled so the name cannot end the quoting early.
				colList += string.Format( "[{0}]", table.Columns[ i ].ColumnName.Replace( "]", "]]" ) );
				colList += ", ";
			}
			colList += "session_key, ";
			colList += "seq, ";
			colList += "loaded_time";

			// keep each batch below the SQL Server parameter limit
			int paramsPerRow = table.Columns.Count + 2;
			// SQL Server allows at most 2100 parameters per command. For example, 10 columns give
			// 12 parameters per row and 2000/12 = 166 rows, which is 1992 parameters plus the
			// shared @SessionKey. Narrow tables are capped at 500 rows. A table with more than
			// 2000 columns still gets at least 1 row per batch.
			int batchSize = Math.Max( 1, Math.Min( 500, 2000 / paramsPerRow ) );

			StringBuilder sbSql = new StringBuilder();
			List<SqlParameter> parameters = new List<SqlParameter>();
			sbSql.AppendFormat( "SET NOCOUNT ON\r\n" );
			// This DELETE is only in the first batch's SQL, because later batches start from a
			// fresh StringBuilder. It removes any earlier rows for the same session key.
			sbSql.AppendFormat( "DELETE FROM {0} WHERE session_key = @SessionKey\r\n", stagingTableName );
			int rowCountReset = 0;
			int rowCountTotal = 0;
			foreach( DataRow row in table.Rows ) {
				// When a batch is full it is sent, and the SQL and parameter list restart empty.
				// For example, 400 rows at 166 per batch go out as 166, 166 and 68 rows.
				if( rowCountReset == batchSize ) {
					ExecuteStagingBatch( sbSql.ToString(), parameters, sessionKey, cn );
					sbSql = new StringBuilder();
					parameters = new List<SqlParameter>();
					rowCountReset = 0;
					Log.Debug( string.Format( "{0} of {2} rows loaded into {1}...", rowCountTotal, stagingTableName, table.Rows.Count ) );
				}

				// bind the row values as parameters
				string valList = "";
				string name;
				for( int i = 0; i < table.Columns.Count; i++ ) {
					// Parameter names use the row's position within the current batch, so they
					// restart at @r0 in each batch and stay unique within it.
					name = string.Format( "@r{0}c{1}", rowCountReset, i );
					valList += name + ", ";
					object value = row[ i ];
					parameters.Add( new SqlParameter( name, value ) );
				}
				valList += "@SessionKey, ";

				name = string.Format( "@r{0}seq", rowCountReset );
				valList += name + ", ";
				// seq comes from the running total and continues across batches, numbering rows 1
				// to N in table order.
				parameters.Add( new SqlParameter( name, rowCountTotal + 1 ) );

				name = string.Format( "@r{0}loaded", rowCountReset );
				valList += name;
				parameters.Add( new SqlParameter( name, DateTime.Now ) );

				sbSql.AppendFormat( "INSERT INTO {0} ({1}) VALUES ({2})\r\n", stagingTableName, colList, valList );
				rowCountReset++;
				rowCountTotal++;
			}
			// Sends the last, partly filled batch. No batch is sent when the row count is an exact
			// multiple of batchSize, because rowCountReset is then zero.
			if( rowCountReset > 0 ) {
				ExecuteStagingBatch( sbSql.ToString(), parameters, sessionKey, cn );
				sbSql = new StringBuilder();
				rowCountReset = 0;
				Log.Debug( string.Format( "{0} rows loaded into {1}", rowCountTotal, stagingTableName ) );
			}
		}

		private static void ExecuteStagingBatch( string sql, List<SqlParameter> parameters, string sessionKey, SqlConnection cn )
		{
			using( SqlCommand cmd = new SqlCommand( sql, cn ) ) {
				cmd.CommandType = CommandType.Text;
				cmd.CommandTimeout = 900;
				// @SessionKey is added once per command and shared by every INSERT row and by the
				// DELETE.
				cmd.Parameters.AddWithValue( "@SessionKey", sessionKey );
				cmd.Parameters.AddRange( parameters.ToArray() );
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Opens the file exclusively and returns the decompressed bytes in memory, with the stream
		/// positioned at its end.
		/// </summary>
		static MemoryStream ReadZipFileToMemoryStream( string inputPath )
		{
			FileInfo fi = new FileInfo( inputPath );
			Log.Debug( string.Format( "unzipping...{0:n0} bytes", fi.Length ) );
			FileStream fs = null;
			int count = 0;
			while( true ) {
				try {
					fs = File.Open( inputPath, FileMode.Open, FileAccess.Read, FileShare.None );
				}
				catch( IOException ex ) {
					count++;
					// The first ten IOExceptions each wait 30 seconds before another attempt. The
					// eleventh rethrows, so the file gets at most eleven open attempts over about
					// five minutes.
					if( count > 10 ) throw;
					Log.Debug( string.Format( "caught IO exception: {0}, sleeping 30 seconds before retry, retry count is {1}", ex.Message, count ) );
					System.Threading.Thread.Sleep( 30000 );
					continue;
				}
				break;
			}
			MemoryStream ms = new MemoryStream();
			using( ZipInputStream zis = new ZipInputStream( fs ) ) {
				zis.GetNextEntry();  // dummy entry

				int bufSize = 4096;
				byte[] buf = new byte[ bufSize ];
				while( true ) {
					// After GetNextEntry has positioned the stream on the first entry, Read
					// returns that entry's bytes until it reports zero.
					bufSize = zis.Read( buf, 0, buf.Length );
					if( bufSize > 0 )
						ms.Write( buf, 0, bufSize );
					else
						break;
				}
			}
			fs.Close();
			return ms;
		}

		static void ValidateConfiguration()
		{
			// Verify configuration settings.
			if( string.IsNullOrEmpty( ChainHq.HqImport_Path ) ) throw new ArgumentException( string.Format( "Setting '{0}' is not configured.", "Settings.ChainHq.HqImport_Path" ) );
		}

		/// <summary>
		/// Each zip entry holds records, each ending in \r\n and each a JSON PriceBatch. The entry
		/// name's ending picks full, delete or change handling; entries with any other ending are
		/// read but not applied.
		/// </summary>
		static void ProcessPriceBatch( string path )
		{
			FileInfo srcFi = new FileInfo( path );
			using( SqlConnection cn = App.Instance.Connection.NewConnection( null, "NoTrack" ) ) {
				using( AppDb db = new AppDb( cn, "HqImport" ) ) {
					using( ZipArchive za = new ZipArchive( path ) ) {
						db.DisableAuditing();

						int zipEntryNum = 0;
						foreach( ZipItem zItem in za.GetItems() ) {
							Log.Debug( "\t{0}/{1}: {2} ({3})", ++zipEntryNum, za.Count(), zItem.Name, zItem.Length.Bytes().Humanize( "#.#" ) );
							using( Stream s = zItem.Open() ) {
								using( StreamReader sr = new StreamReader( s ) ) {
									int lineNum = 0;
									while( !sr.EndOfStream ) {
										lineNum++;

										// each record ends with \r\n; read it char by char up to that delimiter
										string unpackPath = Path.Combine( srcFi.DirectoryName, string.Format( "{0}-{1}-line{2:g0}.txt", Path.GetFileNameWithoutExtension( srcFi.Name ), Path.GetFileNameWithoutExtension( zItem.Name ), lineNum ) );
										long charsWritten = 0;
										Log.Debug( "\t\twriting line {0} to {1}", lineNum, unpackPath );
										using( StreamWriter sw = File.CreateText( unpackPath ) ) {
											while( true ) {
												// Reading one char at a time lets the record end at
												// '\r' instead of at any newline. The Read after it
												// throws away the following char, which is expected
												// to be '\n'.
												int read = sr.Read();
												if( read == -1 ) break;
												char c = (char) read;
												if( c == '\r' ) {
													// skip the \n
													sr.Read();
													break;
												}
												// else write char
												sw.Write( c );
												charsWritten++;
											}
										}

										// this should be impossible, but let us be sure...
										if( charsWritten == 0 ) {
											Log.Debug( "\t\tline {0} was empty, skipping", lineNum );
											continue;
										}

										PriceBatch pb = null;
										using( System.IO.StreamReader re = System.IO.File.OpenText( unpackPath ) ) {
											using( JsonTextReader reader = new JsonTextReader( re ) ) {
												JsonSerializer serializer = new JsonSerializer();
												// Dates in the JSON are treated as UTC when the
												// PriceBatch is deserialized.
												serializer.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
												pb = serializer.Deserialize<PriceBatch>( reader );
											}
										}

										Log.Debug( "\t\tdelete {0}", unpackPath );
										File.Delete( unpackPath );

										string type = Path.GetFileNameWithoutExtension( zItem.Name ).ToLower();
										if( type.EndsWith( "full" ) ) {
											ProcessPriceBatchFull( pb, db );
										}
										else if( type.EndsWith( "delete" ) ) {
											ProcessPriceBatchDelete( pb, db, string.Format( "{0}:{1}", srcFi.Name, zItem ) );
										}
										else if( type.EndsWith( "change" ) ) {
											ProcessPriceBatchChange( pb, db );
										}
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// The HQ batch is found by Description, not by the incoming BatchId. When no batch
		/// matches, a warning is logged and nothing is deleted.
		/// </summary>
		static void ProcessPriceBatchDelete( PriceBatch pb, AppDb db, string sourceFile )
		{
			Log.Debug( "\t\tdelete {1}-{0}", pb.Description, pb.BatchId );
			var existing = db.ProductBatchHeader.Get( pb.Description );
			if( existing == null ) {
				Log.Warning( "\t\t\tno hq batch found with description '{0}'", pb.Description );
			}
			else {
				Log.Debug( "\t\t\tdelete hq batch: {0:n0}", existing.BatchId );
				db.ProductBatchHeader.Delete( existing.BatchId );
			}
		}

		/// <summary>
		/// Makes the HQ batch with the same Description match the incoming one: its stores, its
		/// details and its PriceBatch audits. The header is created only when no batch matches; an
		/// existing header's fields are not updated here.
		/// </summary>
		static void ProcessPriceBatchFull( PriceBatch pb, AppDb db )
		{
			Log.Debug( "\t\tfull refresh {1}-{0}", pb.Description, pb.BatchId );
			// get hq batch type id from the incoming batch type info
			var existingPbt = db.ProductBatchType.Get( pb.BatchType.GroupName, pb.BatchType.TypeName );
			// Batch types are matched by group name and type name, and the incoming type id is
			// replaced with HQ's id.
			pb.Header.ProductBatchTypeId = existingPbt.ProductBatchTypeId;

			// get hq batch whose Description matches the incoming batch
			var pbh = db.ProductBatchHeader.Get( pb.Description );
			if( pbh == null ) {
				// doesn't exist - create a new one
				var batchId = db.ProductBatchHeader.Insert( pb.Header );
				pbh = db.ProductBatchHeader.Get( batchId );
				Log.Debug( "\t\t\tcreated hq batch: {0:n0}", pbh.BatchId );
			}
			else
				Log.Debug( "\t\t\texisting hq batch: {0:n0}", pbh.BatchId );

			// Incoming children take on HQ's BatchId, so they carry the same id as the rows read
			// back from HQ before the comparisons below.
			pb.Stores.ForEach( x => x.BatchId = pbh.BatchId );
			pb.DetailChanges.ForEach( x => x.BatchId = pbh.BatchId );
			pb.DetailDeletes.ForEach( x => x.BatchId = pbh.BatchId );
			pb.Audits.ForEach( x => x.Key1 = string.Format( "{0}", pbh.BatchId ) );

			// get existing stores for hq batch
			var hqBatchStoreList = db.ProductBatchStore.Get( pbh.BatchId );

			// delete extra stores
			var extraStoreList = hqBatchStoreList.Except( pb.Stores );
			foreach( var pbs in extraStoreList )
				db.ProductBatchStore.Delete( pbs );

			// insert missing stores
			var missingStoreList = pb.Stores.Except( hqBatchStoreList );
			foreach( var pbs in missingStoreList )
				db.ProductBatchStore.Insert( pbs );

			// get existing details for hq batch
			var hqBatchDetailList = db.ProductBatchDetail.Get( pbh.BatchId );

			// delete extra details - hq has, incoming batch doesn't
			var extraDetailList = hqBatchDetailList.Except( pb.DetailChanges );
			if( extraDetailList.Count() > 0 ) {
				Log.Debug( "\t\t\tdelete {0} details", extraDetailList.Count() );
				foreach( var pbd in extraDetailList ) {
					db.ProductBatchDetail.Delete( pbd );
				}
			}

			// upsert 
			Log.Debug( "\t\t\tins/upd {0} details", pb.DetailChanges.Count() );
			foreach( var currentDetail in pb.DetailChanges ) {
				var product = db.Product.Get( currentDetail.UPC );
				// Details whose UPC is not in the Product table are skipped with a warning instead
				// of being written.
				if( product == null ) {
					Log.Warning( "Upc {0} not on file, ignoring", currentDetail.UPC );
					continue;
				}
				db.ProductBatchDetail.Upsert( currentDetail );
			}

			// insert audits
			db.Cn.Execute( "delete from Audit where AuditType='PriceBatch' and Key1=@p1", new { p1 = string.Format( "{0}", pbh.BatchId ) } );
			Log.Debug( "\t\t\tins {0} audits", pb.Audits.Count() );
			foreach( var audit in pb.Audits )
				db.Audit.Insert( audit );
		}

		/// <summary>
		/// Applies an incremental change to the HQ batch with the same Description; nothing happens
		/// when no such batch exists. Unlike the full refresh, it adds audits without removing
		/// earlier ones and only deletes details that are listed as deletes.
		/// </summary>
		static void ProcessPriceBatchChange( PriceBatch pb, AppDb db )
		{
			Log.Debug( "\t\t{1}-{0} changed", pb.Description, pb.BatchId );

			// find hq headerId from description
			var pbh = db.ProductBatchHeader.Get( pb.Description );
			if( pbh == null ) {
				Log.Warning( "\t\t\tno hq batch found with description '{0}'", pb.Description );
				return;
			}

			Log.Debug( "\t\t\thq BatchId={0:n0}", pbh.BatchId );
			// set correct values in pb details relative to hq's batch id
			if( pb.DetailChanges != null ) pb.DetailChanges.ForEach( x => x.BatchId = pbh.BatchId );
			if( pb.DetailDeletes != null ) pb.DetailDeletes.ForEach( x => x.BatchId = pbh.BatchId );
			if( pb.Audits != null ) pb.Audits.ForEach( x => x.Key1 = string.Format( "{0}", pbh.BatchId ) );

			if( pb.Header != null ) {
				Log.Debug( "\t\t\theader changed" );

				// find existing PBT from Group and Type
				var existingType = db.ProductBatchType.Get( pb.BatchType.GroupName, pb.BatchType.TypeName );
				// The header's fields are copied one by one onto the existing HQ row, so HQ keeps
				// its own BatchId, and the type id is resolved by name.
				pbh.StoreId = pb.Header.StoreId;
				pbh.ProductBatchTypeId = existingType.ProductBatchTypeId;
				pbh.StartDate = pb.Header.StartDate;
				pbh.EndDate = pb.Header.EndDate;
				pbh.Sent = pb.Header.Sent;
				pbh.DateSent = pb.Header.DateSent;
				pbh.ShowInProcessItemUpdates = pb.Header.ShowInProcessItemUpdates;
				pbh.IsReadOnly = pb.Header.IsReadOnly;
				pbh.DateSentToRCP = pb.Header.DateSentToRCP;
				pbh.ReleasedTime = pb.Header.ReleasedTime;
				pbh.CreateTime = pb.Header.CreateTime;
				pbh.LastChangeTime = pb.Header.LastChangeTime;
				pbh.AutoApplyOnTime = pb.Header.AutoApplyOnTime;
				pbh.AutoApplyOnSentTime = pb.Header.AutoApplyOnSentTime;
				pbh.AutoApplyOffTime = pb.Header.AutoApplyOffTime;
				pbh.AutoApplyOffSentTime = pb.Header.AutoApplyOffSentTime;
				pbh.HqNotes = pb.Header.HqNotes;
				db.ProductBatchHeader.Update( pbh );
			}

			if( pb.DetailDeletes.Count > 0 ) {
				Log.Debug( "\t\t\tdelete {0} details", pb.DetailDeletes.Count );
				foreach( var d in pb.DetailDeletes ) {
					ProductBatchDetail pbd = db.ProductBatchDetail.Get( d.BatchId, d.UPC );
					// Deletes only when the detail already exists for this batch and UPC.
					if( pbd != null )
						db.ProductBatchDetail.Delete( d );
				}
			}

			if( pb.DetailChanges.Count > 0 ) {
				Log.Debug( "\t\t\tins/upd {0} details", pb.DetailChanges.Count() );
				foreach( var currentDetail in pb.DetailChanges ) {
					var product = db.Product.Get( currentDetail.UPC );
					if( product == null ) {
						Log.Warning( "Upc {0} not on file, ignoring", currentDetail.UPC );
						continue;
					}
					db.ProductBatchDetail.Upsert( currentDetail );
				}
			}

			if( pb.Audits.Count > 0 ) {
				Log.Debug( "\t\t\tins {0} audits", pb.Audits.Count() );
				pb.Audits.ForEach( x => x.Key1 = string.Format( "{0}", pbh.BatchId ) );
				foreach( var audit in pb.Audits )
					db.Audit.Insert( audit );
			}
		}

		/// <summary>
		/// Each zip entry holds one JSON ProductAudit per line. Rows are inserted with explicit
		/// identity values, so IDENTITY_INSERT is turned on for each entry and turned off again in
		/// the finally block even when an entry fails.
		/// </summary>
		static void ProcessProductAudit( string zipPath )
		{
			FileInfo srcFi = new FileInfo( zipPath );
			using( SqlConnection cn = App.Instance.Connection.NewConnection( null, "NoTrack" ) ) {
				using( AppDb db = new AppDb( cn, "HqImport" ) ) {
					using( ZipArchive za = new ZipArchive( zipPath ) ) {
						db.DisableAuditing();

						// Inside this scope, ServiceStack treats and writes dates as UTC with an
						// offset while the lines are parsed.
						using( var sm = ServiceStack.Text.JsConfig.With( assumeUtc: true, alwaysUseUtc: true, appendUtcOffset: true ) ) {
							int zipEntryNum = 0;
							foreach( ZipItem zItem in za.GetItems() ) {
								try {
									db.Cn.Execute("SET IDENTITY_INSERT ProductAudit ON");
									Log.Debug("\t{0}/{1}: {2} ({3})", ++zipEntryNum, za.Count(), zItem.Name, zItem.Length.Bytes().Humanize("#.#"));
									using (Stream s = zItem.Open())
									{
										using (StreamReader sr = new StreamReader(s))
										{
											int lineNum = 0;
											while (!sr.EndOfStream)
											{
												string lineText = sr.ReadLine();
												if (lineText.Trim().Length == 0) continue;

												CydeRex.Data.AppDb.ProductAudit pa = ServiceStack.Text.JsonSerializer.DeserializeFromString<CydeRex.Data.AppDb.ProductAudit>(lineText);
												if (pa == null) continue;
												// The incoming id is stored negated; for example,
												// 123 becomes -123. The negated value is used both
												// for the existence check and as the inserted
												// identity, so importing the same file again adds no
												// duplicates.
												pa.row_id *= -1;
												CydeRex.Data.AppDb.ProductAudit existing = db.ProductAudit.Get(pa.row_id);
												if (existing == null) db.ProductAudit.InsertWithIdentity(pa);
												// The count includes lines that were already present
												// and not inserted. Blank lines and lines that parse
												// to null are not counted.
												lineNum++;
												if (lineNum % 1000 == 0) Log.Debug("\t\t{0} changes processed...", lineNum);
											}
											Log.Debug("\t\t{0} changes processed", lineNum);
										}
									}
								}
								finally
								{
									db.Cn.Execute("set identity_insert ProductAudit off");
								}
							}
						}
					}
				}
			}
		}
	}
}
