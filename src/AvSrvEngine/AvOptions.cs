/*
 * Holds the options as settable properties with defaults, and stores them through the nested
 * SettingsFile as one line for each option. SettingsFile finds the options by reflection over the
 * public settable properties of AvOptions, so a new property of that kind is saved and loaded with
 * no other change. Load writes into the AvOptions it was built with, and Save reads from it, both
 * in the invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Setup;

namespace AvSrvEngine
{
    /// <summary>The options of the engine and the service, kept in a plain settings file.</summary>
    public class AvOptions
    {
        /// <summary>
        /// The Temp folder is created here, so TempDir exists before anything uses it;
        /// CreateDirectory does nothing if the folder is already there.
        /// </summary>
        public AvOptions()
        {
            TempDir = Path.Combine(Installation.AppData, "Temp");
            Directory.CreateDirectory(TempDir);
            Settings = new SettingsFile(this);
        }

        public SettingsFile Settings { get; private set; }

        public bool ApEnabled { get; set; }
        public bool CheckForUpdatesOnServiceStart { get; set; } = true;
        public uint DatabaseVersion { get; set; }
        public DateTime UpdateDate { get; set; }
        public string TempDir { get; set; }
        public int ScanningThreadsCount { get; set; } = 2;
        public bool SmartScan { get; set; }
        public bool ScanAllFiles { get; set; } = true;
        /// <summary>
        /// Extensions is the only option that is not a primitive type. Load builds it with new
        /// Extensions(text), and Save writes it with Convert.ToString, so those two forms must
        /// round-trip.
        /// </summary>
        public Extensions Extensions { get; set; } = new Extensions();

        public bool RawScan { get; set; }
        public bool ScanArchive { get; set; } = true;
        public bool ScanMail { get; set; } = true;
        public bool ScanOle2Containers { get; set; } = true;
        public bool ScanPdf { get; set; } = true;
        public bool ScanPe { get; set; } = true;
        public bool ScanHtml { get; set; } = true;
        public bool ScanSwf { get; set; } = true;
        public bool EnableAlgorithm { get; set; } = true;
        public bool BlockEncryptedFiles { get; set; }
        public bool BlockBrokenExecutables { get; set; }
        public bool BlockMacros { get; set; }
        public bool EnablePhishing { get; set; }
        public bool EnableSSN { get; set; }
        public bool PartialMessage { get; set; }
        public bool HeuristicPrecedence { get; set; }
        public bool AllMatches { get; set; }
        public bool PhishingSignatures { get; set; }
        public bool PotentiallyUnwantedApplications { get; set; }
        public bool OfficialOnly { get; set; }

        /// <summary>The settings file: one "Name=value" line for each option.</summary>
        public class SettingsFile
        {
            private readonly AvOptions _options;

            public SettingsFile(AvOptions options)
            {
                _options = options;
                Path = System.IO.Path.Combine(Installation.AppData, "settings.ini");
            }

            public string Path { get; set; }

            /// <summary>
            /// Lines with no '=', with '=' first, or naming no settable property are skipped.
            /// Properties absent from the file keep their current values. The text after the first
            /// '=' is trimmed and converted, so "ScanningThreadsCount= 4" sets 4. A value that
            /// won't convert throws and stops the load partway, with the earlier lines already
            /// applied. A missing file also throws.
            /// </summary>
            public void Load()
            {
                foreach (var line in File.ReadAllLines(Path))
                {
                    var separator = line.IndexOf('=');
                    var property = separator > 0 ? Find(line.Substring(0, separator).Trim()) : null;
                    if (property == null)
                        continue;

                    var text = line.Substring(separator + 1).Trim();
                    property.SetValue(_options, property.PropertyType == typeof(Extensions)
                        ? new Extensions(text)
                        : Convert.ChangeType(text, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }

            public void Save()
            {
                File.WriteAllLines(Path, Properties().Select(p =>
                    p.Name + "=" + Convert.ToString(p.GetValue(_options), CultureInfo.InvariantCulture)));
            }

            private static PropertyInfo Find(string name)
            {
                // Names match exactly, case included.
                return Properties().FirstOrDefault(p => p.Name == name);
            }

            private static PropertyInfo[] Properties()
            {
                // CanWrite is also true for Settings, which has a private setter, but
                // GetSetMethod() returns only public setters, so Settings never reaches the file.
                return typeof(AvOptions).GetProperties().Where(p => p.CanWrite && p.GetSetMethod() != null).ToArray();
            }
        }
    }
}
