// A host program's part: hash a release folder, or check a home folder once or in the background.
//   hash <folder> [name ...]
//   check <homeDir> <localAppDir> <url> [auto]
//   watch <homeDir> <localAppDir> <url> [auto]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Updater;

if (args[0] == "hash")
{
    var folder = Path.GetFullPath(args[1]);
    var publisher = new CheckUpdate(folder, null);
    publisher.GetFilesHash(args.Length > 2 ? new HashSet<string>(args.Skip(2)) : null);
    publisher.SaveFilesHash();
    Console.WriteLine(Path.Combine(folder, "filehash.txt"));
    return;
}

CheckUpdate.UpdateUrl = args[3];
CheckUpdate.AutoUpdate = args.Length > 4 && args[4] == "auto";
var updater = new CheckUpdate(Path.GetFullPath(args[1]), Path.GetFullPath(args[2]));
updater.CheckUpdateEvent += (sender, hasUpdates, needRestart, filename) =>
    Console.WriteLine($"CheckUpdateEvent: hasUpdates={hasUpdates} needRestart={needRestart} filename={filename}");

if (args[0] == "check")
{
    updater.CheckOnce(CancellationToken.None).Wait();
    Console.WriteLine("HasUpdates: " + string.Join(", ", updater.HasUpdates ?? new List<string>()));
    Console.WriteLine("NeedRestart: " + updater.NeedRestart);
}
else
{
    updater.StartChecker();
    Console.ReadLine();
    updater.Cancel();
}
