/*
 * Filters a list of apps handed in through navigation by a case-insensitive substring match on
 * name or publisher, and shows the matches in a list bound to one shared collection that each
 * search clears and refills. The hardware back button is handled only while the page is shown, and
 * broken icons get a single fallback image.
 */
using MEmarket.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Windows.ApplicationModel.Resources;
using Windows.Foundation.Collections;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using System.Linq;
using Windows.UI.Xaml.Media.Imaging;

namespace MEmarket
{
    public sealed partial class SearchPage : Page
    {
        /// <summary>
        /// Bound once in the constructor, so searches change its contents instead of replacing it.
        /// </summary>
        private ObservableCollection<AppItem> searchResults;
        private List<AppItem> allApps;

        public SearchPage()
        {
            this.InitializeComponent();
            searchResults = new ObservableCollection<AppItem>();
            SearchResultsList.ItemsSource = searchResults;
            allApps = new List<AppItem>();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A parameter that is not a List<AppItem>, null included, leaves an empty list and so
            // no results.
            allApps = e.Parameter as List<AppItem> ?? new List<AppItem>();
            PerformSearch();

            // Removed again in OnNavigatedFrom so that the static event stops reaching a page that
            // is no longer shown.
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // Marking it handled keeps the press from leaving the app even when there is no page
            // to go back to.
            e.Handled = true;
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        private void PerformSearch()
        {
            searchResults.Clear();

            string searchQuery = SearchTextBox.Text?.ToLower();
            // An empty or whitespace query shows every app and never the no-results text.
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                foreach (var app in allApps)
                {
                    searchResults.Add(app);
                }
                NoResultsText.Visibility = Visibility.Collapsed;
                return;
            }

            // For example, the query "Map" becomes "map" and matches the name "Maps Pro" or the
            // publisher "Mapster".
            var filteredApps = allApps.Where(app =>
                app.Name.ToLower().Contains(searchQuery) ||
                app.Publisher.ToLower().Contains(searchQuery)
            ).ToList();

            foreach (var app in filteredApps)
            {
                searchResults.Add(app);
            }

            NoResultsText.Visibility = searchResults.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            PerformSearch();
        }

        private void IconImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Image image = sender as Image;
            if (image == null) return;

            BitmapImage bitmap = image.Source as BitmapImage;
            if (bitmap == null || bitmap.UriSource == null) return;

            string failedUrl = bitmap.UriSource.AbsoluteUri;
            // A set Tag means the fallback was already tried, so a second failure leaves the image
            // broken.
            if (image.Tag != null) return;

            var fallbackUri = App.GetFallbackIconUri(bitmap.UriSource);
            if (fallbackUri != null)
            {
                image.Tag = failedUrl;
                image.Source = new BitmapImage(fallbackUri);
            }
        }

        private void TextBlock_SelectionChanged(object sender, RoutedEventArgs e)
        {

        }
    }
}
