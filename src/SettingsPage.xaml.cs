/*
 * Lets the user manage the repository list shared through App.Repositories and switch the
 * ShowAllOs setting. A new repository URL must pass a duplicate check, a URL format check and a
 * network fetch of its JSON descriptor before it is stored and saved. When the page loads, entries
 * with no name are fetched again to fill in repo_name. The list view is rebound after each change
 * because the plain List gives no change notifications. Back navigation comes from the hardware
 * back button, hooked only while the page is shown, and from an on-screen button.
 */
using MEmarket.Common;
using MEmarket.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace MEmarket
{
    public sealed partial class SettingsPage : Page
    {
        private NavigationHelper navigationHelper;
        private ObservableDictionary defaultViewModel = new ObservableDictionary();

        public List<Repository> Repositories { get; set; }
        public NavigationHelper NavigationHelper => navigationHelper;
        public ObservableDictionary DefaultViewModel => defaultViewModel;

        public SettingsPage()
        {
            this.InitializeComponent();

            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += NavigationHelper_LoadState;
            this.navigationHelper.SaveState += NavigationHelper_SaveState;

            // The page holds the same list object as App, so items added to App.Repositories show
            // up through Repositories too.
            Repositories = App.Repositories;
            this.Loaded += SettingsPage_Loaded;
        }

        private void TextBlock_SelectionChanged(object sender, RoutedEventArgs e)
        {
        }

        private void textBlock3_SelectionChanged(object sender, RoutedEventArgs e)
        {
        }

        private async void AddRepoButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddRepoPage();
            var result = await dialog.ShowAsync();

            // Only the primary button accepts the input; any other result closes the dialog with
            // no change.
            if (result == ContentDialogResult.Primary)
            {
                // The duplicate test below compares URLs as exact strings, so a URL that differs
                // only in letter case or a trailing slash counts as a new repository.
                var url = dialog.RepoUrl;

                // Проверяем дубликаты
                if (App.Repositories.Any(r => r.Url == url))
                {
                    await new MessageDialog("Этот репозиторий уже добавлен", "(・・ ) ? ").ShowAsync();
                    return;
                }

                // Проверяем URL
                if (!Uri.IsWellFormedUriString(url, UriKind.Absolute) || !(url.StartsWith("http://") || url.StartsWith("https://")))
                {
                    await new MessageDialog("Некорректный URL. Должен начинаться с http:// или https://", "(￢‿￢ ) ").ShowAsync();
                    return;
                }

                // Валидация репозитория
                var validation = await ValidateRepository(url);
                // The network check runs last, so the local checks above reject bad input without
                // making a request.
                bool valid = validation.Item1;
                string name = validation.Item2;
                if (!valid)
                {
                    await new MessageDialog("Не удалось загрузить или распознать properties.json с этого URL", "╮(￣～￣)╭ ").ShowAsync();
                    return;
                }
                // The display name is the repo_name value read from the fetched JSON.
                var repo = new Repository { Url = url, Name = name };
                App.Repositories.Add(repo);
                // Сохраняем
                App.SaveRepositories();
                // Clearing ItemsSource first makes the ListView rebuild, since assigning the same
                // list instance again would not refresh it.
                RepositoriesListView.ItemsSource = null;
                RepositoriesListView.ItemsSource = Repositories;
            }
        }

        private async void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The toggle is set to the stored value before the repository names are fetched.
            this.ShowAllOsToggle.IsOn = App.ShowAllOs;
            await LoadRepoNames();

        }

        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var pivot = sender as Pivot;
            if (pivot != null)
            {
                // The app bar is shown only while the second pivot item (index 1) is selected.
                BottomAppBar.Visibility = (pivot.SelectedIndex == 1) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private async Task LoadRepoNames()
        {
            // Fetches are awaited one after another, so loading takes longer with each unnamed
            // repository. A failed fetch leaves Name empty, and that entry is tried again on the
            // next load.
            foreach (var repo in Repositories)
            {
                if (string.IsNullOrEmpty(repo.Name))
                {
                    var validation = await ValidateRepository(repo.Url);
                    var name = validation.Item2;
                    if (!String.IsNullOrEmpty(name))
                        repo.Name = name;
                }
            }
            RepositoriesListView.ItemsSource = null;
            RepositoriesListView.ItemsSource = Repositories;
            // The list is saved even when no name changed.
            App.SaveRepositories();
        }
        private async Task<Tuple<bool, string>> ValidateRepository(string url)
        {
            try
            {
                using var client = new HttpClient();
                // Appending "?v=" and the current tick count makes each request URL unique, so a
                // cached response is not reused.
                var response = await client.GetStringAsync(url + "?v=" + DateTime.Now.Ticks.ToString());
                var json = JsonObject.Parse(response);
                // All three keys must be present and hold strings. For example, if repo_name is a
                // number, the result is (false, "").
                if (json.ContainsKey("last_updated") && json["last_updated"].ValueType == JsonValueType.String &&
                    json.ContainsKey("creator") && json["creator"].ValueType == JsonValueType.String &&
                    json.ContainsKey("repo_name") && json["repo_name"].ValueType == JsonValueType.String)
                {
                    var name = json["repo_name"].GetString();
                    return Tuple.Create(true, name);
                }
                return Tuple.Create(false, "");
            }
            catch (Exception)
            {
                // Any failure, such as a network error, a non-success status or invalid JSON,
                // becomes (false, ""), so callers cannot tell the kinds of failure apart.
                return Tuple.Create(false, "");
            }
        }
        private void ShowAllOsToggle_Toggled(object sender, RoutedEventArgs e)
        {
            // The setting is saved right away on every change.
            App.ShowAllOs = ShowAllOsToggle.IsOn;
            App.SaveSettings();
        }


        private async void RepositoriesListView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The clicked Repository object itself is passed as the navigation parameter.
            if (e.ClickedItem is Repository repo)
            {
                // Переход к странице свойств репозитория
                Frame.Navigate(typeof(RepoPropsPage), repo);
            }
        }

        #region NavigationHelper registration

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Subscribing here and unsubscribing in OnNavigatedFrom keeps the handler attached
            // only while this page is current.
            HardwareButtons.BackPressed += HardwareButtons_BackPressed;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
        }
        private void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
        }

        private void NavigationHelper_SaveState(object sender, SaveStateEventArgs e)
        {
        }

        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            // Marking the press handled stops the default exit from the app, so at the first page
            // of the frame the back button does nothing.
            e.Handled = true;

            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }
        /// <summary>
        /// Does the same as the hardware back handler for the on-screen button.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack)
            {
                Frame.GoBack();
            }
        }

        #endregion

        private void textBlock1_SelectionChanged(object sender, RoutedEventArgs e)
        {

        }
    }
}
