/*
 * Builds a game list from a launcher's local install by reading the launcher's install directory
 * from the registry and then decoding its protobuf configuration cache, whose entries each embed a
 * YAML product description. Those descriptions are filtered down to launchable base games,
 * localized, and turned into GameInfo items, with installed status taken from per-game registry
 * entries. GetLatestGamesAsync merges the fresh list with the cached Games under gamesSemaphore
 * and persists it, while GetInstalledGames only reads. Login state is a boolean in the current
 * user's registry hive. Install and launch both open launcher URIs with Process.Start inside
 * actions handed to other code to run.
 */
using LegionArena.Core.GameLibrary;
using LegionArena.Core.Ioc;
using LegionArena.Core.Logging;
using LegionArena.Core.Registry;
using LegionArena.Core.Storage;
using Microsoft.Win32;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Serializer = ProtoBuf.Serializer;

namespace LegionArena.UbisoftPlugin
{
    public class UbisoftLibrary : BaseLibrary
    {
        /// <summary>
        /// Machine-wide reads try this view first and fall back to registry64; the login flag is
        /// read and written through this view only.
        /// </summary>
        private readonly IRegistry registry32;
        private readonly IRegistry registry64;
        private const string UBISOFT_DATA_PROTECTION_KEY = "UbisoftCachedData";
        private const string UBISOFT_REGISTRY_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Uplay";
        /// <summary>
        /// The trailing backslash lets CheckGameInstalledById append a game id directly, so id 635
        /// gives the key Installs\635.
        /// </summary>
        private const string UBISOFT_GAME_REGISTRY_PATH = @"SOFTWARE\ubisoft\Launcher\Installs\";
        /// <summary>
        /// Relative to the launcher's install directory found by GetInstalledPath.
        /// </summary>
        private const string UBISOFT_CONFIGURATION_PATH = @"cache\configuration\configurations";
        private const string UBISOFT_GAME_INSTALLED_KEY = "InstallDir";
        private const string UBISOFT_REGISTRY_KEY = "InstallLocation";
        /// <summary>
        /// Image names from the product schema are appended to this prefix by SpliceImageAddress.
        /// </summary>
        private const string UBISOFT_IMAGES_BASE_URL = "https://ubistatic3-a.akamaihd.net/orbit/uplay_launcher_3_0/assets/";
        private const string LEGION_ARENA_REGISTRY = @"SOFTWARE\Evritra\LegionArena\Ubisoft";
        private const string UBISOFT_LOGIN_KEY = "isLoggedIn";

        /// <summary>
        /// The two registry arguments are tagged x86 and x64, and the class reads the first before
        /// falling back to the second.
        /// </summary>
        public UbisoftLibrary([PreferredParameter("x86")] IRegistry registry32, [PreferredParameter("x64")] IRegistry registry64, IDataProtectionStorage dataProtectionStorage) : base(dataProtectionStorage)
        {
            this.registry32 = registry32;
            this.registry64 = registry64;
        }

        public override string Name => "ubisoft";

        protected override string StorageKey => UBISOFT_DATA_PROTECTION_KEY;

        /// <summary>
        /// Subscribers receive the action that actually opens the install URI; with no subscriber
        /// nothing is started.
        /// </summary>
        public override event Action<Action> GameInstalling;
        
