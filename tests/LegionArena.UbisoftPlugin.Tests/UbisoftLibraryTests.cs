/*
 * Tests UbisoftLibrary against a fake launcher laid down on the real machine: a random temp
 * folder, a protobuf configurations file of product YAML, and registry keys under HKLM and HKCU.
 * Each test builds its fixture with InstallLauncher and InstallGame, then creates fresh libraries
 * whose storage lives in the same folder. The tests check listing, installed detection, login
 * state, install hand-off and launch counting. Dispose deletes the keys and the folder after each
 * test; because the keys are machine-wide, parallel runs are turned off and HKLM must be writable.
 */
using LegionArena.Core.GameLibrary;
using LegionArena.Core.Registry;
using LegionArena.Core.Storage;
using Microsoft.Win32;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegionArena.UbisoftPlugin.Tests
{
    public class UbisoftLibraryTests : IDisposable
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Uplay";
        private const string Installs = @"SOFTWARE\ubisoft\Launcher\Installs";
        private const string Login = @"SOFTWARE\Evritra\LegionArena\Ubisoft";
        /// <summary>
        /// Minimal start_game block; a product without one is left out (product 6 below), so every
        /// product meant to be listed carries it.
        /// </summary>
        private const string Start = "start_game: {online: {executables: []}}";
        /// <summary>
        /// Random per-instance folder holding the launcher, the game folders and the storage, so no
        /// test sees another's files.
        /// </summary>
        private readonly string temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public void Dispose()
        {
            // The false argument tolerates keys that a test never created.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall, false);
            Registry.LocalMachine.DeleteSubKeyTree(Installs, false);
            Registry.CurrentUser.DeleteSubKeyTree(Login, false);
            Directory.Delete(temp, true);
        }

        private string ConfigurationsFile => Path.Combine(temp, "launcher", "cache", "configuration", "configurations");

        /// <summary>
        /// Each call gives a new library over the same storage folder, so it sees what earlier
        /// libraries cached.
        /// </summary>
        private async Task<UbisoftLibrary> CreateLibrary()
        {
            var library = new UbisoftLibrary(new WindowsRegistry(RegistryView.Registry32), new WindowsRegistry(RegistryView.Registry64), new DataProtectionStorage(Path.Combine(temp, "storage")));
            await library.InitializeAsync();
            return library;
        }

        /// <summary>
        /// The Uninstall key's InstallLocation is how the library finds the launcher; each product
        /// id serves as both UplayId and InstallId.
        /// </summary>
        private void InstallLauncher(params (uint id, string yaml)[] products)
        {
            var file = ConfigurationsFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Registry.LocalMachine.CreateSubKey(Uninstall).SetValue("InstallLocation", Path.Combine(temp, "launcher"));
            if (products.Length == 0) return;
            using (var output = File.Create(file))
            {
                Serializer.Serialize(output, new UbisoftAppCollection
                {
                    Games = products.Select(p => new UplayGame { UplayId = p.id, InstallId = p.id, GameInfo = p.yaml }).ToList()
                });
            }
        }

        /// <summary>
        /// A game counts as installed through an InstallDir value under Installs\&lt;id&gt; that
        /// points at an existing folder; deleting the folder alone undoes it.
        /// </summary>
        private void InstallGame(uint id)
        {
            var folder = Directory.CreateDirectory(Path.Combine(temp, "games", id.ToString())).FullName;
            Registry.LocalMachine.CreateSubKey($@"{Installs}\{id}").SetValue("InstallDir", folder);
        }

        /// <summary>
        /// Logged out, the listing is expected to hold installed games only; a listing that did not
        /// complete fails the test.
        /// </summary>
        private async Task<List<GameInfo>> ListGames(bool loggedIn = true)
        {
            var library = await CreateLibrary();
            if (loggedIn) library.Login(new Dictionary<string, object>());
            var list = await library.GetLatestGamesAsync();
            Assert.True(list.IsCompleted);
            return list.GamesMetadata.ToList();
        }

        [Fact]
        public async Task ListGamesReadsConfigurationsLocalizesAndMarksInstalled()
        {
            // Product 1 gets its name and thumbnail from localization keys k1 and k2, so Quest™
            // must come out as Quest and thumb.jpg as an assets URL; product 2 has a literal name
            // and no thumbnail, which leaves Icon null.
            InstallLauncher((1, $"root: {{name: k1, thumb_image: k2, background_image: bg.jpg, {Start}}}\nlocalizations: {{default: {{k1: Quest™, k2: thumb.jpg}}}}"),
                (2, $"root: {{name: Racer, {Start}}}"));
            InstallGame(2);

            var games = await ListGames();

            Assert.Equal(new[] { "1", "2" }, games.Select(g => g.Id));
            Assert.Equal("Quest", games[0].Name);
            Assert.EndsWith("/assets/thumb.jpg", games[0].Icon);
            Assert.StartsWith("https://", games[0].BackgroundImage);
            Assert.Null(games[1].Icon);
            Assert.Equal(new[] { GameStatusType.Uninstalled, GameStatusType.Installed }, games.Select(g => g.Status).ToArray());
            Assert.True(File.Exists(Path.Combine(temp, "storage", "UbisoftCachedData")));
        }

        [Fact]
        public async Task InstalledGamesListsOnlyInstalledOnes()
        {
            InstallLauncher((1, $"root: {{name: Quest, {Start}}}"), (2, $"root: {{name: Racer, {Start}}}"));
            InstallGame(2);

            var games = await (await CreateLibrary()).GetInstalledGamesAsync();

            Assert.Equal("2", Assert.Single(games).Id);
        }

        [Fact]
        public async Task LauncherIsDetectedThroughTheRegistry()
        {
            // Without the Uninstall key the library is disabled and listing fails with
            // LibraryNotInstalled.
            var library = await CreateLibrary();
            Assert.False(await library.IsEnabledAsync());
            var list = await library.GetLatestGamesAsync();
            Assert.False(list.IsCompleted);
            Assert.Equal(GameLibraryExceptionType.LibraryNotInstalled, list.ErrorType);

            // The same instance turns enabled once the key exists, so detection is not fixed at
            // construction.
            InstallLauncher();
            Assert.True(await library.IsEnabledAsync());
        }

        [Fact]
        public async Task LoginAndLogoutSetTheConnectionFlag()
        {
            var library = await CreateLibrary();
            Assert.False(await library.IsConnectedAsync());
            Assert.True(library.Login(new Dictionary<string, object>()));
            Assert.True(await library.IsConnectedAsync());
            await library.DisconnectAsync();
            Assert.False(await library.IsConnectedAsync());
        }

        [Fact]
        public async Task InstallHandsTheInstallActionToTheHost()
        {
            var library = await CreateLibrary();
            Action handed = null;
            // Only captures the action, showing that the library hands it off instead of acting
            // itself.
            library.GameInstalling += action => handed = action;

            await library.ShowGameInstallingStatusAsync("1");

            Assert.NotNull(handed);
            handed();
        }

        [Fact]
        public async Task LaunchIsRecordedInTheCache()
        {
            InstallLauncher((1, $"root: {{name: Quest, {Start}}}"));
            // This first listing caches the game, and the launch on a new library then updates
            // that cached entry.
            await ListGames();
            await (await CreateLibrary()).LaunchGameAsync("1");
            var file = ConfigurationsFile;
            var saved = File.ReadAllBytes(file);
            // A corrupt configurations file makes the next listing fail; after the file is
            // restored, the asserts below show that the failure left the cached count intact.
            File.WriteAllText(file, "malformed");
            Assert.False((await (await CreateLibrary()).GetLatestGamesAsync()).IsCompleted);
            File.WriteAllBytes(file, saved);

            var game = Assert.Single(await ListGames());

            Assert.Equal(1, game.PlayCount);
            Assert.NotNull(game.LastActivity);
        }

        [Fact]
        public async Task AddonsUlcThirdPartyAndStartlessProductsAreLeftOut()
        {
            // Kept are 2 and 1, which is also an addon of 2, while 3, the addon listed after 2, is
            // dropped; 4 goes as ULC, 5 as third-party, 6 for lacking start_game and 7 because its
            // name localizes to an empty string.
            InstallLauncher((1, $"root: {{name: Early addon, {Start}}}"),
                (2, $"root: {{name: Quest, {Start}, addons: [{{id: 1}}, {{id: 3}}]}}"),
                (3, $"root: {{name: Late addon, {Start}}}"),
                (4, $"root: {{name: Ulc, is_ulc: true, {Start}}}"),
                (5, $"root: {{name: Other, third_party_platform: {{name: x}}, {Start}}}"),
                (6, "root: {name: No start}"),
                (7, $"root: {{name: k, {Start}}}\nlocalizations: {{default: {{k: ''}}}}"));

            var games = await ListGames();

            Assert.Equal(new[] { "Early addon", "Quest" }, games.Select(g => g.Name));
        }

        [Fact]
        public async Task LoggedOutListsInstalledGamesAndUninstallIsSeen()
        {
            InstallLauncher((1, $"root: {{name: Quest, {Start}}}"), (2, $"root: {{name: Racer, {Start}}}"));
            InstallGame(2);

            Assert.Equal("2", Assert.Single(await ListGames(loggedIn: false)).Id);

            await ListGames();
            // Removing only the folder must turn product 2 Uninstalled, both in a later listing
            // and in GetInstalledGamesAsync, while its InstallDir key remains.
            Directory.Delete(Path.Combine(temp, "games", "2"));
            Assert.Equal(GameStatusType.Uninstalled, (await ListGames()).Single(g => g.Id == "2").Status);
            Assert.Empty(await (await CreateLibrary()).GetInstalledGamesAsync());
        }

        [Fact]
        public async Task MissingConfigurationsFileGivesAnEmptyList()
        {
            // Launcher key present but no configurations file: the listing still completes, with
            // no games.
            InstallLauncher();

            Assert.Empty(await ListGames());
        }
    }
}
