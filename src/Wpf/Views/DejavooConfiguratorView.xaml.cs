using System.Windows.Controls;
using Plugin.App.Wpf.ViewModels;
using ReactiveUI;

namespace Plugin.App.Wpf.Views
{
    /// <summary>The settings dialog: the server and the terminal list, bound to the view model as DataContext.</summary>
    public partial class DejavooConfiguratorView : UserControl, IViewFor<DejavooConfiguratorViewModel>
    {
        public DejavooConfiguratorView()
        {
            InitializeComponent();
        }

        public DejavooConfiguratorViewModel ViewModel
        {
            get => (DejavooConfiguratorViewModel) DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (DejavooConfiguratorViewModel) value;
        }
    }
}
