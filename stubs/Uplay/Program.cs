// Stand-in for the Ubisoft launcher, which is not rebuilt: it lays down what the launcher leaves
// on a machine (its folder, configurations file and registry values) and takes uplay:// links.
using LegionArena.UbisoftPlugin;
using Microsoft.Win32;
using ProtoBuf;
using System;
using System.IO;
using System.Linq;

static class Program
{
    const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Uplay";
    const string InstallsPath = @"SOFTWARE\ubisoft\Launcher\Installs\";

    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: Uplay.exe FOLDER PRODUCT.yml... | uplay://install/ID | uplay://launch/ID");
            return 1;
        }
        var link = args[0];
        if (link.StartsWith("uplay://install/"))
        {
            var id = link.Substring("uplay://install/".Length);
            var folder = Path.Combine((string)Registry.LocalMachine.OpenSubKey(UninstallPath).GetValue("InstallLocation"), "games", id);
            // Only makes an empty folder and records InstallDir; the real launcher also downloads
            // the game into it.
            Directory.CreateDirectory(folder);
            Registry.LocalMachine.CreateSubKey(InstallsPath + id).SetValue("InstallDir", folder);
            Console.WriteLine($"installed game {id} in {folder}");
        }
        else if (link.StartsWith("uplay://launch/"))
        {
            // Only prints; the real launcher starts the game for this link.
            Console.WriteLine($"launching game {link.Substring("uplay://launch/".Length)}");
        }
        else
        {
            var root = Path.GetFullPath(link);
            var collection = new UbisoftAppCollection
            {
                Games = args.Skip(1).Select(file =>
                {
                    var id = uint.Parse(Path.GetFileNameWithoutExtension(file));
                    return new UplayGame { UplayId = id, InstallId = id, GameInfo = File.ReadAllText(file) };
                }).ToList()
            };
            var configFile = Path.Combine(root, "cache", "configuration", "configurations");
            Directory.CreateDirectory(Path.GetDirectoryName(configFile));
            using (var output = File.Create(configFile)) Serializer.Serialize(output, collection);
            Registry.LocalMachine.CreateSubKey(UninstallPath).SetValue("InstallLocation", root);
            Console.WriteLine($"installed the launcher in {root} with {collection.Games.Count} products");
        }
        return 0;
    }
}
