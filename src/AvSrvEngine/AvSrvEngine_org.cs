/*
 * Keeps quarantined copies of detected files and drives the scan engine's setup and
 * definition-file upkeep. Quarantine stores each detected file as a new GUID-named file. That file
 * holds a length-prefixed QuarantineItem header followed by the file body, with every byte XORed.
 * The list of headers is mirrored in metadata/items.bin, so a later start can read that one file
 * instead of every quarantined file. The static Engine class holds the single AvEngine instance
 * and the load and scan flag sets built from AvOptions, and it builds detection records and
 * resolves app-data folders. Its definition routines unxor and unzip *.adb files in parallel,
 * apply matching *.patch files, and back up, clean or restore the database folder, writing
 * extracted entries only inside that folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading.Tasks;
using AvRunner;
using AvSrvEngine.Util;
using ICSharpCode.SharpZipLib.Zip;
using Setup;
using AvUpdate;
using File = System.IO.File;

namespace AvSrvEngine
{
    /// <summary>
    /// Detection details that Quarantine.Add copies into each QuarantineItem;
    /// Engine.CreateFileStatusDataSer fills Name and Type and leaves Message empty.
    /// </summary>
    [Serializable]
    public class MalwareInfo
    {
        public string Name;          // i.e. "PUA.Win32.Test-File"
        public string Type;          // i.e. "PUA"
        public string Message;       // Localised Content / Message
        public uint Removable;       // Can be deleted
    }

    #region Quarantine

    /// <summary>
    /// Holds the in-memory list of item headers for one quarantine folder; enumerating it walks the
    /// same list that Items returns, so Add and Delete change what enumeration sees.
    /// </summary>
    public class Quarantine : IEnumerable<QuarantineItem>
    {
        /// <summary>
        /// Lives under the "metadata" subfolder; each record in it is an Int32 length followed by
        /// that many bytes from QuarantineItem.Serialize.
        /// </summary>
        const string MetadataFileName = "items.bin";

        #region Asynchronous Loading

        /// <summary>
        /// Raised only from OnLoadCompleted, that is after LoadAsync, and not after a direct Load
        /// or TryLoadFromMetadata.
        /// </summary>
        private event Action LoadCompleted;

        public bool IsLoaded { get; private set; }

        /// <summary>
        /// Replaces any earlier handler instead of adding one; set it before LoadAsync so it is in
        /// place when the background load ends.
        /// </summary>
        public void SetOnLoadEvent(Action loadCompleted)
        {
            LoadCompleted = loadCompleted;
        }

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Loads synchronously, so IsLoaded is true when the constructor returns unless Load
        /// throws.
        /// </summary>
        public Quarantine(string destinationFolder)
        {
            Load(destinationFolder);
        }

        /// <summary>
        /// Leaves both folders unset; Load, LoadAsync or TryLoadFromMetadata must run before Add or
        /// SerializeItems, which build paths from those fields.
        /// </summary>
        public Quarantine()
        {
        }
        #endregion

        #region Loading

        /// <summary>
        /// Reads the header of every top-level file in the folder and appends the parsed items to
        /// the list. Files whose header cannot be read are skipped. It then rewrites items.bin so a
        /// later TryLoadFromMetadata sees the same list.
        /// </summary>
        public void Load(string destinationFolder)
        {
            _destinationFolder = destinationFolder;
            // Metadata is a subfolder, and Directory.GetFiles below lists only the top level, so
            // items.bin is never read back as a quarantined file.
            _metadataFolder = Path.Combine(_destinationFolder, "metadata");

            string[] files = Directory.GetFiles(destinationFolder);

            foreach (string file in files)
            {
                QuarantineItem item = GetHeader(file) as QuarantineItem;
                if (item != null)
                {
                    // Deserialize already set Age from DateAdded; this recomputes it against the
                    // current time.
                    item.Age = item.GetAge(); // update
                    _items.Add(item);
                }
            }

            // The result is ignored, so a failed write leaves any older items.bin in place while
            // IsLoaded still becomes true.
            SerializeItems();

            IsLoaded = true;
        }

        /// <summary>
        /// Fast path that reads headers from items.bin instead of opening every quarantined file.
        /// It returns false when the file is missing or cannot be opened, leaving the caller to
        /// fall back to Load. On success it replaces the whole list.
        /// </summary>
        public bool TryLoadFromMetadata(string destinationFolder)
        {
            try
            {
                _destinationFolder = destinationFolder;
                _metadataFolder = Path.Combine(_destinationFolder, "metadata");

                string serializedFile = Path.Combine(_metadataFolder, MetadataFileName);
                if (!File.Exists(serializedFile))
                    return false;

                var items = new List<QuarantineItem>();

                using (var stream = File.Open(serializedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        // Reads records until ReadInt32 throws at end of stream. ReadBytes returns
                        // a short array on a truncated last record, Deserialize turns that into
                        // null, and the next ReadInt32 then ends the loop, so earlier records are
                        // kept.
                        while (true)
                        {
                            try
                            {
                                int length = reader.ReadInt32();
                                var data = reader.ReadBytes(length);
                                var item = QuarantineItem.Deserialize(data);
                                // A record that fails to deserialize is skipped; the loop
                                // continues with the next length prefix.
                                if (item != null)
                                    items.Add(item);
                            }
                            catch
                            {
                                // EOF
                                break;
                            }
                        }
                    }
                }

                // The list is swapped in only after the whole file has been read, so an open
                // failure keeps the previous list.
                _items = items;
                IsLoaded = true;

                return true;
            }
            catch
            {
                IsLoaded = false;
                return false;
            }
        }
        #endregion

        #region Serializing

        /// <summary>
        /// Overwrites items.bin with one length-prefixed record per item, in list order, and
        /// returns false on any error. Add, Restore and the Delete overloads change only the
        /// in-memory list, so items.bin reflects them only after this runs again.
        /// </summary>
        public bool SerializeItems()
        {
            try
            {
                if (!Directory.Exists(_metadataFolder))
                    Directory.CreateDirectory(_metadataFolder);

                string serializedFile = Path.Combine(_metadataFolder, MetadataFileName);
                using (var stream = File.Create(serializedFile))
                {
                    using (var writer = new BinaryWriter(stream))
                    {
                        foreach (var item in _items)
                        {
                            // A null from Serialize makes the Length access throw; the catch then
                            // returns false, and items.bin holds only the records written so far.
                            var serialized = item.Serialize();
                            writer.Write(serialized.Length);
                            writer.Write(serialized);
                        }
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs Load on a thread-pool thread through delegate BeginInvoke. IsLoaded stays false
        /// until Load sets it, so readers can poll it or use the LoadCompleted handler.
        /// </summary>
        public void LoadAsync(string destinationFolder)
        {
            IsLoaded = false;

            Action<string> d = Load;
            d.BeginInvoke(destinationFolder, OnLoadCompleted, null);
        }

        /// <summary>
        /// EndInvoke rethrows any exception from Load on this callback thread; in that case
        /// LoadCompleted is not raised.
        /// </summary>
        private void OnLoadCompleted(IAsyncResult result)
        {
            var asyncResult = (System.Runtime.Remoting.Messaging.AsyncResult)result;
            var invokedMethod = (Action<string>)asyncResult.AsyncDelegate;
            invokedMethod.EndInvoke(result);

            if (LoadCompleted != null)
                LoadCompleted();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the live list, not a copy, so callers that change it change the quarantine
        /// itself.
        /// </summary>
        public List<QuarantineItem> Items
        {
            get { return _items; }
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Returns null for a missing file, an unreadable file or an unparsable header; every
        /// exception is swallowed here.
        /// </summary>
        private object GetHeader(string quarantinedFile)
        {
            if (!File.Exists(quarantinedFile))
                return null;
            try
            {
                using (FileStream fs = new FileStream(quarantinedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return GetFromHeader(fs);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Hashes the source file and writes a new file in the destination folder. The file holds a
        /// 4-byte header length, the header, then the body XORed in 1024-byte blocks. A 3000-byte
        /// file, for example, is copied as blocks of 1024, 1024 and 952 bytes. The item is appended
        /// to the list only after the copy completes, and the source file is left where it is.
        /// </summary>
        public void Add(FileStatusData data)
        {
            string filePath = data.FileDetails.Name;
            byte[] md5 = null;

            using (var md5Hash = MD5.Create())
            using (FileStream source = File.OpenRead(filePath))
                md5 = md5Hash.ComputeHash(source);

            // A fresh GUID name keeps two quarantined copies of the same file apart; the join uses
            // a backslash, the Windows separator.
            string quarantinedFile = _destinationFolder + "\\" + Guid.NewGuid();

            QuarantineItem item = new QuarantineItem
                                      {
                                          OriginalPath = filePath,
                                          QuarantinePath = quarantinedFile,
                                          DateAdded = DateTime.Now.ToBinary(),
                                          Md5 = BitConverter.ToString(md5),
                                          Age = 0,
                                          RiskType = data.MalwareInfo.Type,
                                          MalwareName = data.MalwareInfo.Name,
                                          MalwareDescription = data.MalwareInfo.Message,
                                          Removable = data.MalwareInfo.Removable
                                      };

            // open source
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream to = new FileStream(quarantinedFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                var header = item.Serialize();
                // Serialize returns null when a string field is null, because
                // BinaryWriter.Write(string) throws. The destination file has already been created
                // by then, so it stays empty and the item is not added.
                if (header == null)
                    return;
                // The prefix uses BitConverter's machine byte order, which matches
                // BitConverter.ToInt32 in GetFromHeader.
                to.Write(BitConverter.GetBytes(header.Length), 0, 4);
                to.Write(header, 0, header.Length);

                // read file content, encrypt, write to destination

                var buffer = new byte[1024];
                int l;
                while ((l = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // XOR with the same constant undoes itself, so RestoreFromQuarantine reverses
                    // this with an identical loop; only the first l bytes of each block are
                    // written.
                    for (int i = 0; i < buffer.Length; i++)
                        buffer[i] = (byte) (buffer[i] ^ 0x33);
                    to.Write(buffer, 0, l);
                }
            }
            _items.Add(item);
        }

        /// <summary>
        /// Drops every list entry whose QuarantinePath matches exactly (case-sensitive), writes the
        /// decoded file back to its original path, then deletes the quarantine file. The later
        /// Delete call finds no list entry, because it has already been removed.
        /// </summary>
        public void Restore(string filePath)
        {
            _items.RemoveAll(i => string.Equals(i.QuarantinePath, filePath));

            if (!File.Exists(filePath))
            {
                return;
            }

            // Overwrites any file now at the original path, since the restored stream is opened
            // with FileMode.Create.
            RestoreFromQuarantine(filePath);
            Delete(filePath);
        }

        /// <summary>
        /// Deletes the file first; if File.Delete throws, the list is untouched. Matching uses the
        /// Equals overload below (same Md5 and case-insensitive OriginalPath). The break after the
        /// first removal is needed, because continuing a foreach over a changed List throws.
        /// </summary>
        public void Delete(QuarantineItem item)
        {
            try
            {
                File.Delete(item.QuarantinePath);

                foreach (QuarantineItem i in _items)
                {
                    if (item.Equals(i))
                    {
                        _items.Remove(item);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches QuarantinePath case-insensitively and removes only the first match; the break
        /// avoids the InvalidOperationException that a further foreach step would throw after
        /// Remove.
        /// </summary>
        public void Delete(string path)
        {
            try
            {
                File.Delete(path);
                foreach (QuarantineItem item in _items)
                {
                    if (string.Equals(item.QuarantinePath, path, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _items.Remove(item);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the header to learn the original path, creates any missing folders, and writes the
        /// rest of the stream XORed back. If the header cannot be read, item is null and the
        /// NullReferenceException reaches Restore's caller.
        /// </summary>
        private static void RestoreFromQuarantine(string quarantineFile)
        {
            using (FileStream fs = new FileStream(quarantineFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                QuarantineItem item = GetFromHeader(fs);

                string dirPath = Path.GetDirectoryName(item.OriginalPath);
                if (!Directory.Exists(dirPath))
                    Directory.CreateDirectory(dirPath);

                using (FileStream restored = new FileStream(item.OriginalPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    var buffer = new byte[1024];
                    int l;

                    while ((l = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < buffer.Length; i++)
                            buffer[i] = (byte) (buffer[i] ^ 0x33);

                        restored.Write(buffer, 0, l);
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the stream positioned just after the header, so callers read the body next. With
        /// the length prefix bytes 20 00 00 00 on a little-endian machine, it reads a 32-byte
        /// header. A negative prefix makes the array allocation throw, which GetHeader catches.
        /// </summary>
        private static QuarantineItem GetFromHeader(FileStream stream)
        {
            // size is written first: backwards compatibility && performance
            byte[] lengthBytes = new byte[4];
            if (stream.Read(lengthBytes, 0, 4) != 4)
                return null;
            int length = BitConverter.ToInt32(lengthBytes, 0);

            byte[] header = new byte[length];
            // A header shorter than its prefix claims yields null instead of a partly filled item.
            if (stream.Read(header, 0, length) == length)
                return QuarantineItem.Deserialize(header);
            return null;
        }

        /// <summary>
        /// Linear, case-insensitive search on QuarantinePath that returns the first match or null.
        /// </summary>
        public QuarantineItem GetItem(string quarantinePath)
        {
            foreach (QuarantineItem item in _items)
            {
                if (string.Equals(quarantinePath, item.QuarantinePath, StringComparison.CurrentCultureIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Enumerates the live list; changing the quarantine during the loop throws.
        /// </summary>
        public IEnumerator<QuarantineItem> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region Private fields

        private string _destinationFolder;
        private string _metadataFolder;
        private List<QuarantineItem> _items = new List<QuarantineItem>();

        #endregion
    }

    /// <summary>
    /// Header record written in front of each quarantined body and into items.bin. Deserialize must
    /// read fields in exactly the order Serialize writes them; Age is not stored and is always
    /// derived from DateAdded.
    /// </summary>
    [Serializable]
    public class QuarantineItem
    {
        public string OriginalPath;
        public string QuarantinePath;
        public string RiskType;
        public string Md5;
        public string MalwareName;
        public string MalwareDescription;
        public long DateAdded;
        public int Age; // in days
        public uint Removable;
        
        public override string ToString()
        {
            return OriginalPath;
        }

        /// <summary>
        /// Identity is the Md5 plus a case-insensitive OriginalPath, so two quarantined copies of
        /// one file compare equal. object.Equals is not overridden, so List.Remove and Contains use
        /// reference equality and never call this. A null value throws.
        /// </summary>
        public bool Equals(QuarantineItem value)
        {
            return Md5 == value.Md5 && string.Equals(OriginalPath, value.OriginalPath, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// BinaryWriter prefixes each UTF-8 string with its 7-bit encoded length, followed by the
        /// long and the uint. A null string field throws, and the throw becomes a null return.
        /// </summary>
        public byte[] Serialize()
        {
            try
            {
                using (var ms = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(ms, System.Text.Encoding.UTF8))
                    {
                        writer.Write(OriginalPath);
                        writer.Write(QuarantinePath);
                        writer.Write(RiskType);
                        writer.Write(Md5);
                        writer.Write(MalwareName);
                        writer.Write(MalwareDescription);
                        writer.Write(DateAdded);
                        writer.Write(Removable);
                    }

                    return ms.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when data is too short or not in this layout; bytes after Removable are
        /// ignored.
        /// </summary>
        public static QuarantineItem Deserialize(byte[] data)
        {
            var item = new QuarantineItem();
            try
            {
                using (var ms = new MemoryStream(data))
                {
                    using (var reader = new BinaryReader(ms, System.Text.Encoding.UTF8))
                    {
                        item.OriginalPath = reader.ReadString();
                        item.QuarantinePath = reader.ReadString();
                        item.RiskType = reader.ReadString();
                        item.Md5 = reader.ReadString();
                        item.MalwareName = reader.ReadString();
                        item.MalwareDescription = reader.ReadString();
                        item.DateAdded = reader.ReadInt64();
                        item.Removable = reader.ReadUInt32();
                    }
                }

                item.Age = item.GetAge(); // update.
                return item;
            }
            catch
            {
                return null;
            }
        }

        // days between current date time and date in item.DateAdded, as binary format
        public int GetAge()
        {
            // Rounds to the nearest whole day: 1.6 days gives 2 and 0.4 gives 0. A DateAdded in
            // the future gives a negative age.
            return (int)Math.Round(DateTime.Now.Subtract(DateTime.FromBinary(DateAdded)).TotalDays);
        }
    }

    #endregion

    #region Base

    /// <summary>
    /// Process-wide static state: the engine instance, the flag sets handed to it, and the helpers
    /// that prepare the definitions folder it loads.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// Paths longer than this are passed to SquashPath with this limit before they are stored
        /// in a detection record.
        /// </summary>
        private const int MaxPath = 250;
        public static AvEngine Instance { get; private set; }
        public static bool IsInitialized { get; private set; }
        /// <summary>
        /// volatile so a write from one thread is seen by others without a lock.
        /// </summary>
        public static volatile bool IsScanAborted = false;

        /// <summary>
        /// Disposes any current instance before creating a new one. If that instance still reports
        /// not disposed after Free, it clears IsInitialized and returns without creating an engine.
        /// Callers should therefore check IsInitialized after calling.
        /// </summary>
        public static void Initialize()
        {
            if (IsInitialized)
            {
                Free();

                // still in use?
                if (!Instance.IsDisposed)
                {
                    IsInitialized = false;
                    return;
                }
            }

            Instance = new AvEngine();
            IsInitialized = true;
        }

        /// <summary>
        /// LoadOptions is only ORed into and never cleared, so a load option turned off in a later
        /// call stays set. ScanOptions is rebuilt from 0 on each call, except when RawScan returns
        /// early and keeps the previous value. TempDir is applied only when Instance exists, so
        /// call this after Initialize.
        /// </summary>
        public static void SetOptions(AvOptions options)
        {
            // note: for defs that that require signitures, the datafile must be loaded in before this set
            if (options.PhishingSignatures)
            {
                LoadOptions |= LoadOptions.LOAD_OPTION_PHISHING_SIGNATURES;
                LoadOptions |= LoadOptions.LOAD_OPTION_PHISHING_URLS;
            }

            if (options.PotentiallyUnwantedApplications)
            {
                LoadOptions |= LoadOptions.LOAD_OPTION_POTENTIALLYUNWANTED_SIGNATURES;
                LoadOptions |= LoadOptions.LOAD_OPTION_EXTENDED_POTENTIALLYUNWANTED_SIGNATURES;
            }

            if (options.OfficialOnly)
            {
                LoadOptions |= LoadOptions.LOAD_OPTION_OFFICIAL_ONLY;
            }

            // we actually need this feature, but there is no option for this.!
            LoadOptions |= LoadOptions.LOAD_OPTION_FOLLOW_ALGORITHM_MESSAGES;

            if (Instance != null)
            {
                Instance.KeepTempFiles = 0;

                if (Directory.Exists(options.TempDir))
                {
                    Instance.TempDir = options.TempDir;
                    var dirInfo = new DirectoryInfo(options.TempDir);
                    // Assigning Attributes replaces the directory's other attribute bits instead
                    // of adding Hidden to them.
                    dirInfo.Attributes = FileAttributes.Hidden;
                }
                else
                {
                    // always write to av_temp.
                    var path = Path.Combine(Directory.GetDirectoryRoot(Environment.SystemDirectory), "av_temp");
                    // Falls back to a folder at the system drive root; if creating it fails, the
                    // error is ignored and TempDir keeps its previous value.
                    try
                    {
                        DirectoryInfo dirInfo = new DirectoryInfo(path);
                        dirInfo.Create();
                        dirInfo.Attributes = FileAttributes.Hidden;
                        Instance.TempDir = path;
                    }
                    catch
                    {

                    }
                }
                
            }


            // Returns before the reset below, so the ScanOptions from any earlier call stay in
            // force.
            if (options.RawScan)
                return;

            ScanOptions = 0;

	        if (options.ScanArchive)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ARCHIVE;

            if (options.BlockEncryptedFiles)
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_BLOCK_ENCRYPTED;

	        if (options.ScanMail)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_MAIL;

	        if (options.ScanOle2Containers)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_OLE2_CONTAINER;
		        		        
	        if (options.ScanPdf)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_PDF;
		        
	        if (options.ScanPe)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_PE;

            if (options.BlockBrokenExecutables)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_BROKEN_EXECS_ARE_BLOCKED;
                
	        if (options.ScanHtml)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_HTML;

	        if (options.EnableAlgorithm)
		        ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_ALGORITHMIC_DETECTION;
                
	        if (options.EnablePhishing)
	        {
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_PHISHED_URL_DETECTION;
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_PHISHING_ALL_SIGS_UPDATE;
	        }

            if (options.EnableSSN)
            {
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_DETECT_STRUCTURED_PII_AND_SSN_SEVERITY;
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_DETECT_STRUCTURED_PII_AND_CCN_SEVERITY;
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_REGEX_STRUCTURED_SSN_COMPLIANCE_DETECTION;
                
            }

            if (options.PartialMessage)
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ATTEMPT_TO_GET_PARTIAL_MESSAGE;

	        if (options.HeuristicPrecedence)
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_OBJECT_METADATA_HEURISTIC_PRECEDENCE;

            if (options.BlockMacros)
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_OLE2_MACRO_DECODING;

            if (options.AllMatches)
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_REPORT_ALL_MATCHES;

	        if (options.ScanSwf)
                ScanOptions |= AvRunner.ScanOptions.SCAN_OPTION_ENABLE_SWF;
        }

        /// <summary>
        /// Builds a detection record: the name is shortened if needed, the type comes from the
        /// virus name, the message is empty and no clean action is recorded yet.
        /// </summary>
        public static FileStatusData CreateFileStatusDataSer(AvRunner.ScanResult result, string fileName, string virusName)
        {
            // A 300-character path, for example, is handed to SquashPath with a limit of 250.
            if (fileName.Length > MaxPath)
                fileName = fileName.SquashPath(MaxPath);

	        var item = new FileStatusData
                                {
                                    FileDetails = new FileDetails
                                                            {
                                                                Name = fileName
                                                            },
                                    MalwareInfo = new MalwareInfo
                                                          {
					                                          Name = virusName,
					                                          Type = GetMalwareType(virusName),
					                                          Message = "",
                                                          },
                                                                  
                                    ScanAnswer = result,
                                    CleanResult = CleanAction.None
                                };

            return item;
            
        }

        /// <summary>
        /// Wraps the file name in a PreScanFileData record; FileDetails.Name receives the name as
        /// passed in.
        /// </summary>
        public static PreScanFileData CreatePreScanFileData(string fileName)
        {
            PreScanFileData item = new PreScanFileData();
            item.FileDetails = new FileDetails {Name = fileName};

            if (fileName.Length > MaxPath)
                fileName = fileName.SquashPath(MaxPath);

            return item;
        }

        /// <summary>
        /// Disposes the engine but keeps Instance and IsInitialized as they were; Initialize relies
        /// on checking Instance.IsDisposed afterwards.
        /// </summary>
        public static void Free()
        {
            if (Instance != null)
                Instance.Dispose();
        }

        public static string DisplayName
        {
            get { return LabelSetup.LabelName; }
        }

        /// <summary>
        /// "My Label" becomes "MyLabel"; RemoveSpace drops every char.IsWhiteSpace character, tabs
        /// and line breaks included.
        /// </summary>
        public static string LabelNameNoSpace
        {
            get { return RemoveSpace(DisplayName); }
        }

        private static string RemoveSpace(string fromWhat)
        {
            var builder = new System.Text.StringBuilder();

            foreach (var character in fromWhat)
            {
                if (!char.IsWhiteSpace(character))
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }


        /// <summary>
        /// Creates the folder on each access if it is missing, so QuarantineFolder and
        /// HistoryFolder, which build on it, always have an existing parent.
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                if (!Directory.Exists(Installation.AppData))
                    Directory.CreateDirectory(Installation.AppData);

                return Installation.AppData;
            }
        }
        public static string QuarantineFolder
        {
            get
            {
                var dataFolder = Path.Combine(AppDataFolder, "Quarantine");
                if (!Directory.Exists(dataFolder))
                    Directory.CreateDirectory(dataFolder);

                return dataFolder;
            }
        }

        public static string HistoryFolder
        {
            get
            {
                var dataFolder = Path.Combine(AppDataFolder, "History");
                if (!Directory.Exists(dataFolder))
                    Directory.CreateDirectory(dataFolder);

                return dataFolder;
            }
        }

        /// <summary>
        /// Only builds the path; the log file itself is not created here.
        /// </summary>
        public static string LogPath
        {
            get
            {
                return AppDataFolder + "\\avservicelog.txt";
            }
        }

        /// <summary>
        /// Flag sets that SetOptions fills; both start empty.
        /// </summary>
        public static AvRunner.LoadOptions LoadOptions = 0;
        public static AvRunner.ScanOptions ScanOptions = 0;

        /// <summary>
        /// Returns the first match, in the order below; all checks are case-sensitive substring
        /// tests except the PUA prefix test. Structured SSN and card-number names are handled
        /// first.
        /// </summary>
        private static string GetMalwareType(string virusName)
        {
            // Structured SSN/CCN detections do not contain 'Name' or 'Type':
            //      "CreditCardNumber.Structured"
            //      "SSN.Structured"
            // handle these cases separately

            if (virusName.Contains("SSN") && virusName.Contains("Structured"))
                return "SSN";

            if (virusName.Contains("CreditCardNumber") && virusName.Contains("Structured"))
                return "CreditCardNumber";

            // The order decides ties: "Win.Trojan.Dropper-1" returns "Dropper", because Dropper is
            // tested before Trojan.
            if (virusName.StartsWith("PUA"))
                return "PUA";
            else if (virusName.Contains("Virus"))
                return "Virus";
            else if (virusName.Contains("Dropper"))
                return "Dropper";
            else if (virusName.Contains("Ransomware"))
                return "Ransomware";
            else if (virusName.Contains("Keylogger"))
                return "Keylogger";
            else if (virusName.Contains("Trojan"))
                return "Trojan";
            else if (virusName.Contains("Worm"))
                return "Worm";
            else if (virusName.Contains("Ircbot"))
                return "Ircbot";
            else if (virusName.Contains("Malware"))
                return "Malware";
            else if (virusName.Contains("Spyware"))
                return "Spyware";
            else if (virusName.Contains("Adware"))
                return "Adware";
            else if (virusName.Contains("Exploit"))
                return "Exploit";
            else if (virusName.Contains("Downloader"))
                return "Downloader";
            else if (virusName.Contains("Packer"))
                return "Packer";
            else if (virusName.Contains("Proxy"))
                return "Proxy";
            else if (virusName.Contains("Tool"))
                return "Tool";
            else if (virusName.Contains("Phishing"))
                return "Phishing";
            else if (virusName.Contains("Test"))
                return "Test";
            else if (virusName.Contains("Joke"))
                return "Joke";
            else
                try
                {
                    // the following will take whatever string is in the middle (for known forms)
                    // (i.e. horriblestring.form.WhatWeWant)
                    var trunc = virusName.Substring(virusName.IndexOf('.') + 1);
                    // For "Abc.Def.Ghi" this leaves "Def". With fewer than two dots, IndexOf
                    // returns -1 and Remove throws, so the catch returns "Virus".
                    trunc = trunc.Remove(trunc.IndexOf('.'));
                    return trunc;
                }
                catch
                {
                    return "Virus";
                }
        }

        /// <summary>
        /// Unxors update files and extracts zipped file to folder
        /// </summary>
        public static void PrepareDefinitionsForLoad(string dbFolder)
        {
            // unxors block files and unzips definitons from update files
            // opens each update file in a seperate thread

            var tasks = new List<Task>();

            // Only top-level .adb files are taken, and each runs on its own task; WaitAll blocks
            // until every one has finished.
            string[] dbFiles = Directory.GetFiles(dbFolder, "*.adb");

            for (var i = 0; i < dbFiles.Length; i++)
            {
                var dbFilePath = dbFiles[i];

                // dbFilePath is declared inside the loop, so each lambda captures its own path;
                // capturing i instead would let tasks read a later or out-of-range index.
                tasks.Add(Task.Factory.StartNew(() => PrepareDefinitionsInThreads(dbFolder, dbFilePath)));
            }

            // PrepareDefinitionsInThreads catches and logs its own exceptions, so one broken file
            // does not stop the others or make WaitAll throw.
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Rejects and deletes names that do not start with a digit, then skips files
        /// DefinitionFile cannot read. Otherwise it unxors the file and, except for names starting
        /// with '3' or '4', unzips it. It then applies each patch whose name starts with the same
        /// first character and repacks with the last one applied.
        /// </summary>
        private static void PrepareDefinitionsInThreads(string dbFolder, string dbFilePath)
        {
            var success = true;
            var fileName = Path.GetFileName(dbFilePath);

            try
            {
                // skip if downloaded 'partial file'
                if (!Char.IsDigit(fileName[0]))
                {
                    FileOperation.SilentDelete(dbFilePath);
                    success = false;
                }


                // A null OriginalFileName is how DefinitionFile signals an unreadable file.
                DefinitionFile file = new DefinitionFile(dbFolder, fileName);
                // skip if file is broken
                if (file.OriginalFileName == null)
                {
                    Log.Write("Failed to read: " + fileName);
                    success = false;
                }

                if (success)
                {
                    var unxorFile = file.UnxorFile();

                    // unzip files
                    if ((fileName[0] != '3') && (fileName[0] != '4'))
                    {
                        // The unxored output gets a .zip name and is extracted beside it, and the
                        // unxored copy is then deleted; files starting with '3' or '4' are used
                        // without unzipping.
                        unxorFile = AppendZipToFileIfRequired(unxorFile);
                        ExtractZip(unxorFile, dbFilePath);
                        FileOperation.SilentDelete(unxorFile);
                    }


                    DefinitionFile lastPatchFile = null;
                    // The pattern uses only the first character, so for "21.adb" it is "2*.patch";
                    // patches run in the order Directory.GetFiles returns.
                    var patches = Directory.GetFiles(dbFolder, fileName[0] + "*.patch");
                    foreach (var patch in patches)
                    {
                        lastPatchFile = ApplyPatch(patch);
                    }

                    // Repack runs once, with the last patch applied.
                    if (lastPatchFile != null)
                    {
                        file.Repack(lastPatchFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Skipping unpacking of {0}. Error: {1}", fileName, ex), false);
            }
        }

        /// <summary>
        /// Appends ".zip" when the name lacks it and returns that .zip path either way; the rename
        /// happens only when SilentDelete returns true.
        /// </summary>
        private static string AppendZipToFileIfRequired(string filePath)
        {
            if (!filePath.EndsWith(".zip"))
            {
                const string extension = ".zip";
                var zipFile = filePath + extension;
                // in case of bhv files : 32.cvd.zip doesnt exist;
                if (FileOperation.SilentDelete(zipFile))
                    File.Move(filePath, filePath + extension);
                return zipFile;
            }
            return filePath;
        }

        /// <summary>
        /// Unxors and extracts the patch archive into the database folder. Each entry is named
        /// "&lt;target&gt;@&lt;suffix&gt;", and the part before '@' names the file to patch;
        /// "4.adb@1", for example, patches "4.adb". An entry with no '@' makes Remove throw, and
        /// the caller's catch logs it. Returns null when unxoring fails.
        /// </summary>
        private static DefinitionFile ApplyPatch(string patchPath)
        {
            DefinitionFile file = new DefinitionFile(patchPath);

            var dbFolder = Path.GetDirectoryName(patchPath);
            var unxorFile = file.UnxorFile();

            if (unxorFile == null)
            {
                return null;
            }
            unxorFile = AppendZipToFileIfRequired(unxorFile);
            var tmpFiles = ExtractZip(unxorFile, patchPath);
            foreach (var fileName in tmpFiles)
            {
                var targetFile = Path.Combine(dbFolder, fileName.Remove(fileName.IndexOf("@")));
                var patchFile = Path.Combine(dbFolder, fileName);

                // Both the target and the patch entry must resolve inside the database folder, or
                // the entry is skipped.
                if (!IsInsideFolder(dbFolder, targetFile) || !IsInsideFolder(dbFolder, patchFile))
                {
                    Log.Write("Skipping patch entry outside of database folder: " + fileName);
                    continue;
                }

                // An entry whose target does not exist is left on disk; only applied entries are
                // deleted.
                if (File.Exists(targetFile))
                {
                    Log.Write("Applying: " + Path.GetFileName(patchPath));
                    Diff.Patch(targetFile, patchFile);

                    FileOperation.SilentDelete(patchFile);
                }
            }

            // The unxored archive and the patch itself are removed, so the next run does not apply
            // the patch again.
            FileOperation.SilentDelete(unxorFile);
            FileOperation.SilentDelete(patchPath);

            return file;
        }

        /// <summary>
        /// Deletes every top-level file whose name does not start with a digit, such as partial
        /// downloads; subfolders, including backups, are not touched.
        /// </summary>
        public static void CleanupDefinitionFiles(string dbPath)
        {
            string[] deleteFiles = Directory.GetFiles(dbPath);
            foreach (string file in deleteFiles)
            {
                var fileName = Path.GetFileName(file);

                if (!char.IsDigit(fileName[0]))
                {
                    FileOperation.SilentDelete(file);
                }
            }
        }

        /// <summary>
        /// Reads the first four files in name order and joins the versions of the valid ones with
        /// '-', for example 58, 27000 and 120 giving "58-27000-120". Returns null when none is
        /// valid or a folder with that name already exists. Otherwise it copies every top-level
        /// file into the new folder, logs copy failures and returns its path.
        /// </summary>
        public static string ConditionalDefsBackup(string dbFolder)
        {
            var versions = new StringBuilder();
            var i = 0;
            foreach (var file in Directory.GetFiles(dbFolder).OrderBy(f => f))
            {
                // ++i counts every file, valid or not, so at most four files are inspected.
                if (++i > 4)
                    break;
                var fileName = Path.GetFileName(file);
                if (fileName != null)
                {
                    var def = new DefinitionFile(dbFolder, fileName);

                    if (def.OriginalFileName != null) // valid
                        versions.Append(def.LocalVersion + "-");
                }
            }

            if (versions.Length == 0)
                return null;

            // Drops the trailing '-' left by the last Append.
            versions.Length--;

            var backUpPath = Path.Combine(dbFolder, versions.ToString());

            if (Directory.Exists(backUpPath))
                return null;

            Directory.CreateDirectory(backUpPath);

            // copy 
            foreach (string file in Directory.GetFiles(dbFolder))
            {
                var fileName = Path.GetFileName(file);
                if (fileName == null)
                    continue;

                try
                {
                    File.Copy(file, Path.Combine(backUpPath, fileName));
                }
                catch (Exception ex)
                {
                    Log.Write(string.Format("Failed to copy {0}: {1}", fileName, ex));
                }
            }

            return backUpPath;
        }

        /// <summary>
        /// "*-*-*" matches folders with at least two hyphens, which are the names
        /// ConditionalDefsBackup builds from three or more versions. Each file is reset to Archive
        /// first so that read-only or hidden files can be deleted.
        /// </summary>
        public static void DeletePreviousBackups(string dbFolder)
        {
            foreach (var directory in Directory.GetDirectories(dbFolder, "*-*-*"))
            {
                foreach (var file in Directory.GetFiles(directory))
                {
                    File.SetAttributes(file, FileAttributes.Archive);
                    FileOperation.SilentDelete(file);
                }

                try
                {
                    Directory.Delete(directory, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes top-level files and one level of subfolders; every error is swallowed.
        /// </summary>
        public static void DeleteAllDefinitions(string dbFolder)
        {
            try
            {
                foreach (var file in Directory.GetFiles(dbFolder))
                {
                    File.SetAttributes(file, FileAttributes.Archive);
                    FileOperation.SilentDelete(file);
                }

                foreach (var directory in Directory.GetDirectories(dbFolder))
                {
                    foreach (var file in Directory.GetFiles(directory))
                    {
                        File.SetAttributes(file, FileAttributes.Archive);
                        FileOperation.SilentDelete(file);
                    }

                    try
                    {
                        Directory.Delete(directory, true);
                    }
                    catch
                    {
                    }
                }
            }
            catch // to late to inform user about this
            {
            }


        }

        /// <summary>
        /// Takes the first subfolder that GetDirectories returns, deletes the current .adb files
        /// and copies the backup over them. Unlike the other helpers, IO errors here propagate to
        /// the caller. Returns false when there is no subfolder.
        /// </summary>
        public static bool RestoreBackup()
        {
            var backups = Directory.GetDirectories(Installation.DatabasePath);
            if (backups.Length > 0)
            {
                Log.Write("Trying to restore backup...");
                var backup = backups[0];

                // delete any current db
                foreach (var file in Directory.GetFiles(Installation.DatabasePath, "*.adb"))
                {
                    File.SetAttributes(file, FileAttributes.Archive);
                    File.Delete(file);
                }

                // restore to database folder
                foreach (var file in Directory.GetFiles(backup))
                {
                    var copyTo = Path.Combine(Installation.DatabasePath, Path.GetFileName(file));
                    File.Copy(file, copyTo, true);
                    File.SetAttributes(copyTo, FileAttributes.Archive);
                }

                return true;
            }
            return false;
        }

        //assuming the db has been unxored and unzipped.
	    public static int	ReadDatabaseVersion(string dbFolder)
	    {
	        // a minimum dbversion is needed else the overall browser result is wrong.! 
		    int targetVersion = 5863;
		    // Starts from the floor value and stops at the first file, in the order listed, whose
		    // valid version is higher. If 4.adb holds 5000 and 20.adb holds 6000, the result is
		    // 6000 and 21.adb is not read. If no file beats the floor, the floor is returned.
		    var allFiles = new[]{ "4.adb", "20.adb", "21.adb" };

		    foreach (var currentFile in allFiles)
		    {
				if(File.Exists(Path.Combine(dbFolder, currentFile)))
				{
                    var defFile = new DefinitionFile(dbFolder, currentFile);
                    if(defFile.OriginalFileName != null  &&  targetVersion < defFile.LocalVersion)
					{
						targetVersion = defFile.LocalVersion;
						break;
					}
				}
		    }
		
		    return targetVersion;
	    } 

        /// <summary>
        /// Writes each entry into the archive's own folder and returns the names of entries
        /// written, skipping those that resolve outside it. On an error it logs the message and
        /// deletes fileName, the .adb or .patch passed by the caller. It then returns the names
        /// gathered so far.
        /// </summary>
        private static List<string> ExtractZip(string filePath, string fileName)
        {
            var tempFilesToDelete = new List<string>();
            try
            {
                string dbFolder = Path.GetDirectoryName(filePath);

                using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(filePath)))
                {
                    ZipEntry zipEntry;

                    while ((zipEntry = zipInputStream.GetNextEntry()) != null)
                    {
                        var entryPath = Path.Combine(dbFolder, zipEntry.Name);
                        if (!IsInsideFolder(dbFolder, entryPath))
                        {
                            Log.Write("Skipping archive entry outside of database folder: " + zipEntry.Name);
                            continue;
                        }

                        tempFilesToDelete.Add(zipEntry.Name);
                        // buffLen first sets the File.Create buffer and the array size, then is
                        // reused as the count of bytes read.
                        var buffLen = 2048;
                        using (var streamWriter = File.Create(entryPath, buffLen))
                        {
                            byte[] buffer = new byte[buffLen];
                            while ((buffLen = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                streamWriter.Write(buffer, 0, buffLen);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(string.Format("Skipping extraction of {0} due to error: {1}", filePath, ex.Message));

                /*
                 * File Extraction fails if no space left on device.
                 * In this case it is better to delete the unzipped files before reverting to the
                 * last working database
                 */
                if (fileName != null)
                    FileOperation.SilentDelete(fileName);
            }

            return tempFilesToDelete;
        }

        /// <summary>
        /// Both paths go through GetFullPath, so ".." segments are resolved before comparing. The
        /// added separator stops "C:\db" from accepting "C:\db2\x". An empty folder means the
        /// current directory.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }

        #endregion
}
