/*
 * Declares the state, action, run and scan-type enums and the records the engine passes to its GUI
 * and writes to disk. FileStatusData can also save itself as a report file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using AvRunner;

namespace AvSrvEngine
{
    public enum AvState
    {
        Initializing,
        Started,
        Error,
        ScanStarted,
        ScanFinished,
        Updating,
        UpdateError,
        ReloadingEngine
    }

    public enum PendingOperations
    {
        ReloadEngine,
        UpdateDatabase
    }

    public enum CleanAction
    {
        Undefined,
        None,
        Quarantine,
        Delete,
        Error
    }

    public enum RunTypes
    {
        Manual,
        Scheduled,
        ActiveProtection
    }

    public enum ScanTypes
    {
        SingleFile,
        QuickScan,
        FullScan,
        CustomScan
    }

    [Serializable]
    public class FileDetails
    {
        public string Name;
    }

    [Serializable]
    public class PreScanFileData
    {
        public FileDetails FileDetails;
        public int ScannedSoFar;
    }

    /// <summary>
    /// WaitingFileData is not marked [Serializable], unlike the other records, so BinaryFormatter
    /// cannot write it.
    /// </summary>
    public class WaitingFileData
    {
        public string Path;
        public long FileSize;
        public int MinCheckCount = 3;
    }

    [Serializable]
    public class FileStatusData
    {
        public FileDetails FileDetails;
        public MalwareInfo MalwareInfo;
        public ScanResult ScanAnswer;
        public CleanAction CleanResult;
        public CleanAction Action;
        public bool Checked;
        public int ScannedSoFar;

        /// <summary>Writes this report as a one-item list, the form AvServiceEng.DeserializeValues reads.</summary>
        public bool Serialize(string path)
        {
            // Any failure, such as a path that can't be written or a field whose type can't be
            // serialized, returns false instead of throwing. FileMode.Create truncates an existing
            // report, and a failure partway through can leave a partial file.
            try
            {
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                    new BinaryFormatter().Serialize(stream, new List<FileStatusData> { this });
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
