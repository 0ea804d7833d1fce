/*
 * The plug-in's start: the class the front creates. It builds the container, registers the
 * [Precreation] payment systems and cheque processor with the front, starts the remote-pay worker
 * and adds the plug-in menu buttons. WPF parts are resolved only when their button is pressed.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Clients.Dejavoo;
using Clients.Dejavoo.Interfaces;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.App.Services.Configs;
using Plugin.App.Services.Dejavoo;
using Plugin.App.Workers;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Serilog;

#endregion

namespace Plugin.App
{
    public sealed class DejavooPlugin : IFrontPlugin
    {
        private readonly List<IDisposable> _registrations = new();
        private readonly IWorker _worker;

        public DejavooPlugin()
        {
            var operations = PluginContext.Operations;
            var integration = PluginContext.Integration;
            var logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(integration.GetConfigsDirectoryPath(), "dejavoo_plugin.log"))
                .CreateLogger();
            Log.Logger = logger;

            var builder = new ContainerBuilder();
            builder.RegisterInstance<ILogger>(logger);
            builder.RegisterInstance(operations).ExternallyOwned();
            builder.RegisterInstance(integration).ExternallyOwned();
            builder.Register(context => operations.AuthenticateByPin(context.Resolve<IGeneralConstantsService>().IikoUserPin))
                .As<ICredentials>().SingleInstance();
            builder.RegisterInstance<IAppCache>(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))));
            builder.RegisterType<GeneralConstantsService>().As<IGeneralConstantsService>().SingleInstance();
            builder.RegisterType<DejavooConfigurationService>().As<BaseConfigurationService<DejavooConfig>>().SingleInstance();
            builder.RegisterType<PaymentClient>().As<IPaymentClient>().SingleInstance();
            builder.RegisterType<DejavooPaymentsTypeService>().As<IDejavooPaymentsTypeService>().SingleInstance();
            builder.RegisterType<DejavooPrintService>().As<IDejavooPrintService>().SingleInstance();
            builder.RegisterType<DejavooTerminalService>().As<IDejavooTerminalService>().SingleInstance();
            builder.RegisterTypes(LoadableTypes().Where(type => type.IsDefined(typeof(PrecreationAttribute), false)).ToArray())
                .AsImplementedInterfaces().SingleInstance();
            builder.RegisterType<RemotePayWorker>().As<IWorker>().SingleInstance();
            builder.RegisterType<ViewService>().As<IViewService>();
            // Created in a lambda, so that the WPF types of DialogService load only when a dialog opens.
            builder.Register<IDialogService>(context => new DialogService(context.Resolve<ILifetimeScope>(), context.Resolve<ILogger>())).SingleInstance();
            builder.Register(context => (IDialogNotifyService) context.Resolve<IDialogService>());
            builder.RegisterType<DejavooConfiguratorViewModel>();
            builder.RegisterType<AdjustmentTipsViewModel>();
            builder.RegisterTypes(LoadableTypes().ToArray()).AsClosedTypesOf(typeof(IViewFor<>));
            Container = builder.Build();

            var constants = Container.Resolve<IGeneralConstantsService>();
            logger.Information("{ProjectName} {ReleaseVersion} started", constants.ProjectName, constants.ReleaseVersion);

            foreach (var processor in Container.Resolve<IEnumerable<IPaymentProcessor>>())
            {
                _registrations.Add(operations.RegisterPaymentSystem(processor));
            }

            foreach (var processor in Container.Resolve<IEnumerable<IChequeTaskProcessor>>())
            {
                _registrations.Add(operations.RegisterChequeTaskProcessor(processor));
            }

            _worker = Container.Resolve<IWorker>();

            _registrations.Add(integration.AddButtonToPluginsMenu("Dejavoo: settings",
                viewManager => Container.Resolve<IViewService>().ShowDejavooConfiguration(viewManager)));
            _registrations.Add(integration.AddButtonToPluginsMenu("Dejavoo: tip adjustment",
                viewManager => Container.Resolve<IViewService>().ShowAdjustmentTips(viewManager)));
            _registrations.Add(integration.AddButtonToPluginsMenu("Dejavoo: settle",
                viewManager => Container.Resolve<IDejavooTerminalService>().Settle()));
        }

        internal IContainer Container { get; }

        /// <summary>The plug-in's types, less those that can't load (the WPF views where WPF is missing, as under Mono).</summary>
        private static IEnumerable<Type> LoadableTypes()
        {
            try
            {
                return typeof(DejavooPlugin).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null);
            }
        }

        public void Dispose()
        {
            _worker.Stop();
            _registrations.ForEach(registration => registration.Dispose());
            Container.Dispose();
        }
    }
}
