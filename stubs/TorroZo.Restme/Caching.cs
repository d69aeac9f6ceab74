// Stand-in for the maker's data library (TorroZo.Restme.Hosting), which can't be had: the cache
// registrations hand on to Microsoft.Extensions.Caching.Memory and .StackExchangeRedis.
using Microsoft.Extensions.DependencyInjection;

namespace TorroZo.Restme.Hosting.Memory
{
    public static class MemoryCacheExtensions
    {
        /// <summary>Registers IMemoryCache; in-process keys need no prefix, so it is not used.</summary>
        public static IServiceCollection AddRestmeMemoryCache(this IServiceCollection services, string keyPrefix)
            => services.AddMemoryCache();

        /// <summary>Registers IMemoryCache, and an in-memory IDistributedCache.</summary>
        public static IServiceCollection AddRestmeMemoryCacheWithDistributed(this IServiceCollection services, string keyPrefix)
            => services.AddMemoryCache().AddDistributedMemoryCache();
    }
}

namespace TorroZo.Restme.Hosting.Redis
{
    public static class RedisCacheExtensions
    {
        /// <summary>Registers the Redis IDistributedCache; keys get the instance name as prefix.</summary>
        public static IServiceCollection AddRestmeRedisCache(this IServiceCollection services,
            string connectionString, string instanceName)
            => services.AddStackExchangeRedisCache(options =>
            {
                options.Configuration = connectionString;
                options.InstanceName = instanceName;
            });
    }
}
