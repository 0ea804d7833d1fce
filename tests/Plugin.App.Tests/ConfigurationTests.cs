/*
 * Checks the Dejavoo configuration service and the configurator view model against a real
 * temporary folder and a real LazyCache in-memory cache, with Serilog's silent logger. The first
 * test saves through one service instance and reads through a second one with its own cache, so
 * the loaded values must come from the file on disk. The second test gives the service a null
 * configs folder and expects the view model to add a terminal anyway.
 */
using System;
using System.IO;
using System.Linq;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Models;
using Plugin.App.Services.Configs;
using Plugin.App.Wpf.ViewModels;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Serilog.Core;
using Xunit;

namespace Plugin.App.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Test double for the front's plug-in integration service. It only serves a configs
        /// directory path, and adding a menu button throws NotSupportedException.
        /// </summary>
        private sealed class ConfigsFolder(string path) : IPluginIntegrationService
        {
            public string GetConfigsDirectoryPath() => path;
            public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback) => throw new NotSupportedException();
        }

        /// <summary>
        /// A new cache for each service instance, so no value can pass from one instance to the
        /// next through the cache.
        /// </summary>
        private static IAppCache NewCache() => new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));

        [Fact]
        public void SavedConfigComesBackFromNewServiceAndMissingFileGivesDefault()
        {
            // A new empty folder named by a fresh GUID, so no earlier config file is found and the
            // defaults are expected.
            var folder = new ConfigsFolder(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);

            var fresh = new DejavooConfigurationService(folder, NewCache(), Logger.None).Get();
            Assert.Equal("https://api.spinpos.net", fresh.Server);
            Assert.Empty(fresh.Terminals);

            new DejavooConfigurationService(folder, NewCache(), Logger.None).Save(new DejavooConfig
            {
                Server = "http://127.0.0.1:5000",
                Terminals = [new DejavooTerminal { Tpn = "T1", AuthKey = "K1", IsMain = true, MerchantNumber = 7 }, new DejavooTerminal { Tpn = "T2", AuthKey = "K2" }]
            });

            var loaded = new DejavooConfigurationService(folder, NewCache(), Logger.None).Get();
            Assert.Equal("http://127.0.0.1:5000", loaded.Server);
            // The second terminal sets neither IsMain nor MerchantNumber, so the expected False
            // and 1 are what an unset terminal reads back as.
            Assert.Equal(["T1:K1:True:7", "T2:K2:False:1"], Array.ConvertAll(loaded.Terminals, t => $"{t.Tpn}:{t.AuthKey}:{t.IsMain}:{t.MerchantNumber}"));
        }

        [Fact]
        public void ConfiguratorAddsTerminalWhenStoredConfigFailsToLoad()
        {
            var service = new DejavooConfigurationService(new ConfigsFolder(null), NewCache(), Logger.None);
            // With a null folder the stored config cannot be read. The single added terminal is
            // still expected to show up and be marked main.
            var viewModel = new DejavooConfiguratorViewModel(Logger.None, service, null, null, null) { Tpn = "T1", AuthKey = "K1" };

            viewModel.AddTerminalCommand.Execute().Subscribe();
            Assert.Equal(["T1:True"], viewModel.Terminals.Select(terminal => $"{terminal.Tpn}:{terminal.IsMain}"));
        }
    }
}
