/*
 * Runs the updater against a real local server process. Each test lays out files under a fresh
 * temporary root: home is the installed folder, app is the local app folder and server/install is
 * the published tree. It then checks the resulting files, the updates log and the raised events.
 * Serve must run first, since it starts the server and sets the static UpdateUrl. AutoUpdate is
 * also static, and each test sets it before checking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Updater;
using Xunit;

public class CheckUpdateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary tree, which Dispose deletes with all its contents.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("updater-").FullName;
    private Process server;

    public void Dispose()
    {
        // Both calls are skipped when Serve never ran. Kill(true) stops the server together with
        // its child processes.
        server?.Kill(true);
        server?.WaitForExit();
        Directory.Delete(root, true);
    }

    // Starts stubs/update-server over root/server with these list lines, and points UpdateUrl at it.
    private CheckUpdate Serve(params string[] list)
    {
        // The list is written before the server starts, so it is already present at the first
        // request.
        Write("server/install/filehash.txt", string.Join(Environment.NewLine, list));
        // Binding to port 0 lets the OS choose a free port. The listener is stopped straight away
        // so the server process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dir = AppContext.BaseDirectory;
        // Walks up from the test output folder until a stubs/update-server file is found.
        while (!File.Exists(Path.Combine(dir, "stubs", "update-server")))
            dir = Path.GetDirectoryName(dir);
        server = Process.Start(Path.Combine(dir, "stubs", "update-server"), new[] { Path.Combine(root, "server"), port.ToString() });
        // Retries up to 100 times, 100 ms apart. On the 101st failure the filter no longer
        // matches, so the SocketException fails the test.
        for (var tries = 0; ; tries++)
        {
            try { new TcpClient("127.0.0.1", port).Dispose(); break; }
            catch (SocketException) when (tries < 100) { Thread.Sleep(100); }
        }
        CheckUpdate.UpdateUrl = "http://127.0.0.1:" + port + "/install/";
        Directory.CreateDirectory(Path.Combine(root, "home"));
        // Home is created here while app is left absent, so tests can check whether app/updates
        // appears.
        return new CheckUpdate(Path.Combine(root, "home"), Path.Combine(root, "app"));
    }

    // A list line for the file that the server holds under this name.
    private string Listed(string name, string version) => Sha256(Path.Combine(root, "server/install/files", name)) + ";" + name + ";" + version;

    private string Place(string name)
    {
        var path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        return path;
    }

    private string Write(string name, string text)
    {
        var path = Place(name);
        File.WriteAllText(path, text);
        return path;
    }

    // Copies a DLL of the test's own folder, which carries a real file version.
    private void Copy(string dll, string name) => File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Place(name));

    /// <summary>
    /// Gives the lowercase hex SHA-256 digest, which is the form Listed writes and the assertions
    /// compare.
    /// </summary>
    private static string Sha256(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();

    [Fact]
    public void SaveFilesHashListsFilteredFilesInServerFormat()
    {
        var a = Write("a.dll", "one");
        Write("b.dll", "two");
        Write("c.txt", "three");
        var updater = new CheckUpdate(root, null);

        updater.GetFilesHash(new HashSet<string> { "a.dll", "c.txt" });
        updater.SaveFilesHash();

        Assert.Equal(new[] { Sha256(a) + ";a.dll;0.0.0.0" }, File.ReadAllLines(Path.Combine(root, "filehash.txt")));
    }

    [Fact]
    public void GetFilesHashWithoutFilterTakesTheBuiltInList()
    {
        // With no filter, Updater.dll is expected in the output and other.dll is not.
        var listed = Write("Updater.dll", "one");
        Write("other.dll", "two");
        var updater = new CheckUpdate(root, null);

        updater.GetFilesHash();
        updater.SaveFilesHash();

        Assert.Equal(new[] { Sha256(listed) + ";Updater.dll;0.0.0.0" }, File.ReadAllLines(Path.Combine(root, "filehash.txt")));
    }

    [Fact]
    public async Task CheckOnceListsChangedAndMissingFilesWithoutDownloading()
    {
        Write("home/same.dll", "same");
        Write("home/changed.dll", "old");
        Write("server/install/files/same.dll", "same");
        Write("server/install/files/changed.dll", "new");
        Write("server/install/files/missing.dll", "missing");
        // same.dll matches by hash and is expected to be absent from HasUpdates.
        var updater = Serve(Listed("same.dll", "0.0.0.0"), Listed("changed.dll", "0.0.0.0"), Listed("missing.dll", "0.0.0.0"));
        CheckUpdate.AutoUpdate = false;
        var events = new List<(bool hasUpdates, string file)>();
        updater.CheckUpdateEvent += (sender, hasUpdates, needRestart, file) => events.Add((hasUpdates, file));

        await updater.CheckOnce(CancellationToken.None);

        Assert.Equal(new[] { "changed.dll", "missing.dll" }, updater.HasUpdates.OrderBy(f => f));
        // A single event is expected for the whole check, naming one of the files that have
        // updates.
        var raised = Assert.Single(events);
        Assert.True(raised.hasUpdates);
        Assert.Contains(raised.file, updater.HasUpdates);
        // With AutoUpdate off, no app/updates folder may appear and the home file must stay
        // unchanged.
        Assert.False(Directory.Exists(Path.Combine(root, "app", "updates")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "home", "changed.dll")));
    }

    [Fact]
    public async Task AutoUpdateInstallsDownloadsKeepsBackupAndSkipsNamesOutsideUpdates()
    {
        Write("home/changed.dll", "old");
        Write("server/install/files/changed.dll", "new");
        Write("server/install/files/added.bin", "added");
        Write("server/outside.bin", "outside");
        // The third name points outside the served folder, so it is expected to be logged and
        // skipped.
        var updater = Serve(Listed("changed.dll", "0.0.0.0"), Listed("added.bin", "0.0.0.0"), "0;../outside.bin;0.0.0.0");
        CheckUpdate.AutoUpdate = true;

        await updater.CheckOnce(CancellationToken.None);

        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "home", "changed.dll")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(root, "home", "added.bin")));
        Assert.True(updater.NeedRestart);
        var updates = Path.Combine(root, "app", "updates");
        // The replaced file is expected to survive in app/updates as a backup named
        // changed.dll.old_ followed by a suffix.
        Assert.Equal("old", File.ReadAllText(Assert.Single(Directory.GetFiles(updates, "changed.dll.old_*"))));
        Assert.False(File.Exists(Path.Combine(root, "app", "outside.bin")));
        var log = File.ReadAllText(Path.Combine(updates, "log.txt"));
        Assert.Contains("skip file outside of updates folder: ../outside.bin", log);
        Assert.Contains("install update: " + Path.Combine(root, "home", "changed.dll"), log);

        // After the install, changed.dll is current, so the log must still hold only one download
        // of it.
        await updater.CheckOnce(CancellationToken.None);

        var downloads = File.ReadAllLines(Path.Combine(updates, "log.txt")).Where(l => l.EndsWith("download file changed.dll"));
        Assert.Single(downloads);
    }

    [Fact]
    public async Task VersionsKeepNewerLocalFiles()
    {
        Copy("xunit.core.dll", "home/newer.dll");
        Copy("xunit.core.dll", "home/kept.dll");
        Copy("Updater.dll", "server/install/files/newer.dll");
        Copy("Updater.dll", "server/install/files/kept.dll");
        var updater = Serve(Listed("newer.dll", "1.0.0.0"), Listed("kept.dll", "99.0.0.0"));
        CheckUpdate.AutoUpdate = true;

        await updater.CheckOnce(CancellationToken.None);

        Assert.Equal(new[] { "kept.dll" }, updater.HasUpdates);
        // kept.dll is expected to be downloaded but not installed, so no restart is flagged.
        Assert.True(File.Exists(Path.Combine(root, "app", "updates", "kept.dll")));
        Assert.Equal(Sha256(Path.Combine(AppContext.BaseDirectory, "xunit.core.dll")), Sha256(Path.Combine(root, "home", "kept.dll")));
        Assert.False(updater.NeedRestart);
    }

    [Fact]
    public void StartCheckerRaisesTheEventByItself()
    {
        Write("server/install/files/missing.dll", "missing");
        var updater = Serve(Listed("missing.dll", "0.0.0.0"));
        CheckUpdate.AutoUpdate = false;
        using var raised = new ManualResetEventSlim();
        updater.CheckUpdateEvent += (sender, hasUpdates, needRestart, file) => raised.Set();

        updater.StartChecker();

        // StartChecker works in the background, so the test waits up to 30 seconds for the
        // handler's signal.
        Assert.True(raised.Wait(TimeSpan.FromSeconds(30)));
        updater.Cancel();
    }
}
