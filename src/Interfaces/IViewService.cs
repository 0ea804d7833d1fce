using Resto.Front.Api.UI;

namespace Plugin.App.Interfaces
{
    public interface IViewService
    {
        void ShowDejavooConfiguration(IViewManager viewManager);
        void ShowAdjustmentTips(IViewManager viewManager);
    }
}
