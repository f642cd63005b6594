/*
 * Builds the tables the tool shows and exports: installed programs from uninstall registry keys,
 * large files and folders with a folder tree, and a Section/Property/Value list of hardware and
 * Windows facts queried through WMI. Each scan returns a new DataTable whose DefaultView holds its
 * sort order. ExportCsv writes any table through that view, so exported rows follow the displayed
 * order. Registry, file system and WMI failures are caught per item, so a scan yields partial
 * results; only cancellation of the storage scan escapes as an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Data;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Management;

namespace EvdaRa
{
    /// <summary>
    /// Inventory, storage analysis and PC details. Inventory reads the uninstall registrations
    /// of the machine and the current user; storage analysis walks the folder tree of a volume.
    /// </summary>
    static class CareServices
    {
        /// <summary>
        /// Relative key, read under each hive and view, whose subkeys each describe one installed
        /// program.
        /// </summary>
        static readonly string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Returns a registry value as text, or an empty string when it is missing or cannot be
        /// read or converted, so callers can call Trim and Length without null checks.
        /// </summary>
        static string Read(RegistryKey k, string name)
        {
            try { object v = k.GetValue(name); return v == null ? "" : Convert.ToString(v); }
            catch { return ""; }
        }

        /// <summary>
        /// Returns a registry value as an int, or 0 when it is missing, unreadable or not
        /// convertible (for example a non-numeric string); callers treat 0 the same as absent.
        /// </summary>
        static int ReadInt(RegistryKey k, string name)
        {
            try { object v = k.GetValue(name); return v == null ? 0 : Convert.ToInt32(v); }
            catch { return 0; }
        }

        /// <summary>
        /// Blank input becomes Not published; otherwise whitespace and surrounding quotes are
        /// removed and environment variables expanded, so "%ProgramFiles%\App" becomes the real
        /// folder path.
        /// </summary>
        static string NormalPath(string s)
        {
            if (String.IsNullOrWhiteSpace(s)) return "Not published";
            return Environment.ExpandEnvironmentVariables(s.Trim().Trim('"'));
        }

        /// <summary>
        /// Collects one row per distinct program across both hives and both registry views;
        /// includeHidden keeps entries marked SystemComponent or carrying a parent key or parent
        /// name, which are skipped otherwise.
        /// </summary>
        public static DataTable ScanApplications(bool includeHidden)
        {
            DataTable t = new DataTable("Installed applications");
            foreach (string col in new[] { "Name", "Version", "Publisher", "Install path", "Product ID (if published)", "Source" })
                t.Columns.Add(col, typeof(string));
            // Case-insensitive signatures of name, version and publisher; the first entry seen is
            // kept, so a program found in both views or both hives appears once, with LocalMachine
            // and then the 64-bit view winning by loop order.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    // A hive or view that cannot be opened is skipped, and the remaining
                    // combinations are still read.
                    try
                    {
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey root = baseKey.OpenSubKey(UninstallPath))
                        {
                            if (root == null) continue;
                            foreach (string name in root.GetSubKeyNames())
                            {
                                // Failures on one subkey are caught here so the other programs
                                // under the same root are still listed.
                                try
                                {
                                    using (RegistryKey app = root.OpenSubKey(name))
                                    {
                                        if (app == null) continue;
                                        string displayName = Read(app, "DisplayName").Trim();
                                        if (displayName.Length == 0) continue;
                                        if (!includeHidden && (ReadInt(app, "SystemComponent") == 1 ||
                                            Read(app, "ParentKeyName").Length > 0 ||
                                            Read(app, "ParentDisplayName").Length > 0)) continue;
                                        string version = Read(app, "DisplayVersion");
                                        string publisher = Read(app, "Publisher");
                                        // The separator is a control character rather than
                                        // printable text, so "A" plus "BC" and "AB" plus "C" give
                                        // different signatures.
                                        string signature = displayName + "\u001f" + version + "\u001f" + publisher;
                                        if (!seen.Add(signature)) continue;
                                        string location = Read(app, "InstallLocation");
                                        if (String.IsNullOrWhiteSpace(location))
                                        {
                                            // DisplayIcon is often written as "<path>,<index>";
                                            // strip a numeric icon index before using the path.
                                            string icon = Read(app, "DisplayIcon").Trim();
                                            if (icon.Length > 0)
                                            {
                                                int comma = icon.LastIndexOf(',');
                                                // comma > 0 ignores a comma at the very start, which
                                                // cannot separate a path from an index.
                                                if (comma > 0)
                                                {
                                                    string tail = icon.Substring(comma + 1).Trim();
                                                    // For "C:\App\app.exe,0" the tail "0" is all digits,
                                                    // leaving C:\App\app.exe; "-1" also passes after
                                                    // TrimStart, and an empty tail from a trailing comma
                                                    // passes because All is true on no characters. A
                                                    // non-numeric tail keeps the comma as part of the
                                                    // path.
                                                    if (tail.TrimStart('-').All(char.IsDigit)) icon = icon.Substring(0, comma);
                                                }
                                                icon = icon.Trim().Trim('"');
                                                // Only an icon file that exists sets the location,
                                                // here "C:\App (from icon)"; exceptions from
                                                // malformed paths are ignored and the location stays
                                                // empty.
                                                try { if (File.Exists(icon)) location = Path.GetDirectoryName(icon) + " (from icon)"; }
                                                catch { }
                                            }
                                        }
                                        // Source records the hive but not the registry view.
                                        t.Rows.Add(displayName, version, publisher, NormalPath(location), Read(app, "ProductID"), hive == RegistryHive.LocalMachine ? "Machine registry" : "Current user registry");
                                    }
                                }
                                catch (System.Security.SecurityException) { }
                                catch (UnauthorizedAccessException) { }
                                catch (IOException) { }
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            // Only the DefaultView is sorted; the table rows stay in discovery order, while
            // ExportCsv reads through the view.
            t.DefaultView.Sort = "Name ASC";
            return t;
        }

        /// <summary>
        /// Size is stored as decimal megabytes so the view sorts it numerically.
        /// </summary>
        public static DataTable StorageTable()
        {
            return new DataTable("Storage results") { Columns = { {"Type", typeof(string)}, {"Name", typeof(string)}, {"Full path", typeof(string)}, {"Size (MB)", typeof(decimal)} } };
        }

        /// <summary>
        /// Holds a file or folder that met the size threshold before it becomes a table row or tree
        /// node.
        /// </summary>
        sealed class StorageItem { public string Type; public string Name; public string Path; public long Bytes; }

        /// <summary>
        /// ScanStorage output: the ranked table, counts of files read and of paths that failed,
        /// whether the 60000-item cap was reached, and the root and threshold used.
        /// </summary>
        internal sealed class StorageResult
        {
            public DataTable Table;
            public long FilesSeen;
            public long Inaccessible;
            public bool Limited;
            public string RootPath;
            public long MinimumBytes;
            /// <summary>
            /// Every folder the scan entered, whatever its size, plus each file that met the
            /// threshold, linked through ParentPath.
            /// </summary>
            public List<StorageNode> TreeNodes;
        }

        /// <summary>
        /// ParentPath is null for the scan root, and a folder's Bytes include all nested files.
        /// </summary>
        internal sealed class StorageNode
        {
            public string Path;
            public string ParentPath;
            public string Name;
            public bool IsFolder;
            public long Bytes;
        }

        /// <summary>
        /// Walks the tree with an explicit stack, so deep folders cannot overflow the call stack.
        /// Each folder is handled twice: as false to list its files and push its subfolders, then
        /// as true after every subfolder pushed above it has finished, which gives post-order
        /// totals. progress receives the running file count every 1000 files, and cancellation
        /// throws OperationCanceledException out of the method.
        /// </summary>
        public static StorageResult ScanStorage(string root, long minBytes, CancellationToken cancellation, Action<long> progress)
        {
            StorageResult result = new StorageResult();
            List<StorageItem> items = new List<StorageItem>();
            Stack<Tuple<string,bool>> stack = new Stack<Tuple<string,bool>>();
            // Running byte total per visited folder, keyed case-insensitively; it first holds the
            // folder's own files and then gains each finished subfolder's total.
            Dictionary<string,long> dirSizes = new Dictionary<string,long>(StringComparer.OrdinalIgnoreCase);
            stack.Push(Tuple.Create(root, false));
            while (stack.Count > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                Tuple<string,bool> top = stack.Pop();
                string dir = top.Item1;
                if (top.Item2)
                {
                    // Second phase: all of this folder's direct and nested file bytes are known.
                    long own; if (!dirSizes.TryGetValue(dir, out own)) own = 0;
                    // The threshold is applied to a folder only now, when its total is final; with
                    // minBytes of 500 MB, a folder of ten 60 MB files is listed while none of its
                    // files are.
                    if (own >= minBytes && items.Count < 60000) items.Add(new StorageItem { Type = "Folder", Name = Path.GetFileName(dir.TrimEnd('\\')), Path = dir, Bytes = own });
                    string parent = Path.GetDirectoryName(dir.TrimEnd('\\'));
                    if (!String.IsNullOrEmpty(parent) && dirSizes.ContainsKey(parent))
                    {
                        long cur = dirSizes[parent];
                        // Adds the finished total to the parent, capped at long.MaxValue instead
                        // of wrapping; the root's parent has no entry, so nothing is added above
                        // the root.
                        dirSizes[parent] = cur > long.MaxValue - own ? long.MaxValue : cur + own;
                    }
                    continue;
                }
                try
                {
                    DirectoryInfo di = new DirectoryInfo(dir);
                    // Skip reparse points so links and cycles are not followed.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // Registering the folder and pushing its marker before its subfolders places
                    // the marker below them, so it is popped only after they are done.
                    dirSizes[dir] = 0;
                    stack.Push(Tuple.Create(dir, true));
                    // If the file or subfolder listing fails, the folder is counted once in
                    // Inaccessible; its marker is already on the stack, so it still gets a total
                    // and a tree node.
                    foreach (FileInfo fi in di.GetFiles())
                    {
                        cancellation.ThrowIfCancellationRequested();
                        try
                        {
                            if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                            // Reading Length can fail for a file deleted or locked since listing;
                            // such files are counted in Inaccessible and left out of the totals.
                            long len = fi.Length;
                            result.FilesSeen++;
                            long cur = dirSizes[dir];
                            dirSizes[dir] = cur > long.MaxValue - len ? long.MaxValue : cur + len;
                            // Files and folders share the 60000-item cap; past it, matches are
                            // dropped but totals keep growing, so folder sizes stay complete.
                            if (len >= minBytes && items.Count < 60000) items.Add(new StorageItem { Type = "File", Name = fi.Name, Path = fi.FullName, Bytes = len });
                            if ((result.FilesSeen % 1000) == 0 && progress != null) progress(result.FilesSeen);
                        }
                        catch (UnauthorizedAccessException) { result.Inaccessible++; }
                        catch (IOException) { result.Inaccessible++; }
                    }
                    foreach (DirectoryInfo sub in di.GetDirectories())
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) stack.Push(Tuple.Create(sub.FullName, false));
                    }
                }
                catch (UnauthorizedAccessException) { result.Inaccessible++; }
                catch (IOException) { result.Inaccessible++; }
                catch (System.Security.SecurityException) { result.Inaccessible++; }
            }
            // Limited means some items that met the threshold are missing from both the table and
            // the tree.
            result.Limited = items.Count >= 60000;
            result.RootPath = root;
            result.MinimumBytes = minBytes;
            result.TreeNodes = new List<StorageNode>(dirSizes.Count + items.Count);
            foreach (var pair in dirSizes)
            {
                // Only the root gets a null parent; a drive root such as C:\ trims to C:, whose
                // file name is empty, so the full key becomes its name.
                string parent = String.Equals(pair.Key, root, StringComparison.OrdinalIgnoreCase) ? null : Path.GetDirectoryName(pair.Key.TrimEnd('\\'));
                string name = Path.GetFileName(pair.Key.TrimEnd('\\'));
                if (String.IsNullOrEmpty(name)) name = pair.Key;
                result.TreeNodes.Add(new StorageNode { Path = pair.Key, ParentPath = parent, Name = name, IsFolder = true, Bytes = pair.Value });
            }
            foreach (StorageItem item in items)
            {
                // Folders are already in the tree from dirSizes, so only file items are added
                // here.
                if (item.Type != "File") continue;
                result.TreeNodes.Add(new StorageNode { Path = item.Path, ParentPath = Path.GetDirectoryName(item.Path), Name = item.Name, IsFolder = false, Bytes = item.Bytes });
            }
            DataTable t = StorageTable();
            foreach (StorageItem item in items)
                t.Rows.Add(item.Type, String.IsNullOrEmpty(item.Name) ? item.Path : item.Name, item.Path, Math.Round(item.Bytes / 1048576m, 2));
            t.DefaultView.Sort = "[Size (MB)] DESC";
            result.Table = t;
            return result;
        }

        /// <summary>
        /// Each WMI class is queried separately, so a class that fails or returns nothing leaves
        /// its section out while the others still appear.
        /// </summary>
        public static DataTable PcDetails()
        {
            DataTable t = new DataTable("About this PC");
            t.Columns.Add("Section", typeof(string)); t.Columns.Add("Property", typeof(string)); t.Columns.Add("Value", typeof(string));
            // Null values become Not reported; everything else is stored as text.
            Action<string,string,object> add = delegate(string group, string key, object v) { t.Rows.Add(group, key, v == null ? "Not reported" : Convert.ToString(v)); };
            add("System overview", "Computer name", Environment.MachineName);
            add("System overview", "Logged-on user", Environment.UserName);
            add("System overview", "OS architecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            Query("Win32_ComputerSystem", r => { add("System overview", "Manufacturer", r["Manufacturer"]); add("System overview", "Model", r["Model"]); add("System overview", "Total physical memory", BytesHuman(r["TotalPhysicalMemory"])); add("System overview", "Domain / workgroup", r["Domain"]); });
            Query("Win32_OperatingSystem", r => { add("Windows", "Edition", r["Caption"]); add("Windows", "Version", r["Version"]); add("Windows", "Build", r["BuildNumber"]); add("Windows", "Install date", WmiDate(r["InstallDate"])); add("Windows", "Last boot", WmiDate(r["LastBootUpTime"])); });
            Query("Win32_Processor", r => { add("Processor", "Model", r["Name"]); add("Processor", "Physical cores", r["NumberOfCores"]); add("Processor", "Logical processors", r["NumberOfLogicalProcessors"]); add("Processor", "Max clock MHz", r["MaxClockSpeed"]); });
            // Counters number repeated instances in the order WMI returns them, giving groups such
            // as RAM module 1 and RAM module 2.
            int ram = 0;
            // Configured speed falls back to Speed when ConfiguredClockSpeed is null.
            Query("Win32_PhysicalMemory", r => { ram++; string g = "RAM module " + ram; add(g, "Slot", r["DeviceLocator"]); add(g, "Capacity", BytesHuman(r["Capacity"])); add(g, "Configured speed MHz", r["ConfiguredClockSpeed"] == null ? r["Speed"] : r["ConfiguredClockSpeed"]); add(g, "Manufacturer", r["Manufacturer"]); add(g, "Part number", r["PartNumber"]); });
            Query("Win32_BaseBoard", r => { add("Motherboard", "Manufacturer", r["Manufacturer"]); add("Motherboard", "Product", r["Product"]); add("Motherboard", "Version", r["Version"]); });
            Query("Win32_BIOS", r => { add("BIOS", "Manufacturer", r["Manufacturer"]); add("BIOS", "Version", r["SMBIOSBIOSVersion"]); add("BIOS", "System serial number", r["SerialNumber"]); add("BIOS", "Release date", WmiDate(r["ReleaseDate"])); });
            int gpu = 0;
            Query("Win32_VideoController", r => { gpu++; string g = "Graphics " + gpu; add(g, "Adapter", r["Name"]); add(g, "Driver version", r["DriverVersion"]); add(g, "Video memory", BytesHuman(r["AdapterRAM"])); });
            int drive = 0;
            Query("Win32_DiskDrive", r => { drive++; string g = "Physical drive " + drive; add(g, "Model", r["Model"]); add(g, "Interface", r["InterfaceType"]); add(g, "Size", BytesHuman(r["Size"])); add(g, "Device", r["DeviceID"]); add(g, "Serial number", r["SerialNumber"]); });
            Query("Win32_LogicalDisk", r => { string id = Convert.ToString(r["DeviceID"]);
                // Only local fixed disks.
                if (Convert.ToString(r["DriveType"]) != "3") { return; }
                add("Local volume " + id, "Label", r["VolumeName"]); add("Local volume " + id, "File system", r["FileSystem"]); add("Local volume " + id, "Total capacity", BytesHuman(r["Size"])); add("Local volume " + id, "Free space", BytesHuman(r["FreeSpace"])); });
            // Only IP-enabled adapters are listed; the boolean is compared through its string form
            // True.
            Query("Win32_NetworkAdapterConfiguration", r => { if (Convert.ToString(r["IPEnabled"]) != "True") { return; }
                // IPAddress and DefaultIPGateway are string arrays, joined with commas.
                string desc = Convert.ToString(r["Description"]); string[] ips = r["IPAddress"] as string[]; add("Network", "Adapter", desc); add("Network", "IP addresses", ips == null ? "Not reported" : String.Join(", ", ips)); add("Network", "MAC address", r["MACAddress"]); string[] gw = r["DefaultIPGateway"] as string[]; add("Network", "Default gateway", gw == null ? "Not reported" : String.Join(", ", gw)); });
            return t;
        }

        /// <summary>
        /// Converts a WMI DMTF datetime string to yyyy-MM-dd HH:mm; any conversion failure,
        /// including null input, yields Not reported.
        /// </summary>
        static string WmiDate(object v)
        {
            try { return ManagementDateTimeConverter.ToDateTime(Convert.ToString(v)).ToString("yyyy-MM-dd HH:mm"); }
            catch { return "Not reported"; }
        }

        /// <summary>
        /// Divides by 1024 until below 1024 or at PB, e.g. 17179869184 becomes 16384 MB and then
        /// 16.00 GB, formatted with the current culture's N2. Values that cannot become a double
        /// give Not reported, while null converts to 0 and shows 0.00 B.
        /// </summary>
        static string BytesHuman(object n)
        {
            try
            {
                double bytes = Convert.ToDouble(n);
                string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
                int unit = 0;
                while (bytes >= 1024 && unit < units.Length - 1) { bytes /= 1024; unit++; }
                return bytes.ToString("N2") + " " + units[unit];
            }
            catch { return "Not reported"; }
        }

        /// <summary>
        /// Runs SELECT * on one WMI class and hands each returned object to each, disposing every
        /// object afterwards; an exception in the callback skips only that object, and a failed
        /// query skips the whole class.
        /// </summary>
        static void Query(string wmiClass, Action<ManagementBaseObject> each)
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT * FROM " + wmiClass))
                using (ManagementObjectCollection rows = s.Get())
                    foreach (ManagementBaseObject r in rows)
                        try { each(r); } catch { } finally { r.Dispose(); }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Always quotes the field and doubles inner quotes, so He said "hi" becomes "He said
        /// ""hi"""; line breaks become spaces so each record stays on one line.
        /// </summary>
        static string Csv(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        /// <summary>
        /// Overwrites path as UTF-8 with a byte-order mark, writes a header of column names, then
        /// the rows in DefaultView order; every value, decimal sizes included, passes through
        /// Convert.ToString.
        /// </summary>
        public static void ExportCsv(DataTable t, string path)
        {
            using (StreamWriter w = new StreamWriter(path, false, new System.Text.UTF8Encoding(true)))
            {
                w.WriteLine(String.Join(",", t.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName)).ToArray()));
                foreach (DataRowView row in t.DefaultView)
                    w.WriteLine(String.Join(",", t.Columns.Cast<DataColumn>().Select(c => Csv(Convert.ToString(row[c.ColumnName]))).ToArray()));
            }
        }
    }
}
