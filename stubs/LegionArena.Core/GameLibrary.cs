// Stand-in for the host program's core library, written from the plug-in's calls.
using LegionArena.Core.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LegionArena.Core.GameLibrary
{
    public enum GameStatusType { Uninstalled, Installed }

    public enum GameLibraryExceptionType { None, LibraryNotInstalled }

    public class GameInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string BackgroundImage { get; set; }
        public string Icon { get; set; }
        public GameStatusType Status { get; set; }
        public string LibraryName { get; set; }
        public List<string> Platforms { get; set; }
        public bool Owned { get; set; }
        public DateTime? LastActivity { get; set; }
        public int PlayCount { get; set; }
        public TimeSpan Playtime { get; set; }
    }

    public class GameList
    {
        public bool IsCompleted { get; set; }
        public GameLibraryExceptionType ErrorType { get; set; }
        public IEnumerable<GameInfo> GamesMetadata { get; set; }
    }

    public abstract class BaseLibrary
    {
        protected readonly IDataProtectionStorage dataProtectionStorage;
        protected readonly SemaphoreSlim gamesSemaphore = new SemaphoreSlim(1);

        protected BaseLibrary(IDataProtectionStorage dataProtectionStorage)
        {
            this.dataProtectionStorage = dataProtectionStorage;
        }

        public List<GameInfo> Games { get; protected set; } = new List<GameInfo>();
        public abstract string Name { get; }
        protected abstract string StorageKey { get; }
        public abstract event Action<Action> GameInstalling;

        public abstract Task<GameList> GetLatestGamesAsync();
        public abstract Task<bool> IsConnectedAsync();
        public abstract Task<bool> IsEnabledAsync();
        public abstract Task ShowGameInstallingStatusAsync(string id);
        protected abstract Task OnDisconnectAsync();
        protected abstract bool OnLogining(Dictionary<string, object> extra);
        protected abstract Task ExecuteInstallAsync(string id);
        protected abstract Task<IEnumerable<GameInfo>> GetInstalledGames();
        protected abstract Task OnGameLaunchingAsync(string id);

        public async Task InitializeAsync()
        {
            Games = await dataProtectionStorage.ReadAsync<List<GameInfo>>(StorageKey) ?? new List<GameInfo>();
        }

        public bool Login(Dictionary<string, object> extra) => OnLogining(extra);

        public Task DisconnectAsync() => OnDisconnectAsync();

        public Task<IEnumerable<GameInfo>> GetInstalledGamesAsync() => GetInstalledGames();

        public async Task LaunchGameAsync(string id)
        {
            await gamesSemaphore.WaitAsync();
            try
            {
                var game = Games.FirstOrDefault(g => g.Id == id);
                if (game != null)
                {
                    game.LastActivity = DateTime.Now;
                    game.PlayCount++;
                }
                await dataProtectionStorage.WriteAsync(StorageKey, Games);
            }
            finally
            {
                gamesSemaphore.Release();
            }
            await OnGameLaunchingAsync(id);
        }

        protected void ExcuteLaunchingAction(Action action) => action();

        protected IEnumerable<GameInfo> ConvertSpecialCharacters(IEnumerable<GameInfo> games)
        {
            foreach (var game in games)
            {
                game.Name = game.Name?.Replace("™", "").Replace("®", "").Replace("©", "");
            }
            return games;
        }
    }
}
