using System.Windows.Controls;
using System.Windows.Markup;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Controls
{
    /// <summary>
    /// A dialog's view, written in markup alone: it loads its markup (the markup compiler makes it an
    /// IComponentConnector), and its view model is its DataContext, which the markup binds to.
    /// </summary>
    public class ViewBase<TViewModel> : UserControl, IViewFor<TViewModel> where TViewModel : class
    {
        public ViewBase()
        {
            (this as IComponentConnector)?.InitializeComponent();
        }

        public TViewModel ViewModel
        {
            get => (TViewModel) DataContext;
            set => DataContext = value;
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel) value;
        }
    }
}
