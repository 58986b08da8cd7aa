// Stand-in for the scanning engine's wrapper (outside code that can't be had here):
// the option flags, results and errors of AvRunner, mapped onto libclamav by AvEngine.
using System;

namespace AvRunner
{
    [Flags]
    public enum ScanOptions : uint
    {
        SCAN_OPTION_ARCHIVE = 0x1,
        SCAN_OPTION_MAIL = 0x2,
        SCAN_OPTION_OLE2_CONTAINER = 0x4,
        SCAN_OPTION_BLOCK_ENCRYPTED = 0x8,
        SCAN_OPTION_ENABLE_HTML = 0x10,
        SCAN_OPTION_ENABLE_PE = 0x20,
        SCAN_OPTION_BROKEN_EXECS_ARE_BLOCKED = 0x40,
        SCAN_OPTION_ENABLE_PHISHED_URL_DETECTION = 0x80,
        SCAN_OPTION_PHISHING_ALL_SIGS_UPDATE = 0x100,
        SCAN_OPTION_ENABLE_ALGORITHMIC_DETECTION = 0x200,
        SCAN_OPTION_DETECT_STRUCTURED_PII_AND_SSN_SEVERITY = 0x400,
        SCAN_OPTION_DETECT_STRUCTURED_PII_AND_CCN_SEVERITY = 0x800,
        SCAN_OPTION_ENABLE_REGEX_STRUCTURED_SSN_COMPLIANCE_DETECTION = 0x1000,
        SCAN_OPTION_ATTEMPT_TO_GET_PARTIAL_MESSAGE = 0x2000,
        SCAN_OPTION_ENABLE_PDF = 0x4000,
        SCAN_OPTION_OBJECT_METADATA_HEURISTIC_PRECEDENCE = 0x8000,
        SCAN_OPTION_ENABLE_OLE2_MACRO_DECODING = 0x10000,
        SCAN_OPTION_REPORT_ALL_MATCHES = 0x20000,
        SCAN_OPTION_ENABLE_SWF = 0x40000
    }

    [Flags]
    public enum LoadOptions : uint
    {
        LOAD_OPTION_PHISHING_SIGNATURES = 0x1,
        LOAD_OPTION_PHISHING_URLS = 0x2,
        LOAD_OPTION_POTENTIALLYUNWANTED_SIGNATURES = 0x4,
        LOAD_OPTION_EXTENDED_POTENTIALLYUNWANTED_SIGNATURES = 0x8,
        LOAD_OPTION_OFFICIAL_ONLY = 0x10,
        LOAD_OPTION_FOLLOW_ALGORITHM_MESSAGES = 0x20
    }

    public enum ScanResult
    {
        OK,
        MALWARE
    }

    /// <summary>The engine's error codes, numbered as libclamav's cl_error_t.</summary>
    public enum EngineError
    {
        SUCCESS = 0, VIRUS, NULL_ARGUMENT, BAD_ARGUMENT, MALFORMED_DATABASE, BAD_CVD, VERIFY_FAILED, UNPACK_FAILED,
        OPEN_ERROR, CREATE_ERROR, UNLINK_ERROR, STAT_ERROR, READ_ERROR, SEEK_ERROR, WRITE_ERROR, DUP_ERROR,
        ACCESS_DENIED, TEMP_FILE_ERROR, TEMP_DIR_ERROR, MAP_ERROR, OUT_OF_MEMORY, TIMEOUT,
        SCAN_ABORTED, MAX_RECURSION, MAX_SIZE, MAX_FILES, FORMAT_ERROR, PARSE_ERROR, BYTECODE_ERROR,
        BYTECODE_TEST_FAILED, LOCK_ERROR, BUSY, STATE_ERROR, VERIFIED, ERROR
    }

    public class EngineException : Exception
    {
        public EngineError ClamError { get; private set; }

        public EngineException(EngineError error, string message) : base(message)
        {
            ClamError = error;
        }
    }
}
