/*
 * Tests the rule types directly, without a scan: Extensions parsing, matching and formatting, the
 * on-disk quarantine layout with its round trip through Restore, and QuarantineItem serialization
 * against damaged data.
 */
using System.IO;
using System.Linq;
using AvSrvEngine;
using Xunit;

namespace Security.Tests
{
    [Collection("Service")]
    public class RuleTests
    {
        [Fact]
        public void ExtensionsParseMatchMasksAndSkipUncheckedItems()
        {
            // The item without '|' is dropped, names are uppercased, and ToString writes the rest
            // back in the same form.
            var parsed = new Extensions(".doc|True:.exe|False:broken:.js*|True");
            Assert.Equal(new[] { ".DOC", ".EXE", ".JS*" }, parsed.Items.Select(e => e.Name));
            Assert.Equal(".DOC|True:.EXE|False:.JS*|True", parsed.ToString());
            Assert.True(parsed.Contains(".doc"));
            // .exe is on the list but unchecked, so Contains returns false.
            Assert.False(parsed.Contains(".exe"));
            // .JS* ends in a mask, so .jse matches.
            Assert.True(parsed.Contains(".jse"));
            parsed.Add("js");
            // ToStringArray(true) lists only checked items as *.NAME; the added item gets a dot,
            // counts as checked and keeps its lowercase name.
            Assert.Equal(new[] { "*.DOC", "*.JS*", "*.js" }, parsed.ToStringArray(true));
            Assert.Empty(new Extensions("").Items);

            var defaults = new Extensions();
            // Cases for the built-in list: .MDB matches but .MDBX does not, and '.' (a file with
            // no extension) is on it.
            Assert.True(defaults.Contains(".EXE1"));
            Assert.True(defaults.Contains(".hta"));
            Assert.True(defaults.Contains(".MDB"));
            Assert.False(defaults.Contains(".MDBX"));
            Assert.True(defaults.Contains("."));
            Assert.False(defaults.Contains(".mp3"));
        }

        [Fact]
        public void QuarantineFileHoldsHeaderAndXoredContentAndSkipsForeignFiles()
        {
            var folder = ServiceFixture.NewFolder("quarantine");
            var source = ServiceFixture.WriteFile(ServiceFixture.NewFolder("original"), "sample.bin", "ABC");
            var quarantine = new Quarantine(folder);
            // A file without a quarantine header must be skipped when the folder is read, leaving
            // a single item.
            File.WriteAllText(Path.Combine(folder, "foreign.txt"), "not a quarantine file");
            quarantine.Add(new FileStatusData
            {
                FileDetails = new FileDetails { Name = source },
                MalwareInfo = new MalwareInfo { Name = "Win.Test.Sample", Type = "Test", Message = "" }
            });

            var item = quarantine.Items.Single();
            var bytes = File.ReadAllBytes(item.QuarantinePath);
            // A quarantine file holds a 4-byte header length, then the serialized QuarantineItem,
            // then the content XORed with 0x33; 'A' (0x41) becomes 0x72.
            var headerLength = System.BitConverter.ToInt32(bytes, 0);
            Assert.Equal(source, QuarantineItem.Deserialize(bytes.Skip(4).Take(headerLength).ToArray()).OriginalPath);
            Assert.Equal(new byte[] { 0x41 ^ 0x33, 0x42 ^ 0x33, 0x43 ^ 0x33 }, bytes.Skip(4 + headerLength));

            // A new Quarantine over the same folder rebuilds the item from the file and gets the
            // same Md5.
            var reloaded = new Quarantine(folder).Items.Single();
            Assert.Equal(item.Md5, reloaded.Md5);

            File.Delete(source);
            quarantine.Restore(item.QuarantinePath);
            Assert.Equal("ABC", File.ReadAllText(source));
            Assert.Empty(quarantine.Items);
        }

        [Fact]
        public void DamagedQuarantineDataIsRejected()
        {
            var item = new QuarantineItem { OriginalPath = "a", QuarantinePath = "b", RiskType = "c", Md5 = "d", MalwareName = "e", MalwareDescription = "f" };
            var data = item.Serialize();
            Assert.Equal("f", QuarantineItem.Deserialize(data).MalwareDescription);
            // Truncated or unreadable data gives null rather than an exception.
            Assert.Null(QuarantineItem.Deserialize(data.Take(data.Length - 3).ToArray()));
            Assert.Null(QuarantineItem.Deserialize(new byte[] { 0xFF, 0xFF, 0xFF }));

            var folder = ServiceFixture.NewFolder("metadata");
            Directory.CreateDirectory(Path.Combine(folder, "metadata"));
            // The metadata file holds length-prefixed records; the second one is cut short, so
            // only the first loads.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "metadata", "items.bin"))))
            {
                writer.Write(data.Length);
                writer.Write(data);
                writer.Write(data.Length);
                writer.Write(data, 0, data.Length - 3); // cut short by an interrupted write
            }
            var quarantine = new Quarantine();
            Assert.True(quarantine.TryLoadFromMetadata(folder));
            Assert.Equal("f", quarantine.Items.Single().MalwareDescription);

            // Without an Md5, Serialize returns null.
            item.Md5 = null;
            Assert.Null(item.Serialize());
        }
    }
}
