using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary>The tip adjustment dialog: card search, payments, tip and keypad, bound to the view model as DataContext.</summary>
    public partial class AdjustmentTipsView : UserControl, IViewFor<AdjustmentTipsViewModel>
    {
        public AdjustmentTipsView()
        {
            InitializeComponent();
        }

        public AdjustmentTipsViewModel ViewModel
        {
            get => (AdjustmentTipsViewModel) DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (AdjustmentTipsViewModel) value;
        }
    }
}
