/*
 * Opens the plugin's dialogs on the primary screen and passes the caller's view manager to the
 * view model as a named parameter.
 */
#region

using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Extensions;
using Plugin.Sdk.Wpf.Helpers;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api.UI;

#endregion

namespace Plugin.App.Services
{
    public class ViewService : IViewService
    {
        private readonly IDialogService _dialogService;

        public ViewService(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public void ShowDejavooConfiguration(IViewManager viewManager)
        {
            // Only users with admin permission reach the configurator; anyone else gets a
            // notification, and no dialog opens.
            if (viewManager.CheckAdminPermission())
            {
                // The parameter name comes from nameof(viewManager), so it must match the view
                // model's constructor parameter viewManager for Autofac to supply it.
                _dialogService.ShowDialog<DejavooConfiguratorViewModel>(ProcessAttachingType.Json,
                    ScreenHelper.GetPrimaryScreen(),
                    new NamedParameter(nameof(viewManager), viewManager));
            }
            else
            {
                _dialogService.ShowNotification(
                    "Error",
                    "To save data, you must use a PIN code for a user with administrator rights.",
                    "Back");
            }
        }

        public void ShowAdjustmentTips(IViewManager viewManager)
        {
            _dialogService.ShowDialog<AdjustmentTipsViewModel>(ProcessAttachingType.Ignore,
                ScreenHelper.GetPrimaryScreen(),
                new NamedParameter(nameof(viewManager), viewManager));
        }
    }
}
