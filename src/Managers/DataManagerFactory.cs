/*
 * Creates DataManager instances on demand and caches them so later requests reuse the same one.
 * One path keys managers by the raw connection string under a monitor lock. The other keys them by
 * a connection's Id under an async semaphore, taking the connection string from the settings or,
 * for Azure auth, fetching the account's primary connection string from AzureService first. The
 * two caches are separate dictionaries.
 */
using System.Collections.Concurrent;
using PriveRex.Models;
using Microsoft.Extensions.Logging;

namespace PriveRex.Managers
{
    public class DataManagerFactory
    {
        /// <summary>
        /// Holder for the manager stored in the Id-keyed cache.
        /// </summary>
        public class DataManagerCacheItem
        {
            public DataManager DataManager { get; set; } = null;
            public DataManagerCacheItem(DataManager dataManager) {
                DataManager = dataManager;
            }
        }
        private readonly AzureService _azureService;
        private readonly ILogger<DataManagerFactory> _logger;
        private readonly ILoggerFactory _loggerFactory;
        ConcurrentDictionary<string, DataManager> _dataManager = new ConcurrentDictionary<string, DataManager>();
        object _lock = new object();
        /// <summary>
        /// A one-slot SemaphoreSlim is used rather than the lock above because GetDataManager
        /// awaits the Azure lookup while holding it, and C# forbids await inside a lock block.
        /// </summary>
        SemaphoreSlim _dmLock = new SemaphoreSlim(1, 1);
        ConcurrentDictionary<Guid, DataManagerCacheItem> _dataManagerCache = new ConcurrentDictionary<Guid, DataManagerCacheItem>();
        public DataManagerFactory(AzureService azureService, ILogger<DataManagerFactory> logger, ILoggerFactory loggerFactory)
        {
            _azureService = azureService;
            _logger = logger;
            _loggerFactory = loggerFactory;
        }
        public DataManager GetDataManagerWithConnectionString(string connectionString, bool isDirectConnection)
        {
            // Lookup and insert happen under one lock, so two callers passing the same string get
            // a single shared DataManager; every manager made here is named "Connection".
            lock(_lock)
            {
                if(_dataManager.TryGetValue(connectionString, out DataManager? dataManager))
                {
                    return dataManager;
                }
                var newDataManager = new DataManager(connectionString, "Connection", isDirectConnection, _loggerFactory.CreateLogger<DataManager>());
                _dataManager.TryAdd(connectionString, newDataManager);
                return newDataManager;
            }
        }
        public async Task<DataManager> GetDataManager(AppSettingConnection connection)
        {
            // One semaphore covers all connections, so a slow Azure lookup for one Id also holds
            // up requests for other Ids.
            await _dmLock.WaitAsync();
            try
            {
                if(_dataManagerCache.TryGetValue(connection.Id, out DataManagerCacheItem? dataManagerCacheItem))
                {
                    return dataManagerCacheItem.DataManager;
                }
                DataManager? dataManager = null;
                if(connection.AuthType == AppSettingConnectionAuthType.ConnectionString || connection.AuthType == AppSettingConnectionAuthType.Emulator)
                {
                    dataManager = new DataManager(connection.ConnectionString, connection.Name, connection.IsDirectConnection, _loggerFactory.CreateLogger<DataManager>());
                }
                else if(connection.AuthType == AppSettingConnectionAuthType.AzureAuth)
                {
                    var cs = await _azureService.GetPrimaryConnectionString(connection.EntraAccountId,null, connection.AzureCosmosAccountId);
                    dataManager = new DataManager(cs, connection.Name, connection.IsDirectConnection, _loggerFactory.CreateLogger<DataManager>());
                }
                _dataManagerCache.TryAdd(connection.Id, new DataManagerCacheItem(dataManager));
                return dataManager;
            }
            finally
            {
                // Released in finally so a throwing Azure lookup or constructor cannot leave the
                // semaphore held and block every later call.
                _dmLock.Release();
            }            
        }
    }
}
