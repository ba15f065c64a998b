/*
 * Keeps a set of program files under a home folder in step with a list published at UpdateUrl.
 * Each pass downloads that list, compares its SHA-256 hashes and file versions with local files,
 * and collects the names that differ. With AutoUpdate on, it downloads those files into an updates
 * folder and moves them over the home copies, keeping backups. LocalFilesHash and LocalFilesVer
 * are shared state: they are filled by GetFilesHash, or lazily by CompareHashes, and refreshed by
 * DownloadUpdates. StartChecker repeats the pass until Cancel, CheckOnce runs a single pass, and
 * subscribers learn of pending updates through CheckUpdateEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Updater
{
    public class CheckUpdate
    {
        /// <summary>
        /// Default filter for GetFilesHash: paths relative to HomeDir, backslash separated, matched
        /// with the set's default case-sensitive comparer.
        /// </summary>
        private readonly ISet<string> UpdGlobalFilesFilter = new HashSet<string>
        {
            @"scraper.dll",
            @"SuperBro.dll",
            @"html\history.html",
            @"Updater.dll",
            @"resrc.dll",
            @"nl1.bin",
            @"liblept168.dll",
            @"libtesseract302.dll",
            @"libcef.dll",
            @"DashTools.dll"
        };

        /// <summary>
        /// Pause between background passes, converted to 30 * 60 * 1000 = 1,800,000 ms in
        /// BackgroundChecker.
        /// </summary>
        private readonly int MinutesPeriodChecker = 30;
        /// <summary>
        /// One name serves both as the list read from UpdateUrl and as the file SaveFilesHash
        /// writes into HomeDir, in the same hash;name;version layout.
        /// </summary>
        private readonly string filehash = @"filehash.txt";

        /// <summary>
        /// The filename argument is the first entry of the pending list.
        /// </summary>
        public delegate void CheckUpdateEventHandler(object sender, bool HasUpdates, bool NeedRestart, string filename);

        public event CheckUpdateEventHandler CheckUpdateEvent;
        /// <summary>
        /// Null until the first compare. While the list is non-empty and AutoUpdate is off, the
        /// server is not asked again.
        /// </summary>
        public List<string> HasUpdates { get; private set; }
        public bool NeedRestart { get; private set; }
        public static bool AutoUpdate { get; set; }
        /// <summary>
        /// Plain string concatenation builds every request from this, so it must end with a slash.
        /// </summary>
        public static string UpdateUrl { get; set; } = "https://updates.example/install/";

        /// <summary>
        /// Stays null when the constructor gets an empty localAppDir. Trace, DownloadUpdates and
        /// InstallUpdates then do nothing.
        /// </summary>
        private string UpdatesDir;
        private string HomeDir;
        private CancellationTokenSource cancelGlobal;
        private Dictionary<string, string> LocalFilesHash;
        private Dictionary<string, Version> LocalFilesVer;

        /// <summary>
        /// One client is reused for the list request and every file download.
        /// </summary>
        private System.Net.Http.HttpClient installClient = new System.Net.Http.HttpClient();

        public CheckUpdate(string homeDir, string localAppDir )
        {
            this.HomeDir = homeDir;
            if(!string.IsNullOrEmpty(localAppDir))
                this.UpdatesDir = System.IO.Path.Combine(localAppDir, @"updates");
        }

        /// <summary>
        /// Appends a timestamped line to log.txt in the updates folder. Any write failure is
        /// swallowed so that logging never stops an update.
        /// </summary>
        private void Trace(string msg)
        {
            if (string.IsNullOrEmpty(UpdatesDir))
                return;

            try
            {
                File.AppendAllText(Path.Combine(UpdatesDir, "log.txt"), DateTime.Now.ToString() + ": " + msg + Environment.NewLine);
            }
            catch (System.Exception) {}
        }

        /// <summary>
        /// Only the first call starts the loop, because cancelGlobal stays set afterwards.
        /// </summary>
        public void StartChecker()
        {
            if (cancelGlobal != null)
                return;

            cancelGlobal = new CancellationTokenSource();
            Task.Run(() => BackgroundChecker(cancelGlobal.Token), cancelGlobal.Token);
        }

        /// <summary>
        /// StartChecker must have run first, since cancelGlobal is only created there.
        /// </summary>
        public void Cancel()
        {
            cancelGlobal.Cancel();
        }

        private void BackgroundChecker(CancellationToken token)
        {
            // A pass runs at once, then waits. Cancelling signals the token's wait handle, so
            // WaitOne returns early and the loop ends without waiting out the period.
            while (!token.IsCancellationRequested)
            {
                GetAndCompare(token);
                token.WaitHandle.WaitOne(MinutesPeriodChecker * 60 * 1000);
            }
        }

        /// <summary>
        /// Returns 0 when a pass completes and -1 when any step throws. Network, parse and IO
        /// errors all land in the empty catch.
        /// </summary>
        private int GetAndCompare(CancellationToken token)
        {
            try
            {
                // Without AutoUpdate, a non-empty pending list is kept and reported again on every
                // pass.
                if (AutoUpdate || HasUpdates?.Any() != true)
                {
                    var fromserver = GetListFromServer(token);
                    HasUpdates = this.CompareHashes(fromserver);
                }
                if(AutoUpdate && HasUpdates?.Any() == true)
                {
                    this.DownloadUpdates(this.HasUpdates, token);
                    this.InstallUpdates(this.HomeDir, this.UpdatesDir);
                }
                // The event is raised only for a non-empty list, so its HasUpdates argument is
                // true whenever it fires.
                if (HasUpdates?.Any() == true)
                    CheckUpdateEvent?.Invoke(this, this.HasUpdates.Any(), this.NeedRestart, this.HasUpdates.FirstOrDefault());
                return 0;
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Walks HomeDir recursively, skips folders and the listed extensions, and records the hash
        /// and version of each file whose relative name is in the filter. Both dictionaries are
        /// rebuilt with case-insensitive keys.
        /// </summary>
        public void GetFilesHash(ISet<string> updFilter = null)
        {
            ISet<string> UpdFilter = updFilter ?? this.UpdGlobalFilesFilter;

            LocalFilesHash = new Dictionary<string, string>(50, StringComparer.OrdinalIgnoreCase);
            LocalFilesVer = new Dictionary<string, Version>(50, StringComparer.OrdinalIgnoreCase);

            using (var sha256 = SHA256.Create())
            {
                var files = Directory.GetFileSystemEntries(HomeDir, "*", SearchOption.AllDirectories);

                foreach (var f in files)
                {
                    var ext = Path.GetExtension(f);
                    var attr = File.GetAttributes(f);
                    var filename = f.Substring(HomeDir.Length + 1);                    
                    if (!(attr.HasFlag(FileAttributes.Directory))
                        && ext.Equals(".log", StringComparison.OrdinalIgnoreCase) == false
                        && ext.Equals(".pdb", StringComparison.OrdinalIgnoreCase) == false
                        && ext.Equals(".xml", StringComparison.OrdinalIgnoreCase) == false
                        && ext.Equals(".config", StringComparison.OrdinalIgnoreCase) == false
                        && ext.Equals(".cfg", StringComparison.OrdinalIgnoreCase) == false
                        && ext.Equals(".txt", StringComparison.OrdinalIgnoreCase) == false
                        && ext.Equals(".bat", StringComparison.OrdinalIgnoreCase) == false
                        && ext.Equals(".js", StringComparison.OrdinalIgnoreCase) == false
                        )
                    {
                        if (UpdFilter == null || UpdFilter.Contains(filename))
                        {
                            string strhash = GetFileHash(f, sha256);
                            this.LocalFilesHash.Add(filename, strhash);
                            var ver = GetFileVer(f);
                            this.LocalFilesVer.Add(filename, ver);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs one GetAndCompare on the thread pool. The returned Task does not expose the 0/-1
        /// result.
        /// </summary>
        public Task CheckOnce(CancellationToken token)
        {
            return Task.Run(() => GetAndCompare(token), token);
        }

        /// <summary>
        /// Reuses the caller's SHA256 instance across files and hashes the whole stream.
        /// </summary>
        private string GetFileHash(string f, SHA256 sha256)
        {
            using (var stream = File.OpenRead(f))
            {
                var bhash = sha256.ComputeHash(stream);
                return HashToStr(bhash);
            }
        }

        /// <summary>
        /// Does nothing when no hashes were collected. GetFilesHash or CompareHashes must have
        /// filled the dictionaries first.
        /// </summary>
        public void SaveFilesHash()
        {
            var FileName = System.IO.Path.Combine(this.HomeDir, this.filehash);
            if (this.LocalFilesHash.Any())
            {
                File.WriteAllLines(FileName, this.LocalFilesHash.Select(r => r.Value + ";" + r.Key + ";" + this.LocalFilesVer[r.Key]?.ToString()));                
            }            
        }

        private List<string> CompareHashes(Dictionary<string, Tuple<string, Version>> fromServer)
        {
            if (LocalFilesHash == null)
                GetFilesHash(new HashSet<string>(fromServer.Keys));

            List<string> fupdate = new List<string>();
            foreach (var r in fromServer)
            {
                // The hash comparison is ordinal and HashToStr emits lowercase, so server hashes
                // only match when written in lowercase hex.
                if (!LocalFilesHash.TryGetValue(r.Key, out var hashvalue) || !string.Equals(hashvalue, r.Value.Item1))
                {
                    if (!LocalFilesVer.TryGetValue(r.Key, out var ver) || ver <= r.Value.Item2)
                    {
                        Trace("Need to update " + r.Key + " to ver." + r.Value.Item2?.ToString() + ", local hash: " + hashvalue);
                        fupdate.Add(r.Key);
                    }
                }
            }
            return fupdate;
        }

        /// <summary>
        /// Empties the update folders, then fetches each file from UpdateUrl + "files/" with
        /// backslashes turned into slashes. Non-200 replies are skipped silently. After a write,
        /// the local dictionaries take the downloaded file's hash and version, so the next compare
        /// treats it as current.
        /// </summary>
        private void DownloadUpdates(IEnumerable<string> fupdate, CancellationToken token)
        {
            if (string.IsNullOrEmpty(this.UpdatesDir))
                return;

            if (!fupdate.Any())
                return;

            PrepareSubDirStruct();

            foreach (var f in fupdate)
            {
                string filename = System.IO.Path.Combine(this.UpdatesDir, f);
                // Names come from the server list, so one such as ..\x.dll that resolves outside
                // the updates folder is skipped.
                if (!IsInsideDir(this.UpdatesDir, filename))
                {
                    Trace("skip file outside of updates folder: " + f);
                    continue;
                }

                Trace("download file " + f);

                // Blocks on Result, so the calling thread waits for each download in turn.
                var response = installClient.GetAsync(UpdateUrl + "files/" + f.Replace('\\', '/'), token);
                if (response.Result.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var content = response.Result.Content.ReadAsByteArrayAsync().Result;
                    try
                    {
                        File.WriteAllBytes(filename, content);
                        using (var sha256 = SHA256.Create())
                        {
                            var bhash = sha256.ComputeHash(content);
                            LocalFilesHash[f] = HashToStr(bhash);
                            this.LocalFilesVer[f] = this.GetFileVer(filename);
                        }

                    }
                    catch (Exception e)
                    {
                        Trace("Error downloading: " + e.Message);
                    }
                }
            }
            Trace("download complete.");
        }

        private static bool IsInsideDir(string dir, string path)
        {
            var baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private Version GetFileVer(string filePath)
        {
            var fileVersion = FileVersionInfo.GetVersionInfo(filePath);
            // Builds the version from the four numeric parts, so a file without version resources
            // gives 0.0.0.0.
            return new Version(fileVersion.FileMajorPart, fileVersion.FileMinorPart,  fileVersion.FileBuildPart, fileVersion.FilePrivatePart);
        }

        private static string HashToStr(byte[] bhash)
        {
            // For example, bytes 0xAB, 0x01 become "AB-01", then "ab01".
            return BitConverter.ToString(bhash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Ensures the updates folder has html, html\css, html\js and locales. Only files directly
        /// in those five folders are cleared.
        /// </summary>
        private void PrepareSubDirStruct()
        {
            DirectoryInfo DIUpdate = new DirectoryInfo(this.UpdatesDir);
            DirectoryInfo DIHtml = DIUpdate.CreateSubdirectory("html");
            DirectoryInfo DICss = DIHtml.CreateSubdirectory("css");
            DirectoryInfo DIJs = DIHtml.CreateSubdirectory("js");
            DirectoryInfo DIlocale = DIUpdate.CreateSubdirectory("locales");

            DeleteFiles(DIUpdate);
            DeleteFiles(DIHtml);
            DeleteFiles(DICss);
            DeleteFiles(DIJs);
            DeleteFiles(DIlocale);
        }

        private void DeleteFiles(DirectoryInfo di)
        {
            try
            {
                foreach(var fi in di.GetFiles())
                {
                    // log.txt is kept so the Trace history survives each download round.
                    if(fi.Name != "log.txt")
                        fi.Delete();
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Installs by extension group in a fixed order. Files with other extensions stay in the
        /// updates folder.
        /// </summary>
        private void InstallUpdates(string HomeDir, string UpdatesDir)
        {
            if (string.IsNullOrEmpty(UpdatesDir))
                return;

            InstallUpdates(HomeDir, UpdatesDir, "*.dll");
            InstallUpdates(HomeDir, UpdatesDir, "*.bin");
            InstallUpdates(HomeDir, UpdatesDir, "*.exe");
            InstallUpdates(HomeDir, UpdatesDir, "*.html");
            InstallUpdates(HomeDir, UpdatesDir, "*.css");
            InstallUpdates(HomeDir, UpdatesDir, "*.js");
            InstallUpdates(HomeDir, UpdatesDir, "*.pak");
            Trace("update complete");
        }

        private void InstallUpdates(string HomeDir, string UpdatesDir, string pattern)
        {
            DirectoryInfo DIUpdate = new DirectoryInfo(UpdatesDir);
            if (!DIUpdate.Exists)
                return;

            // Seconds since midnight are used as the backup suffix. For example, 13:00:05 gives
            // 46805, so the backup ends in .old_46805; the value is computed once per pattern.
            var seconds = (int)(DateTime.Now - DateTime.Today).TotalSeconds;
            foreach (FileInfo fi in DIUpdate.GetFiles(pattern, SearchOption.AllDirectories))
            {
                try
                {
                    // Maps the path relative to the updates folder onto the same path under
                    // HomeDir.
                    var relativeName = fi.FullName.Substring(UpdatesDir.Length + 1);
                    var filename = System.IO.Path.Combine(HomeDir, relativeName);

                    // Skips the file when the home copy has a higher version.
                    if (!this.FileVersionIsUpOrEq(filename, fi.FullName))
                        continue;

                    Trace("install update: " + filename);

                    // The backup sits beside the new file in the updates folder, not in HomeDir.
                    var oldfilename = fi.FullName + ".old_" + seconds;
                    try
                    {
                        // The old copy is moved out first, then the new one moved in. If the
                        // second move fails, the block below moves the backup back.
                        if (File.Exists(filename))
                            File.Move(filename, oldfilename);
                        fi.MoveTo(filename);

                    }
                    catch (Exception e)
                    {
                        Trace("error install update: " + e.Message);
                    }
                    try
                    {
                        // Success is judged only by a file existing at the target, and NeedRestart
                        // is set for each installed file.
                        if (System.IO.File.Exists(filename) == false)
                        {
                            if (System.IO.File.Exists(oldfilename))
                            {
                                Trace("restore from backup to: " + filename);
                                System.IO.File.Move(oldfilename, filename);
                            }
                            else
                            {
                                Trace("unable to restore: " + filename);
                            }
                        }
                        else
                        {
                            NeedRestart = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Trace("error to restore: " + e.Message);
                    }
                }
                catch (Exception e)
                {
                    Trace("error to install: " + e.Message);
                }
            }
        }

        private bool FileVersionIsUpOrEq(string oldFile, string newFile)
        {
            if (!File.Exists(oldFile))
                return true;

            FileVersionInfo fvNew = System.Diagnostics.FileVersionInfo.GetVersionInfo(newFile);
            FileVersionInfo fvOld = System.Diagnostics.FileVersionInfo.GetVersionInfo(oldFile);
            if (fvOld == null || fvOld.FileVersion == null)
                return true;

            Version verOld = new Version(fvOld.FileVersion);
            Version verNew = new Version(fvNew.FileVersion);
            var ret = verOld <= verNew;
            Trace((ret ? "Update " : "Skip update ") + oldFile + ": " + fvOld.FileVersion + " -> " + fvNew.FileVersion);
            return ret;
        }
        private Dictionary<string, Tuple<string, Version>> GetListFromServer(CancellationToken token)
        {
            // Returns a map from relative name to server hash and version.
            var response = installClient.GetAsync(UpdateUrl + filehash, token);
            var liststr = response.Result.Content.ReadAsStringAsync().Result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Each line splits on ';' into hash, relative name and version. Lines with one field
            // are dropped, while a malformed version or a duplicate name throws, which
            // GetAndCompare turns into -1.
            return liststr.Select(n => n.Split(';')).Where(n => n.Length > 1).ToDictionary(n => n[1], n => new Tuple<string, Version>(n[0], Version.Parse(n[2])));
        }
    }

}
