/*
 * Models a list of file extensions, each with a checked flag, used for matching and for building
 * file masks. Extensions starts from a built-in list, or from a string such as
 * ".doc|True:.exe|False", and writes the same format back out in ToString. Contains and
 * ToStringArray consider only checked entries. Items exposes the live list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AvSrvEngine.Util;

namespace AvSrvEngine
{
    public class Extension
    {
        public string Name;
        public bool Checked;
        /// <summary>
        /// This constructor keeps the name's case as given and marks the entry checked. The
        /// two-argument constructor uppercases the name instead.
        /// </summary>
        public Extension(string name)
        {
            Name = name;
            Checked = true;
        }
        public Extension(string name, bool isChecked)
        {
            Name = name.ToUpper();
            Checked = isChecked;
        }
        // will return true for equal objects
        public bool Equals(Extension value)
        {
            if (value == null) return false;
            // Compares names only, ignoring case; the Checked flag does not count here.
            return Name.Equals(value.Name, StringComparison.InvariantCultureIgnoreCase);
        }
        // will return true for the same object
        public bool IsIdentical(Extension value)
        {
            if (value == null) return false;
            // Stricter than Equals: the Checked flag must also match.
            return Name.Equals(value.Name, StringComparison.InvariantCultureIgnoreCase) && value.Checked == Checked;
        }
        public bool Equals(string value)
        {
            if (value == null) return false;
            // Uppercases the argument and calls IsWildcardMatch on it with Name as the argument.
            // Names such as ".JS*" or ".MD?" in the default list carry wildcard characters.
            return value.ToUpper().IsWildcardMatch(Name);
        }

        /// <summary>
        /// Builds a file mask from the name. For example, "EXE" gives "*.EXE", ".EXE" gives
        /// "*.EXE", and "." gives an empty string. A null or empty name is returned unchanged.
        /// </summary>
        public string ToMask()
        {
            if (string.IsNullOrEmpty(Name)) return Name;
            if (Name == ".") return "";
            if (Name[0] != '.') return "*." + Name;
            return "*" + Name;
        }
    }

    public class Extensions: IEnumerable<Extension>
    {   // not complete list - contains symbols to be used as masks for blank extensions
        /// <summary>
        /// The lone "." entry turns into an empty mask in ToMask, which stands for files with no
        /// extension.
        /// </summary>
        private static readonly string[] ExtensionStrings = 
        {".",
         ".?HT*",".386",".ACM",".ADE",".ADP",".ANI",".APK",".APP",".ASD",".ASF",".ASP",".ASX",".AWX",
         ".AX",".BAS",".BAT",".BIN",".BOO",".CDF",".CHM",".CLASS",".CMD",".CNV",".COM",".CPL",".CPX",
         ".CRT",".CSH",".DEX",".DLL",".DLO",".DO*",".DRV",".EMF",".EML",".EXE*",".FAS",".FLT",".FOT",
         ".HLP",".HT*",".INF",".INI",".INS",".ISP",".J2K",".JAR",".JFF",".JFI",".JFIF",".JIF",".JMH",
         ".JNG",".JP2",".JPE",".JPEG",".JPG",".JS*",".JSE",".LNK",".LSP",".MD?",".MDB",".MOD",".MS?",".NWS",
         ".OBJ",".OCX",".OLB",".OSD",".OV?",".PCD",".PDF",".PDR",".PGM",".PHP",".PIF",".PKG",".PL*",
         ".PNG",".POT*",".PPAM",".PPS*",".PPT*",".PRG",".RAR",".REG",".RPL",".RTF",".SBF",".SCR",".SCRIPT",".SCT",
         ".SH",".SHA",".SHB",".SHS",".SHTM*",".SIS",".SLD?",".SPL",".SWF",".SYS",".TLB",".TSP",".TTF",
         ".URL",".VB?",".VCS",".VLM",".VXD",".VXO",".WIZ",".WLL",".WMD",".WMF",".WMS",".WMZ",".WPC",
         ".WSC",".WSF",".WSH",".WWK",".XAR",".XL*",".XML",".XXX",".ZIP"};
        private List<Extension> _extensions = new List<Extension>();

        // constructors
        public Extensions()
        {
            // Every default entry starts out checked.
            foreach (var extension in ExtensionStrings)
                _extensions.Add(new Extension(extension));
        }

        public Extensions(string serializedString)
        {   //.doc|True:.exe|False
            if (string.IsNullOrEmpty(serializedString))
                return;
            // Entries are separated by ':' and each holds "name|bool". An entry without exactly
            // one '|' is skipped. A bool part other than True or False, in any case, makes
            // Convert.ToBoolean throw.
            var tempArray = serializedString.Split(new[] { ':' });
            foreach (var tempItem in tempArray)
            {
                var nameBoolPair = tempItem.Split(new[] { '|' });
                if (nameBoolPair == null || nameBoolPair.Length != 2) continue;
                _extensions.Add(new Extension(nameBoolPair[0], Convert.ToBoolean(nameBoolPair[1])));
            }
        }

        public void Add(string extension)
        {
            // Reading extension[0] throws on an empty or null string. A missing dot is added, so
            // "exe" becomes ".exe". Duplicates are not checked for.
            if (extension[0] != '.')
                extension = '.' + extension;
            _extensions.Add( new Extension(extension));
        }

        public void Remove(string extension)
        {
            // Removes every entry whose name matches exactly, ignoring case; wildcards are not
            // applied here.
            _extensions.RemoveAll(e => string.Equals(e.Name, extension, StringComparison.CurrentCultureIgnoreCase) );
        }
        
        public List<Extension> Items
        {
            // Returns the internal list itself, so changes made by callers affect this object.
            get { return _extensions; }
        }

        public override string ToString()
        {
            var tempString = new StringBuilder();
            foreach (var extension in _extensions)
                tempString.AppendFormat("{0}|{1}:", extension.Name, extension.Checked);
            if (tempString.Length > 0)  // remove last separator
                tempString.Length--;
            return tempString.ToString();
        }

        public string[] ToStringArray(bool mask = false)
        {// only checked items
            // Counts first so the array can be sized exactly, then fills it in list order.
            var itemCount = _extensions.Count(e => e.Checked);
            var returnArray = new string[itemCount];
            for (int i = 0, j = 0; i < _extensions.Count; i++)
            {
                if (_extensions[i].Checked)
                    returnArray[j++] = mask ? _extensions[i].ToMask() : _extensions[i].Name;
            }
            return returnArray;
        }

        // this one performs deep check
        public bool Equals(Extensions value)
        {
            if (value == null) return false;
            // The counts must match, and every entry of value needs an entry here with the same
            // name and the same Checked flag.
            if (value.Items.Count != _extensions.Count) return false;
            foreach (var extension in value.Items)
            {
                if (!_extensions.Any(extension.IsIdentical))
                    return false;
            }
            return true;
        }

        public bool Contains(string value)
        {
            // Unchecked entries never match, even when their pattern would.
            return _extensions.Any(e => e.Checked && e.Equals(value));
        }

        // IEnumerable
        public IEnumerator<Extension> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
