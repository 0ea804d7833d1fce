/*
 * Supplies the Dejavoo settings type to a shared configuration base, naming the base and local XML
 * files and a fallback configuration.
 */
using LazyCache;
using Plugin.App.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App.Services.Configs
{
    public sealed class DejavooConfigurationService : BaseConfigurationService<DejavooConfig>
    {
        public DejavooConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger) : base(
            integrationService, appCache,
            logger)
        {
        }

        protected override string BaseConfigFileName => "base.dejavoo_config.xml";
        protected override string ConfigFileName => "dejavoo_config.xml";

        /// <summary>
        /// The fallback points at the default server with an empty, non-null terminal array, so
        /// code iterating Terminals gets zero items instead of a null.
        /// </summary>
        protected override DejavooConfig GetDefaultConfig()
        {
            return new DejavooConfig()
            {
                Server = "https://api.spinpos.net",
                Terminals = []
            };
        }
    }
}
