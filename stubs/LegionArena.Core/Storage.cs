// Stand-in for the host program's core library, written from the plug-in's calls.
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace LegionArena.Core.Storage
{
    public interface IDataProtectionStorage
    {
        Task<T> ReadAsync<T>(string key);
        Task WriteAsync<T>(string key, T value);
    }

    /// <summary>One file per key, serialized with DataContractSerializer and encrypted for the current user.</summary>
    public class DataProtectionStorage : IDataProtectionStorage
    {
        private readonly string folder;

        public DataProtectionStorage(string folder)
        {
            this.folder = folder;
        }

        public Task<T> ReadAsync<T>(string key)
        {
            var file = Path.Combine(folder, key);
            if (!File.Exists(file)) return Task.FromResult(default(T));
            var data = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            using (var stream = new MemoryStream(data))
            {
                return Task.FromResult((T)new DataContractSerializer(typeof(T)).ReadObject(stream));
            }
        }

        public Task WriteAsync<T>(string key, T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, value);
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, key), ProtectedData.Protect(stream.ToArray(), null, DataProtectionScope.CurrentUser));
            }
            return Task.CompletedTask;
        }
    }
}