        public override async Task<GameList> GetLatestGamesAsync()
        {
            // Not enabled means the launcher's install directory is missing or its registry value
            // can't be read.
            if (!await IsEnabledAsync())
            {
                return new GameList
                {
                    IsCompleted = false,
                    ErrorType = GameLibraryExceptionType.LibraryNotInstalled,
                    GamesMetadata = Enumerable.Empty<GameInfo>()
                };
            }

            var games = await GetUbisoftGames();
            // A failed read is reported, and the cache is left as it is.
            if (games == null)
            {
                return new GameList { IsCompleted = false, GamesMetadata = Enumerable.Empty<GameInfo>() };
            }
            // While logged out, uninstalled titles are dropped here, so they also vanish from the
            // stored cache below.
            if (!await IsConnectedAsync())
            {
                games = games.Where(game => game.Status == GameStatusType.Installed);
            }

            try
            {
                await gamesSemaphore.WaitAsync();
                // Each fresh game copies activity, play count and playtime from the cached game
                // with the same Id. Cached games absent from the fresh read are not carried over,
                // so a title removed from the config file leaves the cache on the next refresh.
                Games = games.Select(game =>
                {
                    var cachedGame = Games.FirstOrDefault(cachedGame => cachedGame.Id == game.Id);
                    if (cachedGame != null)
                    {
                        game.LastActivity = cachedGame.LastActivity;
                        game.PlayCount = cachedGame.PlayCount;
                        game.Playtime = cachedGame.Playtime;
                        // A fresh read only reports Installed or Uninstalled; a cached status other
                        // than Installed wins over Uninstalled, so a state set elsewhere survives.
                        if (game.Status != GameStatusType.Installed && cachedGame.Status != GameStatusType.Installed) game.Status = cachedGame.Status;
                    }
                    return game;
                }).ToList();
                // The merged list is written under the same key StorageKey returns, so the base
                // class can reload it.
                await dataProtectionStorage.WriteAsync(UBISOFT_DATA_PROTECTION_KEY, Games);
                return new GameList
                {
                    IsCompleted = true,
                    GamesMetadata = ConvertSpecialCharacters(Games)
                };
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        /// <summary>
        /// A missing or unreadable login value counts as logged out.
        /// </summary>
        public override Task<bool> IsConnectedAsync()
        {
            if (registry32.Read(RegistryHive.CurrentUser, LEGION_ARENA_REGISTRY, UBISOFT_LOGIN_KEY, out bool isLoggedIn))
            {
                return Task.FromResult(isLoggedIn);
            }
            return Task.FromResult(false);
        }

        protected override Task OnDisconnectAsync()
        {
            registry32.Write(RegistryHive.CurrentUser, LEGION_ARENA_REGISTRY, UBISOFT_LOGIN_KEY, false);
            return Task.CompletedTask;
        }

        public override Task<bool> IsEnabledAsync()
        {
            // Directory.Exists returns false for a null path, so a missing registry value yields
            // false rather than an exception.
            return Task.FromResult(Directory.Exists(GetInstalledPath()));
        }

        public override async Task ShowGameInstallingStatusAsync(string id)
        {
            await ExecuteInstallAsync(id);
        }

        protected override bool OnLogining(Dictionary<string, object> extra)
        {
            registry32.Write(RegistryHive.CurrentUser, LEGION_ARENA_REGISTRY, UBISOFT_LOGIN_KEY, true);
            return true;
        }

        /// <summary>
        /// The URI is opened only when a subscriber invokes the passed action; a failure there is
        /// logged and not rethrown, so the returned task has already completed.
        /// </summary>
        protected override Task ExecuteInstallAsync(string id)
        {
            GameInstalling?.Invoke(() =>
            {
                try
                {
                    Process.Start($"uplay://install/{id}");
                }
                catch (Exception e)
                {
                    Logger.Exception($"install {id} fail", e);
                }
            });
            return Task.CompletedTask;
        }

        protected override async Task<IEnumerable<GameInfo>> GetInstalledGames()
        {
            // A failed read (null) is treated as no games here, unlike GetLatestGamesAsync, which
            // reports it as incomplete.
            var games = await GetUbisoftGames() ?? Enumerable.Empty<GameInfo>();
            games = games.Where(game => game.Status == GameStatusType.Installed);
            // Returning early skips taking the semaphore when nothing is installed.
            if (games.Count() <= 0) return Enumerable.Empty<GameInfo>();
            try
            {
                await gamesSemaphore.WaitAsync();
                // Only activity fields are merged here; status is not, and neither Games nor
                // storage is changed.
                return games.Where(game => game.Status == GameStatusType.Installed).Select(game =>
                {
                    var cachedGame = Games.FirstOrDefault(cachedGame => cachedGame.Id == game.Id);
                    if (cachedGame != null)
                    {
                        game.LastActivity = cachedGame.LastActivity;
                        game.PlayCount = cachedGame.PlayCount;
                        game.Playtime = cachedGame.Playtime;
                    }
                    return game;
                }).ToList();
            }
            finally
            {
                gamesSemaphore.Release();
            }
        }

        protected override Task OnGameLaunchingAsync(string id)
        {
            ExcuteLaunchingAction(() =>
            {
                try
                {
                    Process.Start($"uplay://launch/{id}");
                }
                catch (Exception e)
                {
                    Logger.Exception($"Launching ubisoft: {id} fail", e);
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Results: null when the read throws, an empty sequence when the config file is missing or
        /// yields no games, otherwise a materialized list.
        /// </summary>
        private Task<IEnumerable<GameInfo>> GetUbisoftGames()
        {
            // The file and registry reads run off the calling thread; any failure is logged and
            // yields null instead of throwing.
            return Task.Run(() =>
            {
                try
                {
                    var ubisoftPath = GetInstalledPath();
                    var schemas = GetProductSchemasFromConfigFile(Path.Combine(ubisoftPath, UBISOFT_CONFIGURATION_PATH));
                    if (schemas.Count() > 0) return ConvertProductSchemaToGameInfo(schemas).ToList();
                }
                catch (Exception e)
                {
                    Logger.Exception("Cannot get ubisoft games from local config file.", e);
                    return null;
                }
                return Enumerable.Empty<GameInfo>();
            });
        }

        /// <summary>
        /// The cache file is a protobuf UbisoftAppCollection; entries with an empty GameInfo string
        /// are skipped.
        /// </summary>
        private IEnumerable<UbisoftProductSchema> GetProductSchemasFromConfigFile(string configFile)
        {
            if (!File.Exists(configFile))
            {
                return Enumerable.Empty<UbisoftProductSchema>();
            }
            using (var input = File.OpenRead(configFile))
            {
                var result = Serializer.Deserialize<UbisoftAppCollection>(input);
                var globalSchemaDescriptions = result.Games.Where(game => !string.IsNullOrEmpty(game.GameInfo)).ToList();
                var standardSchemas = new List<UbisoftProductSchema>();
                var addonIds = new List<uint>();
                foreach (var oneGameInfo in globalSchemaDescriptions)
                {
                    // Underscored naming maps YAML keys such as start_game to StartGame, and keys
                    // without a matching property are ignored. A payload without a root section
                    // leaves Root null, and the exception that follows makes GetUbisoftGames
                    // return null.
                    var payload = new DeserializerBuilder()
                       .WithNamingConvention(UnderscoredNamingConvention.Instance)
                       .IgnoreUnmatchedProperties()
                       .Build()
                       .Deserialize<UbisoftProductSchema>(oneGameInfo.GameInfo);

                    if (payload.Root.Addons?.Count() > 0)
                    {
                        addonIds.AddRange(payload.Root.Addons.Select(a => a.Id));
                    }

                    // Exclusion depends on file order: an entry is skipped as an add-on only if
                    // its id was recorded earlier. If base game 100 lists add-on 200 and comes
                    // first, entry 200 is skipped; if 200 comes first and isn't marked IsUlc, it
                    // is kept.
                    if (payload.Root.IsUlc)
                    {
                        addonIds.Add(oneGameInfo.UplayId);
                    }
                    else if (!addonIds.Contains(oneGameInfo.UplayId) && payload.Root.StartGame != null && payload.Root.ThirdPartyPlatform == null)
                    {
                        // Name and image fields may be keys into the default localization table; a
                        // key like "l1" with Default {"l1": "Some Game"} becomes "Some Game", and
                        // an unknown key is kept as it is.
                        var localization = payload.Localizations?.Default ?? new Dictionary<string, string>();
                        payload.Root.Name = GetLocalizationDefaultValue(payload.Root.Name, localization);
                        payload.Root.BackgroundImage = GetLocalizationDefaultValue(payload.Root.BackgroundImage, localization);
                        payload.Root.ThumbImage = GetLocalizationDefaultValue(payload.Root.ThumbImage, localization);
                        // These ids come from the protobuf wrapper, not from the YAML text.
                        payload.UplayId = oneGameInfo.UplayId;
                        payload.InstallId = oneGameInfo.InstallId;
                        standardSchemas.Add(payload);
                    }
                }
                return standardSchemas;
            }
        }

        private string GetLocalizationDefaultValue(string key, Dictionary<string, string> loc)
        {
            // The empty check keeps a null key out of TryGetValue, which would throw on it.
            if (!string.IsNullOrEmpty(key) && loc.TryGetValue(key, out string value))
            {
                return value;
            }
            return key;
        }

        private string SpliceImageAddress(string sourceImage)
        {
            // Null or empty stays as it is, so a missing image never becomes a bare base URL.
            if (!string.IsNullOrEmpty(sourceImage))
            {
                return UBISOFT_IMAGES_BASE_URL + sourceImage;
            }
            return sourceImage;
        }

        private IEnumerable<GameInfo> ConvertProductSchemaToGameInfo(IEnumerable<UbisoftProductSchema> schemas)
        {
            // Games still nameless after localization are dropped. The UplayId string becomes Id,
            // the same value used for the registry lookup and the install and launch URIs.
            return schemas.Where(schema => !string.IsNullOrEmpty(schema.Root.Name)).Select(schema =>
            {
                return new GameInfo
                {
                    Name = schema.Root.Name,
                    Id = schema.UplayId.ToString(),
                    BackgroundImage = SpliceImageAddress(schema.Root.BackgroundImage),
                    Icon = SpliceImageAddress(schema.Root.ThumbImage),
                    Status = CheckGameInstalledById(schema.UplayId.ToString()) ? GameStatusType.Installed : GameStatusType.Uninstalled,
                    LibraryName = Name,
                    Platforms = new List<string> { "Windows" },
                    Owned = true,
                };
            });
        }

        /// <summary>
        /// A game counts as installed only if the path stored in its InstallDir registry value
        /// exists on disk.
        /// </summary>
        private bool CheckGameInstalledById(string id)
        {
            var key = $"{UBISOFT_GAME_REGISTRY_PATH}{id}";
            if (!registry32.Read(RegistryHive.LocalMachine, key, UBISOFT_GAME_INSTALLED_KEY, out string result))
                registry64.Read(RegistryHive.LocalMachine, key, UBISOFT_GAME_INSTALLED_KEY, out result);
            return Directory.Exists(result);
        }

        private string GetInstalledPath()
        {
            if (!registry32.Read(RegistryHive.LocalMachine, UBISOFT_REGISTRY_PATH, UBISOFT_REGISTRY_KEY, out string result))
                registry64.Read(RegistryHive.LocalMachine, UBISOFT_REGISTRY_PATH, UBISOFT_REGISTRY_KEY, out result);
            // Forward slashes become backslashes, so "C:/Games/Launcher" gives
            // "C:\Games\Launcher"; a null result passes through.
            return result?.Replace('/', '\\');
        }
    }

    //YAML Schema
    public class Localization
    {
        /// <summary>
        /// Maps localization keys to display text; GetLocalizationDefaultValue looks up product
        /// names and image names here.
        /// </summary>
        public Dictionary<string, string> Default { get; set; }
    }

    public class Addon
    {
        /// <summary>
        /// Compared with UplayId values while filtering out add-ons.
        /// </summary>
        public uint Id { get; set; }
    }

    // Launching
    public class UPlayDir
    {
        public string Relative { get; set; }
    }

    public class WorkingDir
    {
        public string Register { get; set; }
        public string Append { get; set; }
    }

    public class ThirdPlatform
    {
        public string Name { get; set; }
    }

    public class Executable
    {
        public UPlayDir Path { get; set; }
        public WorkingDir WorkingDirectory { get; set; }
        public string InternalName { get; set; }
        public string Description { get; set; }
        public string ShortcutName { get; set; }
    }

    /// <summary>
    /// Holds online or offline launch settings; the filter only checks that StartGame itself is
    /// present.
    /// </summary>
    public class StartGameItem
    {
        public bool AfterGameReportEnabled { get; set; }
        public bool OverlaySupported { get; set; }
        public bool OverlayProductActivationEnabled { get; set; }
        public bool OverlayRequired { get; set; }
        public bool OverlayShopEnabled { get; set; }
        public bool LegacyTicketEnabled { get; set; }
        public List<Executable> Executables { get; set; }
    }

    public class StartGame
    {
        public StartGameItem Online { get; set; }
        public StartGameItem Offline { get; set; }
    }

    /// <summary>
    /// Name and the image fields may hold localization keys until resolved; IsUlc, Addons and
    /// ThirdPartyPlatform decide whether the product is listed.
    /// </summary>
    public class Product
    {
        public string Name { get; set; }
        public string BackgroundImage { get; set; }
        public string ThumbImage { get; set; }
        public bool IsUlc { get; set; }
        public StartGame StartGame { get; set; }
        public List<Addon> Addons { get; set; }
        public ThirdPlatform ThirdPartyPlatform { get; set; }
    }

    /// <summary>
    /// Version, Root and Localizations come from YAML; UplayId and InstallId are filled afterwards
    /// from the protobuf entry.
    /// </summary>
    public class UbisoftProductSchema
    {
        public string Version { get; set; }
        public Product Root { get; set; }
        public Localization Localizations { get; set; }
        public uint UplayId { get; set; }
        public uint InstallId { get; set; }
    }

    /// <summary>
    /// Field numbers 1 to 3 must match the cache file's layout; GameInfo carries the YAML product
    /// text.
    /// </summary>
    [ProtoContract]
    public class UplayGame
    {
        [ProtoMember(1)]
        public uint UplayId { get; set; }

        [ProtoMember(2)]
        public uint InstallId { get; set; }

        [ProtoMember(3)]
        public string GameInfo { get; set; }

    }

    /// <summary>
    /// Root message of the configuration cache; field 1 repeats once per product entry.
    /// </summary>
    [ProtoContract]
    public class UbisoftAppCollection
    {
        [ProtoMember(1)]
        public List<UplayGame> Games { get; set; }
    }
}
