/*
 * Page that shows one repository's properties. The constructor hooks a NavigationHelper, so on
 * each navigation to the page the parameter given to Frame.Navigate lands in DefaultViewModel
 * under "Repository", where XAML bindings read it.
 */
using MEmarket.Common;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace MEmarket
{
    /// <summary>
    /// Свойства репозитория: название и адрес.
    /// </summary>
    public sealed partial class RepoPropsPage : Page
    {
        private readonly NavigationHelper navigationHelper;
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();

        public RepoPropsPage()
        {
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += NavigationHelper_LoadState;
        }

        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }

        private void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            // The parameter is stored as it is, with no type check; if none was passed, the key
            // reads back as null.
            DefaultViewModel["Repository"] = e.NavigationParameter;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // SaveState has no handler here, so nothing is kept when the page is left.
            this.navigationHelper.OnNavigatedFrom(e);
        }
    }
}
