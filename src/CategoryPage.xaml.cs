using MEmarket.Common;
using MEmarket.Models;
using System;
using Windows.ApplicationModel.Resources;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace MEmarket
{
    /// <summary>
    /// Displays an individual page, which is used to view group.
    /// </summary>
    public sealed partial class CategoryPage : Page
    {
        /// <summary>
        /// NavigationHelper is used on each page to aid in navigation and 
        /// process lifetime management
        /// </summary>
        public NavigationHelper NavigationHelper
        {
            // Lets the NavigationHelper registration methods below forward OnNavigatedTo and
            // OnNavigatedFrom to the same helper that raises LoadState and SaveState.
            get { return this.navigationHelper; }
        }

        /// <summary>
        /// This can be changed to a strongly typed view model.
        /// </summary>
        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }

        private readonly NavigationHelper navigationHelper;
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();

        public CategoryPage()
        {
            this.InitializeComponent();

            // Created after InitializeComponent and before any navigation, so the LoadState
            // handler is attached before OnNavigatedTo forwards the first navigation to it.
            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += NavigationHelper_LoadState;
            this.navigationHelper.SaveState += NavigationHelper_SaveState;
        }

        /// <summary>
        /// Gets the category and items to display on this page from the NavigationParameter.
        /// </summary>
        /// <param name="sender">
        /// The source of the event; typically <see cref="NavigationHelper"/>
        /// </param>
        /// <param name="e">Event data that provides both the navigation parameter passed to
        /// <see cref="Frame.Navigate(Type, Object)"/> when this page was initially requested and
        /// a dictionary of state preserved by this page during an earlier
        /// session.  The state will be null the first time a page is visited.</param>
        private void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            // The parameter must be a CategoryGroup; anything else throws InvalidCastException
            // here, and a null parameter throws NullReferenceException on the next line but one.
            var group = (CategoryGroup)e.NavigationParameter;
            // The keys "Group" and "Items" must match the XAML bindings Group.Title and Items,
            // since the page DataContext is DefaultViewModel.
            DefaultViewModel["Group"] = group;
            DefaultViewModel["Items"] = group.Items;
        }

        /// <summary>
        /// Preserves state associated with this page in case the application is suspended or the
        /// page is discarded from the navigation cache.  Values must conform to the serialization
        /// requirements of <see cref="SuspensionManager.SessionState"/>.
        /// </summary>
        /// <param name="sender">The source of the event; typically <see cref="NavigationHelper"/></param>
        /// <param name="e">Event data that provides an empty dictionary to be populated with
        /// serializable state.</param>
        private void NavigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
        }

        #region Navigation support

        /// <summary>
        /// Invoked when an item within a group is clicked.
        /// </summary>
        /// <param name="sender">The ListView displaying the item clicked.</param>
        /// <param name="e">Event data that describes the item clicked.</param>
        private void ItemView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The whole clicked AppItem is what AppPage receives as its navigation parameter.
            var clickedItem = (AppItem)e.ClickedItem;
            // Navigate returns false when the navigation does not happen; that case is turned into
            // an exception with a localized message from the "Resources" resource map.
            if (!Frame.Navigate(typeof(AppPage), clickedItem))
            {
                var resourceLoader = ResourceLoader.GetForCurrentView("Resources");
                throw new Exception(resourceLoader.GetString("NavigationFailedExceptionMessage"));
            }
        }

        /// <summary>
        /// Shared by every icon in the list template. It swaps a failed icon for the address from
        /// App.GetFallbackIconUri at most once per failed address.
        /// </summary>
        private void IconImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Image image = sender as Image;
            if (image == null) return;

            BitmapImage bitmap = image.Source as BitmapImage;
            // Only an image built from a BitmapImage with an address can fall back; any other
            // source is left as it failed.
            if (bitmap == null || bitmap.UriSource == null) return;

            string failedUrl = bitmap.UriSource.AbsoluteUri;
            // The Tag holds the address that already failed once. Once it is set, a fallback that
            // fails as well leaves the image broken instead of looping.
            if (image.Tag != null) return;

            var fallbackUri = App.GetFallbackIconUri(bitmap.UriSource);
            // A null fallback means there is no other address, so the failed image stays as it is.
            if (fallbackUri != null)
            {
                // The Tag is set before the source is replaced, so a failure of the new image sees
                // it at once.
                image.Tag = failedUrl; // kein Re-Retry beim selben Image
                image.Source = new BitmapImage(fallbackUri);
            }
        }
        #endregion

        #region NavigationHelper registration

        /// <summary>
        /// The methods provided in this section are simply used to allow
        /// NavigationHelper to respond to the page's navigation methods.
        /// <para>
        /// Page specific logic should be placed in event handlers for the  
        /// <see cref="NavigationHelper.LoadState"/>
        /// and <see cref="NavigationHelper.SaveState"/>.
        /// The navigation parameter is available in the LoadState method 
        /// in addition to page state preserved during an earlier session.
        /// </para>
        /// </summary>
        /// <param name="e">Provides data for navigation methods and event
        /// handlers that cannot cancel the navigation request.</param>
        protected override void OnNavigatedTo(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // Both overrides must keep calling the helper; without them LoadState never runs and
            // the page shows no group.
            navigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            navigationHelper.OnNavigatedFrom(e);
        }

        #endregion
    }
}
