using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Updater;
using Xunit;

public class CheckUpdateTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("updater-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Write(string name, string text)
    {
        var path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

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
        var listed = Write("Updater.dll", "one");
        Write("other.dll", "two");
        var updater = new CheckUpdate(root, null);

        updater.GetFilesHash();
        updater.SaveFilesHash();

        Assert.Equal(new[] { Sha256(listed) + ";Updater.dll;0.0.0.0" }, File.ReadAllLines(Path.Combine(root, "filehash.txt")));
    }
}
