using System;
using System.Linq;
using MEmarket.Common;
using MEmarket.Models;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media;
using System.Collections.Generic;
using System.Linq.Expressions;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Web.Http;
using Windows.UI.Core;
using System.IO;

namespace MEmarket
{
    public sealed partial class AppPage : Page
    {
        private readonly NavigationHelper navigationHelper;
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();
        private AppItem currentApp;

        public AppPage()
        {
            InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += NavigationHelper_LoadState;
            this.navigationHelper.SaveState += NavigationHelper_SaveState;
        }

        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }

        /// <summary>
        /// Populates the page with content passed during navigation. Any saved state is also
        /// provided when recreating a page from a prior session.
        /// </summary>
        private void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            // Only an AppItem parameter fills the page; any other parameter clears currentApp and
            // leaves the controls empty, so Download then reports that no link is available.
            if (e.NavigationParameter is AppItem app)
            {
                currentApp = app;
                UpdateAppInfo();
            }
            else
            {
                currentApp = null;
            }
        }

        /// <summary>
        /// Preserves state associated with this page in case the application is suspended or the
        /// page is discarded from the navigation cache. Values must conform to the serialization
        /// requirements of DataContractSerializer.
        /// </summary>
        private void NavigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
        }


        private void UpdateAppInfo()
        {
            if (currentApp != null)
            {
                AppNameText.Text = currentApp.Name;
                DescriptionText.Text = currentApp.Description;
                if (!string.IsNullOrEmpty(currentApp.Icon))
                {
                    var icon = currentApp.Icon.Trim();
                    var uriString = icon.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                        ? icon
                        : $"ms-appx:///{icon}";
                    AppIcon.Source = new BitmapImage(new Uri(uriString, UriKind.Absolute));
                }
                PublisherText.Text = currentApp.Publisher;
                // A null size shows as unknown rather than an empty label.
                AppSizeText.Text = "Размер: " + (currentApp.Size ?? "Неизвестно");

                if (currentApp.Screenshots != null && currentApp.Screenshots.Count > 0)
                {
                    ScreenshotsScrollViewer.Visibility = Visibility.Visible;
                    ScreenshotsListView.ItemsSource = currentApp.Screenshots;
                }
                else
                {
                    // Hide the strip when there are no screenshots so no empty gap remains.
                    ScreenshotsScrollViewer.Visibility = Visibility.Collapsed;
                }

                // Проверяем, есть ли у приложения несколько версий
                var allVersions = App.Apps.Where(a => a.Id == currentApp.Id).ToList();
                if (allVersions.Count == 1)
                {
                    // Если только одна версия, просто отображаем её без комбобокса
                    AppVersionText.Text = "Версия: " + (currentApp.Version ?? "Неизвестно");
                    AppVersionText.Visibility = Visibility.Visible;
                    VersionComboBox.Visibility = Visibility.Collapsed;
                }
                else
                {
                    AppVersionText.Visibility = Visibility.Collapsed;
                    VersionComboBox.Visibility = Visibility.Visible;

                    // Очищаем и заполняем комбобокс версиями
                    VersionComboBox.Items.Clear();
                    // Newest first, by App.CompareVersions, as the hub picks the entry it shows.
                    var sortedVersions = allVersions.OrderByDescending(v => v.Version, Comparer<string>.Create(App.CompareVersions)).ToList();
                    foreach (var version in sortedVersions)
                    {
                        var item = new ComboBoxItem
                        {
                            Content = version.Version,
                            Tag = version
                        };
                        VersionComboBox.Items.Add(item);
                    }

                    // Выбираем текущую версию
                    if (VersionComboBox.Items.Count > 0)
                    {
                        // Setting the index raises SelectionChanged, which refreshes the size text
                        // for the version opened, or for the first one if it is no longer listed.
                        VersionComboBox.SelectedIndex = Math.Max(0, sortedVersions.IndexOf(currentApp));
                    }
                }
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            var selectedApp = currentApp;
            // When the combo box is visible the chosen entry wins over currentApp; when it is
            // collapsed only one version exists and currentApp is used.
            if (VersionComboBox.Visibility == Visibility.Visible && VersionComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                selectedApp = selectedItem.Tag as AppItem;
            }

            // A missing item or empty URL shows a message and never opens the picker.
            if (selectedApp == null || string.IsNullOrEmpty(selectedApp.DownloadUrl))
            {
                var dialog = new Windows.UI.Popups.MessageDialog("Ссылка на скачивание недоступна.", "╮ (. ❛ ᴗ ❛.) ╭");
                await dialog.ShowAsync();
                return;
            }

            try
            {
                var savePicker = new Windows.Storage.Pickers.FileSavePicker();
                savePicker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
                // The suggested name is the last segment of the URL without its query, e.g.
                // ".../files/game.xap?id=1" gives "game.xap".
                var fileNameGuess = Path.GetFileName(selectedApp.DownloadUrl.Split('?', '#')[0]);
                // Lower-casing lets "GAME.XAP" match the ".xap" branch below.
                var extensionLower = Path.GetExtension(fileNameGuess).ToLower();

                if (extensionLower == ".xap")
                {
                    savePicker.FileTypeChoices.Add("XAP-файлы", new List<string>() { ".xap" });
                }
                else if (extensionLower == ".appx")
                {
                    savePicker.FileTypeChoices.Add("APPX-файлы", new List<string>() { ".appx" });
                }
                else if (extensionLower == ".appxbundle")
                {
                    savePicker.FileTypeChoices.Add("APPX Bundle-файлы", new List<string>() { ".appxbundle" });
                }
                else
                {
                    // With no recognised extension the choice list gets whatever the URL ends
                    // with, or "." (a name with no extension) when there is no extension at all.
                    savePicker.FileTypeChoices.Add("Файлы приложений", new List<string>() { extensionLower == "" ? "." : extensionLower });
                }
                savePicker.SuggestedFileName = fileNameGuess;

                savePicker.ContinuationData["DownloadUrl"] = selectedApp.DownloadUrl;
                savePicker.ContinuationData["AppName"] = selectedApp.Name;
                // The picker continues the app in a separate activation, so this page's locals are
                // lost; the download URL and name travel in ContinuationData and whoever handles
                // the continuation must read these same keys.
                savePicker.PickSaveFileAndContinue();

            }
            catch (Exception ex)
            {
                var dialog = new Windows.UI.Popups.MessageDialog($"Ошибка при запуске скачивания: {ex.Message}", "〣( ºΔº )〣 ");
                await dialog.ShowAsync();
            }
        }

        private void VersionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only items built in UpdateAppInfo carry an AppItem in Tag; anything else leaves the
            // size text unchanged.
            if (VersionComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                var selectedApp = selectedItem.Tag as AppItem;
                if (selectedApp != null)
                {
                    AppSizeText.Text = "Размер: " + (selectedApp.Size ?? "Неизвестно");
                }
            }
        }

        private void IconImage_ImageFailed(object sender, Windows.UI.Xaml.ExceptionRoutedEventArgs e)
        {
            var image = sender as Windows.UI.Xaml.Controls.Image;
            if (image == null)
            {
                return;
            }

            var bitmap = image.Source as BitmapImage;
            if (bitmap == null || bitmap.UriSource == null)
            {
                return;
            }

            var originalUri = bitmap.UriSource.AbsoluteUri;
            // Tag holds the URI that already failed once, so a fallback icon that also fails does
            // not trigger a second replacement and the handler cannot loop.
            if (image.Tag != null)
            {
                return;
            }

            var fallbackUri = App.GetFallbackIconUri(bitmap.UriSource);
            if (fallbackUri != null)
            {
                // Record the failing URI before swapping the source, because the new BitmapImage
                // can raise ImageFailed again on this same Image.
                image.Tag = originalUri;
                image.Source = new BitmapImage(fallbackUri);
            }
        }

        private async void Screenshot_Tapped(object sender, Windows.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            // Получаем источник изображения
            var image = sender as Image;
            // Opening full size needs a URI-backed bitmap; screenshots without a UriSource ignore
            // the tap.
            if (image?.Source is BitmapImage bitmapImage && bitmapImage.UriSource != null)
            {
                var imageViewPage = new ImageViewPage();
                imageViewPage.SetImageSource(bitmapImage.UriSource.AbsoluteUri);
                await imageViewPage.ShowAsync();
            }
        }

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
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.navigationHelper.OnNavigatedFrom(e);
        }

        #endregion NavigationHelper registration
    }
} 
