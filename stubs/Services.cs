// Stand-in for ABP's Volo.Abp.Json, Volo.Abp.Caching and Volo.Abp.Settings (not served here):
// System.Text.Json, a typed cache over ASP.NET Core's distributed cache, settings from the configuration section "Settings".
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        /// <summary>
        /// ABP's Serialize also takes camelCase, true by default, but this stub has no such
        /// parameter and keeps property names as declared.
        /// </summary>
        string Serialize(object obj, bool indented = false);
    }

    public class JsonSerializer : IJsonSerializer
    {
        public string Serialize(object obj, bool indented = false)
        {
            return System.Text.Json.JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = indented });
        }
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem>
    {
        Task<TCacheItem> GetAsync(string key);

        Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options);

        Task RemoveAsync(string key);
    }

    public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem>
    {
        private readonly IDistributedCache _cache;

        public DistributedCache(IDistributedCache cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// ABP's key adds the cache name and, under a tenant, the tenant id, whereas here only the
        /// item type's short name is prefixed.
        /// </summary>
        private static string NormalizeKey(string key) => typeof(TCacheItem).Name + ":" + key;

        public async Task<TCacheItem> GetAsync(string key)
        {
            var value = await _cache.GetStringAsync(NormalizeKey(key)).ConfigureAwait(false);
            return value == null ? default : System.Text.Json.JsonSerializer.Deserialize<TCacheItem>(value);
        }

        public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions options)
        {
            return _cache.SetStringAsync(NormalizeKey(key), System.Text.Json.JsonSerializer.Serialize(value), options);
        }

        public Task RemoveAsync(string key) => _cache.RemoveAsync(NormalizeKey(key));
    }
}

namespace Volo.Abp.Settings
{
    public interface ISettingProvider
    {
        Task<string> GetOrNullAsync(string name);

        Task<bool> IsTrueAsync(string name);
    }

    public class ConfigurationSettingProvider : ISettingProvider
    {
        private readonly IConfiguration _configuration;

        public ConfigurationSettingProvider(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<string> GetOrNullAsync(string name) => Task.FromResult(_configuration["Settings:" + name]);

        public async Task<bool> IsTrueAsync(string name)
        {
            return string.Equals(await GetOrNullAsync(name).ConfigureAwait(false), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
