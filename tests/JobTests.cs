/*
 * Tests for the main form and for CareServices that work against real side effects: registry keys
 * under the current user, a temporary directory tree, temp files for CSV and PDF output, and a WMI
 * repository file named by WMI_REPOSITORY. Each test makes its own fixtures with GUID or temp-file
 * names so it only sees its own data, and removes them in finally blocks or Dispose. Environment
 * variables set here are process-wide, and WMI_REPOSITORY is cleared again once its test ends.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EvdaRa.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartsWithFourTabsInOrder()
        {
            using (var form = new MainForm())
            {
                // Single throws unless exactly one TabControl sits directly inside the form's
                // first control.
                var tabs = form.Controls[0].Controls.OfType<TabControl>().Single();
                Assert.Equal(new[] { "Installed Apps", "PC Specs", "Find Large Files", "Help" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
            }
        }
    }

    public class InstalledAppsTests
    {
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        [Fact]
        public void ScanReadsUninstallEntriesAndHidesSystemOnes()
        {
            // The GUID suffix goes on every subkey and DisplayName, so the scan result can be
            // filtered down to this test's entries whatever else is installed.
            string tag = Guid.NewGuid().ToString("N");
            string icon = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("EVDARA_APPS", "/opt/apps");
            // Each entry is a display name, one extra value name and its data. "Located" is
            // written twice to check duplicates; SystemPart, Child and Patch carry the values the
            // scan is expected to hide unless hidden entries are requested.
            var entries = new[]
            {
                new object[] { "Located", "InstallLocation", " \"%EVDARA_APPS%/Located\" " },
                new object[] { "Located", "InstallLocation", " \"%EVDARA_APPS%/Located\" " },
                new object[] { "Iconic", "DisplayIcon", "\"" + icon + "\",0" },
                new object[] { "MissingIcon", "DisplayIcon", "/no/such/app.exe,-1" },
                new object[] { "Bare", "Comments", "none" },
                new object[] { "SystemPart", "SystemComponent", 1 },
                new object[] { "Child", "ParentKeyName", "Located" },
                new object[] { "Patch", "ParentDisplayName", "Located" },
            };
            using (RegistryKey root = Registry.CurrentUser.CreateSubKey(Uninstall))
            {
                try
                {
                    for (int i = 0; i < entries.Length; i++)
                        using (RegistryKey k = root.CreateSubKey(tag + i))
                        {
                            k.SetValue("DisplayName", entries[i][0] + " " + tag);
                            k.SetValue("DisplayVersion", "1.0");
                            k.SetValue("Publisher", "Tester");
                            // An int argument is stored as a DWORD, so SystemComponent reads back
                            // as the number 1, while the rest are strings.
                            k.SetValue((string)entries[i][1], entries[i][2]);
                        }
                    // The LIKE pattern matches only names ending in a space plus the tag.
                    Func<bool, DataRow[]> scan = hidden => CareServices.ScanApplications(hidden).Select("Name LIKE '* " + tag + "'");
                    // Keys are the first word of Name; ToDictionary throws on a repeated key, so
                    // this also checks the two Located entries give one row.
                    var rows = scan(false).ToDictionary(r => ((string)r["Name"]).Split(' ')[0], r => (string)r["Install path"]);
                    Assert.Equal(new[] { "Bare", "Iconic", "Located", "MissingIcon" }, rows.Keys.OrderBy(k => k));
                    // Spaces and quotes around the location are expected to be stripped and
                    // %EVDARA_APPS% expanded: ' "%EVDARA_APPS%/Located" ' becomes
                    // /opt/apps/Located.
                    Assert.Equal("/opt/apps/Located", rows["Located"]);
                    // An existing icon file yields its directory plus " (from icon)";
                    // MissingIcon's file does not exist, so it falls back to "Not published" like
                    // Bare, which has neither value.
                    Assert.Equal(Path.GetDirectoryName(icon) + " (from icon)", rows["Iconic"]);
                    Assert.Equal("Not published", rows["MissingIcon"]);
                    Assert.Equal("Not published", rows["Bare"]);
                    // With hidden entries included there are 7 rows: the 8 entries less the
                    // duplicate Located.
                    Assert.Equal(7, scan(true).Length);
                }
                finally
                {
                    // With false, a missing subkey does not throw, so cleanup still runs if
                    // creation stopped partway.
                    for (int i = 0; i < entries.Length; i++) root.DeleteSubKeyTree(tag + i, false);
                    File.Delete(icon);
                }
            }
        }
    }

    public class StorageTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own tree, deleted in Dispose.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "evdara-" + Guid.NewGuid().ToString("N"));

        public StorageTests()
        {
            // Sizes: a.bin 3000, sub/b.bin 2000, sub/deep/c.bin 500, small/d.bin 100; the root
            // totals 5600 and sub 2500.
            Directory.CreateDirectory(Path.Combine(root, "sub", "deep"));
            Directory.CreateDirectory(Path.Combine(root, "small"));
            File.WriteAllBytes(Path.Combine(root, "a.bin"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(root, "sub", "b.bin"), new byte[2000]);
            File.WriteAllBytes(Path.Combine(root, "sub", "deep", "c.bin"), new byte[500]);
            File.WriteAllBytes(Path.Combine(root, "small", "d.bin"), new byte[100]);
        }

        public void Dispose() { Directory.Delete(root, true); }

        [Fact]
        public void ScanTotalsFoldersAppliesThresholdAndLinksTree()
        {
            // With a threshold of 1000 the table lists a.bin (3000), b.bin (2000), the root (5600)
            // and sub (2500), but not c.bin, d.bin, deep (500) or small (100).
            var result = CareServices.ScanStorage(root, 1000, CancellationToken.None, null);
            Assert.Equal(4, result.FilesSeen);
            var listed = result.Table.DefaultView.Cast<DataRowView>().Select(r => r["Type"] + " " + Path.GetFileName((string)r["Full path"])).OrderBy(k => k, StringComparer.Ordinal);
            Assert.Equal(new[] { "File a.bin", "File b.bin", "Folder " + Path.GetFileName(root), "Folder sub" }, listed);
            var nodes = result.TreeNodes.ToDictionary(n => n.Path.Substring(root.Length), n => n);
            // The tree holds all four folders here, but only the two files that reached the table.
            Assert.Equal(new[] { "", "/a.bin", "/small", "/sub", "/sub/b.bin", "/sub/deep" }, nodes.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Null(nodes[""].ParentPath);
            Assert.Equal(5600, nodes[""].Bytes);
            Assert.Equal(2500, nodes["/sub"].Bytes);
            // Paths are built with "/" separators, so these expectations assume a Unix-style file
            // system.
            Assert.Equal(root + "/sub", nodes["/sub/deep"].ParentPath);
            Assert.Equal(root + "/sub", nodes["/sub/b.bin"].ParentPath);
            Assert.False(nodes["/sub/b.bin"].IsFolder);
        }

        [Fact]
        public void CancelledScanThrows()
        {
            // An already cancelled token must make the scan throw rather than return a partial
            // result.
            Assert.Throws<OperationCanceledException>(() => CareServices.ScanStorage(root, 1, new CancellationToken(true), null));
        }
    }

    public class ReportTests
    {
        [Fact]
        public void CsvIsBomQuotedAndInViewOrder()
        {
            var table = new DataTable();
            table.Columns.Add("Name"); table.Columns.Add("Note");
            table.Rows.Add("b", "He said \"hi\"");
            table.Rows.Add("a", "two\nlines");
            // The expected CSV follows this view sort, not insertion order, so "a" comes first.
            table.DefaultView.Sort = "Name ASC";
            string path = Path.GetTempFileName();
            CareServices.ExportCsv(table, path);
            byte[] bytes = File.ReadAllBytes(path);
            File.Delete(path);
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            // Every field is quoted, inner quotes are doubled, and the embedded newline becomes a
            // space.
            Assert.Equal("\"Name\",\"Note\"\r\n\"a\",\"two lines\"\r\n\"b\",\"He said \"\"hi\"\"\"\r\n".Replace("\r\n", Environment.NewLine), Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }

        static string SavePdf(PdfReport report)
        {
            string path = Path.GetTempFileName();
            report.Save(path);
            // Code page 28591 maps each byte to one char, so string indices equal the byte offsets
            // stored in the xref table.
            string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
            File.Delete(path);
            // Each in-use xref entry i must point at the text "i+1 0 obj", so an offset that is
            // off by even one byte fails the StartsWith check.
            int xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
            var entries = Regex.Matches(pdf.Substring(xref), @"(\d{10}) 00000 n \n");
            Assert.NotEmpty(entries);
            for (int i = 0; i < entries.Count; i++)
                Assert.StartsWith((i + 1) + " 0 obj", pdf.Substring(int.Parse(entries[i].Groups[1].Value)));
            return pdf;
        }

        [Fact]
        public void PdfOffsetsPointAtObjectsAndLongTextAddsPages()
        {
            var report = new PdfReport("Test");
            report.Heading("Short (one page)");
            // "/Count 1 " is the page count in the page tree.
            Assert.Contains("/Count 1 ", SavePdf(report));
            report = new PdfReport("Test");
            // 2000 repeated words are expected to overflow one page into exactly two.
            report.Text(string.Concat(Enumerable.Repeat("word ", 2000)), false);
            Assert.Contains("/Count 2 ", SavePdf(report));
        }
    }

    public class PcSpecsTests
    {
        [Fact]
        public void PcDetailsReadsWmiSectionsInOrder()
        {
            // Each [Class] line starts an instance; IPAddress written twice reads back as a string
            // array.
            string repo = Path.GetTempFileName();
            File.WriteAllText(repo, string.Join("\n",
                "[Win32_ComputerSystem]", "TotalPhysicalMemory=17179869184",
                "[Win32_OperatingSystem]", "InstallDate=20240315093000.000000+060", "LastBootUpTime=yesterday",
                "[Win32_PhysicalMemory]", "ConfiguredClockSpeed=3200", "Speed=3600",
                "[Win32_PhysicalMemory]", "Speed=2666",
                "[Win32_VideoController]", "Name=First", "[Win32_VideoController]", "Name=Second",
                "[Win32_LogicalDisk]", "DeviceID=C:", "DriveType=3", "[Win32_LogicalDisk]", "DeviceID=D:", "DriveType=5",
                "[Win32_NetworkAdapterConfiguration]", "IPEnabled=True", "IPAddress=192.0.2.15", "IPAddress=fe80::1",
                "[Win32_NetworkAdapterConfiguration]", "IPEnabled=False", "Description=Off"));
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", repo);
            try
            {
                var rows = CareServices.PcDetails().Rows.Cast<DataRow>().ToArray();
                Func<string, string, string> value = (s, p) => (string)rows.Single(r => (string)r[0] == s && (string)r[1] == p)[2];
                // Section order follows the file. D: (DriveType=5) is expected to be left out, and
                // the disabled adapter adds no section of its own.
                Assert.Equal(new[] { "System overview", "Windows", "RAM module 1", "RAM module 2", "Graphics 1", "Graphics 2", "Local volume C:", "Network" }, rows.Select(r => (string)r[0]).Distinct());
                // 17179869184 / 1024³ = 16, formatted with N2 in the current culture plus " GB".
                Assert.Equal(16.ToString("N2") + " GB", value("System overview", "Total physical memory"));
                // 09:30 at +060 minutes is 08:30 UTC, then shown in local time; "yesterday" fails
                // conversion, so Last boot reads "Not reported".
                Assert.Equal(new DateTime(2024, 3, 15, 8, 30, 0, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), value("Windows", "Install date"));
                Assert.Equal("Not reported", value("Windows", "Last boot"));
                // Module 1's ConfiguredClockSpeed 3200 wins over its Speed 3600; module 2 has
                // none, so its Speed 2666 is used.
                Assert.Equal("3200", value("RAM module 1", "Configured speed MHz"));
                Assert.Equal("2666", value("RAM module 2", "Configured speed MHz"));
                Assert.Equal("Second", value("Graphics 2", "Adapter"));
                // The two-value array is joined with ", ".
                Assert.Equal("192.0.2.15, fe80::1", value("Network", "IP addresses"));
                Assert.Equal("Not reported", value("Network", "Default gateway"));
                Assert.Single(rows, r => (string)r[0] == "Network" && (string)r[1] == "Adapter");
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
                // Without a repository the searcher throws InvalidOperationException; PcDetails
                // must still return its 3 fallback rows instead of failing.
                Assert.Equal(3, CareServices.PcDetails().Rows.Count);
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
                File.Delete(repo);
            }
        }
    }
}
