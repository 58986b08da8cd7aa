// Stand-in for the scanning engine's wrapper (outside code that can't be had here):
// AvEngine hands loading and scanning on to Debian's libclamav (package libclamav12) through P/Invoke.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace AvRunner
{
    public class AvEngine : IDisposable
    {
        private const string Lib = "libclamav.so.12";

        // cl_engine_field values used here
        private const int EngineMaxFileSize = 1, EngineDbVersion = 8, EngineTmpDir = 13, EngineKeepTmp = 14;

        [StructLayout(LayoutKind.Sequential)]
        private struct ClScanOptions
        {
            public uint General, Parse, Heuristic, Mail, Dev;
        }

        [DllImport(Lib)] private static extern int cl_init(uint options);
        [DllImport(Lib)] private static extern IntPtr cl_engine_new();
        [DllImport(Lib)] private static extern int cl_engine_free(IntPtr engine);
        [DllImport(Lib)] private static extern int cl_load(string path, IntPtr engine, ref uint signo, uint dboptions);
        [DllImport(Lib)] private static extern int cl_engine_compile(IntPtr engine);
        [DllImport(Lib)] private static extern int cl_scanfile(string fileName, out IntPtr virusName, out UIntPtr scanned, IntPtr engine, ref ClScanOptions options);
        [DllImport(Lib)] private static extern int cl_engine_set_num(IntPtr engine, int field, long num);
        [DllImport(Lib)] private static extern long cl_engine_get_num(IntPtr engine, int field, out int error);
        [DllImport(Lib)] private static extern int cl_engine_set_str(IntPtr engine, int field, string value);
        [DllImport(Lib)] private static extern IntPtr cl_strerror(int error);

        private static readonly int InitResult = cl_init(0);

        private IntPtr _engine;
        private string _copyFolder, _tempDir;
        private LoadOptions _loadOptions;
        private uint _keepTempFiles;
        private ulong? _maxFileSize;

        public AvEngine()
        {
            Check(InitResult);
            _engine = cl_engine_new();
            if (_engine == IntPtr.Zero)
                throw new EngineException(EngineError.OUT_OF_MEMORY, "cl_engine_new failed");
        }

        public bool IsDisposed { get; private set; }

        public string LastError { get; private set; }

        public uint DatabaseVersion
        {
            get { int error; return (uint)cl_engine_get_num(_engine, EngineDbVersion, out error); }
        }

        public string TempDir
        {
            get { return _tempDir; }
            set { _tempDir = value; Check(cl_engine_set_str(_engine, EngineTmpDir, value)); }
        }

        public uint KeepTempFiles
        {
            set { _keepTempFiles = value; Check(cl_engine_set_num(_engine, EngineKeepTmp, value)); }
        }

        public ulong MaxFileSize
        {
            set { _maxFileSize = value; Check(cl_engine_set_num(_engine, EngineMaxFileSize, (long)value)); }
        }

        /// <summary>
        /// Loads the signature files of the folder from a copy of them, which clearCache builds from
        /// again once the caller has removed the originals.
        /// </summary>
        public void LoadDatabase(string folder, LoadOptions options)
        {
            DeleteCopy();
            _copyFolder = Path.Combine(Path.GetTempPath(), "AvRunner-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_copyFolder);
            foreach (var file in Directory.GetFiles(folder))
                File.Copy(file, Path.Combine(_copyFolder, Path.GetFileName(file)));
            _loadOptions = options;
            LoadCopy();
        }

        private void LoadCopy()
        {
            uint signatures = 0;
            Check(cl_load(_copyFolder, _engine, ref signatures, ToDbOptions(_loadOptions)));
            if (signatures == 0)
                Fail(EngineError.MALFORMED_DATABASE, "No signatures found");
            Check(cl_engine_compile(_engine));
        }

        public ScanResult ScanFile(string path, ScanOptions options, out string virusName)
        {
            var scanOptions = ToScanOptions(options);
            IntPtr name;
            UIntPtr scanned;
            var result = cl_scanfile(path, out name, out scanned, _engine, ref scanOptions);
            virusName = string.Empty;
            if (result == 1)
            {
                virusName = Marshal.PtrToStringAnsi(name);
                return ScanResult.MALWARE;
            }
            Check(result);
            return ScanResult.OK;
        }

        /// <summary>Drops what the engine remembers of scanned files by building it again.</summary>
        public void clearCache()
        {
            cl_engine_free(_engine);
            _engine = cl_engine_new();
            if (_tempDir != null) TempDir = _tempDir;
            KeepTempFiles = _keepTempFiles;
            if (_maxFileSize.HasValue) MaxFileSize = _maxFileSize.Value;
            if (_copyFolder != null) LoadCopy();
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            cl_engine_free(_engine);
            _engine = IntPtr.Zero;
            DeleteCopy();
            IsDisposed = true;
        }

        private void DeleteCopy()
        {
            if (_copyFolder != null && Directory.Exists(_copyFolder))
                Directory.Delete(_copyFolder, true);
            _copyFolder = null;
        }

        private void Check(int result)
        {
            if (result != 0)
                Fail((EngineError)result, Marshal.PtrToStringAnsi(cl_strerror(result)));
        }

        private void Fail(EngineError error, string message)
        {
            LastError = message;
            throw new EngineException(error, message);
        }

        private static uint ToDbOptions(LoadOptions options)
        {
            uint db = 0;
            if (options.HasFlag(LoadOptions.LOAD_OPTION_PHISHING_SIGNATURES)) db |= 0x2;
            if (options.HasFlag(LoadOptions.LOAD_OPTION_PHISHING_URLS)) db |= 0x8;
            if (options.HasFlag(LoadOptions.LOAD_OPTION_POTENTIALLYUNWANTED_SIGNATURES)) db |= 0x10;
            if (options.HasFlag(LoadOptions.LOAD_OPTION_EXTENDED_POTENTIALLYUNWANTED_SIGNATURES)) db |= 0x10;
            if (options.HasFlag(LoadOptions.LOAD_OPTION_OFFICIAL_ONLY)) db |= 0x1000;
            if (options.HasFlag(LoadOptions.LOAD_OPTION_FOLLOW_ALGORITHM_MESSAGES)) db |= 0x2000;
            return db;
        }

        private static ClScanOptions ToScanOptions(ScanOptions options)
        {
            var o = new ClScanOptions();
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ARCHIVE)) o.Parse |= 0x1;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_MAIL)) o.Parse |= 0x40;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_OLE2_CONTAINER)) o.Parse |= 0x80;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_BLOCK_ENCRYPTED)) o.Heuristic |= 0x40 | 0x80;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_HTML)) o.Parse |= 0x100;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_PE)) o.Parse |= 0x200 | 0x2;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_BROKEN_EXECS_ARE_BLOCKED)) o.Heuristic |= 0x2;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_PHISHED_URL_DETECTION)) o.Heuristic |= 0x8;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_PHISHING_ALL_SIGS_UPDATE)) o.Heuristic |= 0x10;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_ALGORITHMIC_DETECTION)) o.General |= 0x4;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_DETECT_STRUCTURED_PII_AND_SSN_SEVERITY)) o.Heuristic |= 0x200 | 0x400;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_DETECT_STRUCTURED_PII_AND_CCN_SEVERITY)) o.Heuristic |= 0x200 | 0x1000;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_REGEX_STRUCTURED_SSN_COMPLIANCE_DETECTION)) o.Heuristic |= 0x200 | 0x800;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ATTEMPT_TO_GET_PARTIAL_MESSAGE)) o.Mail |= 0x1;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_PDF)) o.Parse |= 0x4;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_OBJECT_METADATA_HEURISTIC_PRECEDENCE)) o.General |= 0x8;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_OLE2_MACRO_DECODING)) o.Heuristic |= 0x20;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_REPORT_ALL_MATCHES)) o.General |= 0x1;
            if (options.HasFlag(ScanOptions.SCAN_OPTION_ENABLE_SWF)) o.Parse |= 0x8;
            return o;
        }
    }
}
