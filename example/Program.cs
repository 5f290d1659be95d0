// The host's part: creates the Ubisoft library as the launcher program does and runs one job.
using LegionArena.Core.GameLibrary;
using LegionArena.Core.Registry;
using LegionArena.Core.Storage;
using LegionArena.UbisoftPlugin;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Reads the first argument as a command, makes one matching call on the Ubisoft library and prints
/// what comes back. The install and launch commands also need a game id as the second argument, and
/// a missing or unknown word prints the usage line. The library is wired to registry and storage,
/// and its cache is loaded, before any command runs.
/// </summary>
static class Program
{
    static async Task Main(string[] args)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LegionArena");
        // The 32-bit registry view is passed first and the 64-bit one second; cached data is kept
        // encrypted for the current user under ApplicationData\LegionArena.
        var library = new UbisoftLibrary(new WindowsRegistry(RegistryView.Registry32), new WindowsRegistry(RegistryView.Registry64), new DataProtectionStorage(folder));
        // The library hands install work to this event instead of doing it itself; running the
        // action at once makes the install command take effect here.
        library.GameInstalling += action => action();
        await library.InitializeAsync();
        switch (args.Length > 0 ? args[0] : "")
        {
            case "games":
                var list = await library.GetLatestGamesAsync();
                // A missing launcher shows up here as LibraryNotInstalled.
                if (!list.IsCompleted) Console.WriteLine($"{library.Name}: {list.ErrorType}");
                else Print(list.GamesMetadata);
                break;
            case "installed":
                Print(await library.GetInstalledGamesAsync());
                break;
            case "status":
                Console.WriteLine($"enabled: {await library.IsEnabledAsync()}, connected: {await library.IsConnectedAsync()}");
                break;
            case "login":
                library.Login(new Dictionary<string, object>());
                break;
            case "logout":
                await library.DisconnectAsync();
                break;
            case "install" when args.Length > 1:
                await library.ShowGameInstallingStatusAsync(args[1]);
                break;
            case "launch" when args.Length > 1:
                await library.LaunchGameAsync(args[1]);
                break;
            default:
                Console.WriteLine("usage: Example.exe games | installed | status | login | logout | install ID | launch ID");
                break;
        }
    }

    static void Print(IEnumerable<GameInfo> games)
    {
        foreach (var game in games)
        {
            Console.WriteLine($"{game.Id} | {game.Name} | {game.Status} | {game.Icon} | {game.BackgroundImage} | played {game.PlayCount} | last {game.LastActivity}");
        }
    }
}
