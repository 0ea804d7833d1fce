using System;
using System.IO;
using System.Xml.Serialization;
using LazyCache;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Keeps a plug-in's configuration as an XML file in the front's configs folder. The config is
    /// read from ConfigFileName, else from BaseConfigFileName (shipped defaults), else built by
    /// GetDefaultConfig, and kept in the cache until it is saved again.
    /// </summary>
    public abstract class BaseConfigurationService<T> where T : class
    {
        private readonly IPluginIntegrationService _integrationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;

        protected BaseConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
        {
            _integrationService = integrationService;
            _appCache = appCache;
            _logger = logger;
        }

        protected abstract string BaseConfigFileName { get; }
        protected abstract string ConfigFileName { get; }
        protected abstract T GetDefaultConfig();

        private string CacheKey => $"Config {ConfigFileName}";

        public T Get()
        {
            return _appCache.GetOrAdd(CacheKey, () => Load(ConfigFileName) ?? Load(BaseConfigFileName) ?? GetDefaultConfig());
        }

        public void Save(T config)
        {
            using (var stream = File.Create(GetPath(ConfigFileName)))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, config);
            }

            _appCache.Add(CacheKey, config);
        }

        private T Load(string fileName)
        {
            var path = GetPath(fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return (T) new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "The config file {Path} can't be read: {Message}", path, e.Message);
                return null;
            }
        }

        private string GetPath(string fileName)
        {
            return Path.Combine(_integrationService.GetConfigsDirectoryPath(), fileName);
        }
    }
}
