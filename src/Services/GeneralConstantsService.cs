/*
 * Supplies fixed plugin identity values through IGeneralConstantsService.
 */
#region

using Plugin.Sdk.Interfaces;

#endregion

namespace Plugin.App.Services
{
    public sealed class GeneralConstantsService : IGeneralConstantsService
    {
        public const string Version = "0.1.1.99";
        public const int PluginLicense = 61_040_018;

        /// <summary>
        /// The interface properties return the public constants, so code reading either one gets
        /// the same license and version.
        /// </summary>
        public int PluginLicenseModuleId => PluginLicense;
        public string IikoUserPin => "<user-pin>";
        public string ReleaseVersion => Version;
        public string SentryDsn => "https://<sentry-key>@sentry.example/94";
        public string ElkUrl => "https://logs.elk.example";
        public string ProjectName => "iiko-dejavoo";
        public string ReleaseType => "market";
    }
}
