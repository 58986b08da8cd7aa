using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace AvSrvEngine
{
    /// <summary>The record of one scan, kept as a file in Engine.HistoryFolder.</summary>
    [Serializable]
    public class HistoryFile
    {
        public ScanTypes ScanType;
        public RunTypes RunType;
        public string DefinitionsVersion;
        public int TotalScanned;
        public int FoundCount;
        public int CleanedCount;
        public List<FileStatusData> IssueFiles = new List<FileStatusData>();
        public DateTime TimeStarted = DateTime.Now;
        public TimeSpan Duration;

        [NonSerialized] internal bool IsStored;

        public string FileName
        {
            get { return TimeStarted.Ticks + ".his"; }
        }

        public void Save()
        {
            Save(Path.Combine(Engine.HistoryFolder, FileName));
            IsStored = true;
        }

        public void Save(string path)
        {
            using (var stream = File.Create(path))
                new BinaryFormatter().Serialize(stream, this);
        }

        /// <summary>Removes a record: a file name in the history folder, or a full path.</summary>
        public static void Delete(string name)
        {
            File.Delete(Path.Combine(Engine.HistoryFolder, name));
        }

        internal static HistoryFile Load(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                var record = (HistoryFile)new BinaryFormatter().Deserialize(stream);
                record.IsStored = true;
                return record;
            }
        }
    }

    /// <summary>The scan records of a folder.</summary>
    public class History
    {
        private readonly List<HistoryFile> _records = new List<HistoryFile>();

        public History(string folder)
        {
            foreach (var path in Directory.GetFiles(folder, "*.his"))
            {
                try
                {
                    _records.Add(HistoryFile.Load(path));
                }
                catch (Exception)
                {
                    // not a record
                }
            }
        }

        /// <summary>Adds the record, replacing one of the same scan.</summary>
        public void Add(HistoryFile record)
        {
            _records.RemoveAll(r => r.FileName == record.FileName);
            _records.Add(record);
        }

        /// <summary>Saves every record; one whose file was deleted since it was stored is dropped.</summary>
        public void Save()
        {
            _records.RemoveAll(r => r.IsStored && !File.Exists(Path.Combine(Engine.HistoryFolder, r.FileName)));
            foreach (var record in _records.ToList())
                record.Save();
        }
    }
}
