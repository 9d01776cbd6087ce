/*
 * Builds the store's hub screen by downloading the app catalog from every repository in
 * App.Repositories, flattening each listed version into an AppItem, keeping the highest version
 * per Id and optionally only "WP8.1" apps. The result goes into DefaultViewModel under "Groups",
 * "Featured" and "AllApps" for binding. Loading runs once on the first LoadState, then again when
 * the window becomes visible or the refresh button is pressed, with _isRefreshing keeping loads
 * from overlapping. Click handlers pass a category group, an app or a copy of the app list as the
 * navigation parameter to the next page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Popups;
using Windows.Data.Json;
using Windows.Web.Http;
using MEmarket.Common;
using MEmarket.Models;



namespace MEmarket
{
    public sealed partial class HubPage : Page
    {
        private readonly NavigationHelper navigationHelper;
        private readonly ObservableDictionary defaultViewModel = new ObservableDictionary();
        private readonly ResourceLoader resourceLoader = ResourceLoader.GetForCurrentView("Resources");
        /// <summary>
        /// Set to true only after the first LoadState load finishes, so visibility changes before
        /// then never start a load.
        /// </summary>
        private bool _isDataLoaded;
        /// <summary>
        /// True for the whole body of LoadDataAsync; any call made meanwhile returns at once
        /// without loading.
        /// </summary>
        private bool _isRefreshing;

        public HubPage()
        {
            this.InitializeComponent();
            // AutoRotationPreferences is a static setting, so portrait applies to the whole app,
            // not just this page.
            DisplayInformation.AutoRotationPreferences = DisplayOrientations.Portrait;
            // The cached instance keeps its fields and view model across back navigation, so
            // _isDataLoaded stays true and returning to the hub does not reload.
            this.NavigationCacheMode = NavigationCacheMode.Required;
            this.navigationHelper = new NavigationHelper(this);
            this.navigationHelper.LoadState += this.NavigationHelper_LoadState;
            this.navigationHelper.SaveState += this.NavigationHelper_SaveState;

            // Returning to the app, for example after switching away, brings the window back to
            // visible and triggers a refresh through the handler below.
            Window.Current.VisibilityChanged += Current_VisibilityChanged;
        }

        private async void Current_VisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            // A refresh needs a finished first load and no load in progress; otherwise the event
            // is ignored.
            if (e.Visible && _isDataLoaded && !_isRefreshing)
            {
                await RefreshDataAsync();
            }
        }

        public NavigationHelper NavigationHelper
        {
            get { return this.navigationHelper; }
        }

        public ObservableDictionary DefaultViewModel
        {
            get { return this.defaultViewModel; }
        }

        private async void NavigationHelper_LoadState(object sender, LoadStateEventArgs e)
        {
            // LoadState can run on every navigation to the cached page; this flag limits the
            // automatic load to the first one.
            if (!_isDataLoaded)
            {
                await LoadDataAsync();
                _isDataLoaded = true;
            }
        }

        private async Task LoadDataAsync()
        {
            // The check and the set both happen before the first await, on the UI thread, so a
            // visibility refresh and a button refresh cannot both get past here.
            if (_isRefreshing) return;
            _isRefreshing = true;

            try
            {
                // Failing repositories are skipped inside the call, so this can be an empty list,
                // which leaves every view list and group empty.
                var allApps = await LoadAllAppsFromRepositories();

                // Apps sharing an Id collapse to one entry with the highest Version by
                // App.CompareVersions, so "1.10" beats "1.9". The pick spans every repository, so a
                // later repository can replace an app from an earlier one.
                var unique = allApps.GroupBy(a => a.Id).Select(g => g.OrderByDescending(a => a.Version, Comparer<string>.Create(App.CompareVersions)).First()).ToList();

                // Filter by OS
                if (!App.ShowAllOs)
                    unique = unique.Where(a => a.Os == "WP8.1").ToList();

                // App.Apps gets the raw list, with every version and every OS, unlike the
                // filtered, deduplicated lists shown here.
                App.Apps = allApps; // keep full list for reference
                var groups = CreateCategoryGroups(unique);

                var random = new Random();
                // Sorting by a random key shuffles the apps and up to seven are taken: 4 apps give
                // 4 featured, 20 give 7.
                var featured = new ObservableCollection<AppItem>((unique.OrderBy(item => random.Next()).Take(Math.Min(7, unique.Count))).ToList());
                var apps = new ObservableCollection<AppItem>(unique);
                var groupCollection = new ObservableCollection<CategoryGroup>(groups);

                // Whole new collections replace the old entries. OnSearchButtonClick reads
                // "AllApps" back from here.
                this.DefaultViewModel["Groups"] = groupCollection;
                this.DefaultViewModel["Featured"] = featured;
                this.DefaultViewModel["AllApps"] = apps;
            }
            finally
            {
                // Runs even if loading throws, so a failed load never blocks later refreshes.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Goes through LoadDataAsync's guard, so a refresh during a running load does nothing.
        /// </summary>
        private async Task RefreshDataAsync()
        {
            await LoadDataAsync();
        }

        // Loads apps from all configured repositories
        private async Task<List<AppItem>> LoadAllAppsFromRepositories()
        {
            // One client serves all repositories. Requests run one after another in
            // App.Repositories order, which fixes the order of the combined list.
            var allApps = new List<AppItem>();
            using var client = new HttpClient();

            foreach (var repo in App.Repositories)
            {
                try
                {
                    // Кэшбастинг: добавляем уникальный параметр v=timestamp
                    string cacheBuster = DateTime.Now.Ticks.ToString();
                    // The tick count differs for each request, so every fetch has a new URL and
                    // cannot be answered from an HTTP cache.
                    var response = await client.GetStringAsync(new Uri(repo.Url + "?v=" + cacheBuster));
                    // Invalid JSON throws here and the catch below skips the repository. An
                    // exception later in the loop keeps any apps from that repository that were
                    // already added.
                    var json = JsonObject.Parse(response);
                    // A missing "apps" key, or one that is not an array, adds nothing and raises
                    // no error.
                    var appsArray = json.ContainsKey("apps") && json["apps"].ValueType == JsonValueType.Array
                        ? json["apps"].GetArray()
                        : null;

                    if (appsArray != null)
                    {
                        foreach (var app in appsArray)
                        {
                            var obj = app.GetObject();
                            // GetString throws when the value is not a JSON string, for example a
                            // number or null, and that abandons the rest of the repository through
                            // the catch.
                            string baseUrl = obj.ContainsKey("base_url") ? obj["base_url"].GetString().Trim() : string.Empty;
                            string iconRelative = obj.ContainsKey("icon_url") ? obj["icon_url"].GetString().Trim() : string.Empty;
                            // An icon may be given relative to the app's base_url or as an
                            // absolute URL; both resolve through GetFullUrl.
                            string iconUrl = GetFullUrl(baseUrl, iconRelative);
                            string publisher = obj.ContainsKey("author") ? obj["author"].GetString().Trim() : string.Empty;
                            string size = obj.ContainsKey("size") ? obj["size"].GetString().Trim() : string.Empty;
                            string category = obj.ContainsKey("category") ? obj["category"].GetString().Trim() : string.Empty;

                            // Read screenshots array and convert relative → absolute
                            List<string> screenshotUrls = new List<string>();
                            if (obj.ContainsKey("screenshots") && obj["screenshots"].ValueType == JsonValueType.Array)
                            {
                                foreach (var shot in obj["screenshots"].GetArray())
                                {
                                    if (shot.ValueType == JsonValueType.String)
                                    {
                                        string shotRelative = shot.GetString().Trim();
                                        string shotFull = GetFullUrl(baseUrl, shotRelative);
                                        // Blank screenshot strings resolve to empty and are
                                        // dropped. All versions of the app share this one list
                                        // instance.
                                        if (!string.IsNullOrEmpty(shotFull))
                                            screenshotUrls.Add(shotFull);
                                    }
                                }
                            }

                            // With a "versions" array, each entry becomes its own AppItem carrying
                            // the app-level fields, and LoadDataAsync later keeps only the
                            // highest. Without the array, version and download_url are read from
                            // the app object itself as a single entry.
                            if (obj.ContainsKey("versions") && obj["versions"].ValueType == JsonValueType.Array)
                            {
                                foreach (var ver in obj["versions"].GetArray())
                                {
                                    var verObj = ver.GetObject();
                                    // Unlike the app-level fields, version and download_url are
                                    // not trimmed.
                                    string version = verObj.ContainsKey("version") ? verObj["version"].GetString() : string.Empty;
                                    string downloadRelative = verObj.ContainsKey("download_url") ? verObj["download_url"].GetString() : string.Empty;
                                    string downloadUrl = GetFullUrl(baseUrl, downloadRelative);

                                    allApps.Add(new AppItem
                                    {
                                        Id = obj.ContainsKey("id") ? (obj["id"].ValueType == JsonValueType.Number ? obj["id"].GetNumber().ToString() : obj["id"].GetString()) : string.Empty,
                                        Name = obj.ContainsKey("title") ? obj["title"].GetString() : string.Empty,
                                        Description = obj.ContainsKey("description") ? obj["description"].GetString() : string.Empty,
                                        Icon = iconUrl,
                                        Publisher = publisher,
                                        DownloadUrl = downloadUrl,
                                        Size = size,
                                        Version = version,
                                        Category = category,
                                        BaseUrl = baseUrl,
                                        Screenshots = screenshotUrls,
                                        Os = obj.ContainsKey("os") ? obj["os"].GetString() : string.Empty
                                    });
                                }
                            }
                            else
                            {
                                // Backward compatibility
                                allApps.Add(new AppItem
                                {
                                    Id = obj.ContainsKey("id") ? (obj["id"].ValueType == JsonValueType.Number ? obj["id"].GetNumber().ToString() : obj["id"].GetString()) : string.Empty,
                                    Name = obj.ContainsKey("title") ? obj["title"].GetString() : string.Empty,
                                    Description = obj.ContainsKey("description") ? obj["description"].GetString() : string.Empty,
                                    Icon = iconUrl,
                                    Publisher = publisher,
                                    DownloadUrl = obj.ContainsKey("download_url") ? GetFullUrl(baseUrl, obj["download_url"].GetString()) : string.Empty,
                                    Size = size,
                                    Version = obj.ContainsKey("version") ? obj["version"].GetString() : string.Empty,
                                    Category = category,
                                    BaseUrl = baseUrl,
                                    Screenshots = screenshotUrls,
                                    Os = obj.ContainsKey("os") ? obj["os"].GetString() : string.Empty
                                });
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // skip repository on error
                }
            }

            // Apps keep their repository order, then their order within each catalog.
            return allApps;
        }

        // Helper: resolve relative URL against base_url
        private string GetFullUrl(string baseUrl, string relativeOrAbsoluteUrl)
        {
            // Empty input gives empty, which callers use to drop entries. For example, base
            // "repo/apps" with "/icons/a.png" gives "repo/apps/icons/a.png", because leading
            // slashes on the relative part are trimmed and exactly one slash is added.
            if (string.IsNullOrEmpty(relativeOrAbsoluteUrl))
                return string.Empty;

            // If it's already absolute, return as-is
            if (relativeOrAbsoluteUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                relativeOrAbsoluteUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // The http/https check ignores case, and absolute URLs ignore base_url entirely.
                return relativeOrAbsoluteUrl;
            }

            // If no baseUrl, we can't resolve – return as-is (fallback)
            if (string.IsNullOrEmpty(baseUrl))
                return relativeOrAbsoluteUrl;

            // Combine: baseUrl + / + relativeUrl (ensure exactly one slash)
            if (!baseUrl.EndsWith("/"))
                return baseUrl + "/" + relativeOrAbsoluteUrl.TrimStart('/');
            else
                return baseUrl + relativeOrAbsoluteUrl.TrimStart('/');
        }

        /// <summary>
        /// Builds one group for each known category key, even when it is empty, then adds a final
        /// catch-all group.
        /// </summary>
        private List<CategoryGroup> CreateCategoryGroups(List<AppItem> allApps)
        {
            var content = new List<CategoryGroup>();
            // Keys must match the catalog's trimmed category value exactly, case included, so
            // "Games" does not land in "games". Values are the titles shown.
            var categoriesMap = new Dictionary<string, string>
    {
        { "games", "игры" },
        { "store", "др. магазины приложений" },
        { "entertainment", "развлечения" },
        { "music+video", "музыка + видео" },
        { "tools", "инструменты" },
        { "livestyle", "лайвстайл" },
        { "news+weather", "новости + погода" },
        { "health+fitness", "здоровье + фитнес" },
        { "photo", "фото" },
        { "social", "социальные" },
        { "sports", "спорт" },
        { "business", "бизнес" },
        { "education", "обучение" }
    };

            foreach (var kv in categoriesMap)
            {
                var group = new CategoryGroup
                {
                    Title = kv.Value,
                    Items = allApps.Where(app => app.Category == kv.Key).ToList()
                };
                // Empty groups are added as well, so the number of groups stays the same whatever
                // the catalog holds.
                content.Add(group);
            }

            // Категория "прочее" — всё, что не попадает в перечисленные выше
            var otherGroup = new CategoryGroup
            {
                Title = "прочее",
                Items = allApps.Where(app => app.Category == null || !categoriesMap.ContainsKey(app.Category)).ToList()
            };
            // Apps with an empty or unknown category, including ones whose "category" key was
            // missing, land here.
            content.Add(otherGroup);

            return content;
        }

        /// <summary>
        /// Nothing is saved; the page relies on NavigationCacheMode to keep its state.
        /// </summary>
        private void NavigationHelper_SaveState(object sender, SaveStateEventArgs e) { }

        private void GroupSection_ItemClick(object sender, Windows.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            // The clicked group goes to CategoryPage whole. A failed navigation throws with the
            // localized message from the Resources file.
            var group = (CategoryGroup)e.ClickedItem;
            if (!this.Frame.Navigate(typeof(CategoryPage), group))
                throw new Exception(this.resourceLoader.GetString("NavigationFailedExceptionMessage"));
        }

        private void ItemView_ItemClick(object sender, Windows.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            // The AppItem chosen here is the deduplicated, highest version of that Id.
            var clickedItem = (AppItem)e.ClickedItem;
            if (!this.Frame.Navigate(typeof(AppPage), clickedItem))
                throw new Exception(this.resourceLoader.GetString("NavigationFailedExceptionMessage"));
        }

        private async void OnSearchButtonClick(object sender, RoutedEventArgs e)
        {
            // Передаём все приложения
            var allApps = this.DefaultViewModel["AllApps"] as ObservableCollection<AppItem>;
            // The search page gets a snapshot copy of the list. If no load has finished yet, the
            // view model has no AllApps entry, which reads as null, and the search starts empty.
            var appsList = allApps != null ? allApps.ToList() : new List<AppItem>();
            // The navigation parameter is the copied list, so changes a later refresh makes to the
            // view model do not reach an open search page.
            if (!this.Frame.Navigate(typeof(SearchPage), appsList))
                throw new Exception(this.resourceLoader.GetString("NavigationFailedExceptionMessage"));
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing reloads on the way back from settings, so a changed App.ShowAllOs shows up
            // only when LoadDataAsync runs again.
            if (!this.Frame.Navigate(typeof(SettingsPage)))
                throw new Exception(this.resourceLoader.GetString("NavigationFailedExceptionMessage"));
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Same path as the visibility refresh, and a no-op while a load is running.
            await RefreshDataAsync();
        }

        private void IconImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // The Tag property doubles as the retry marker, so each Image gets at most one
            // fallback attempt.
            var img = sender as Image;
            if (img == null) return;

            var bmp = img.Source as BitmapImage;
            if (bmp == null || bmp.UriSource == null)
                return;

            // The failing URL is stored in Tag when a fallback is tried.
            string originalUrl = bmp.UriSource.AbsoluteUri;

            // Avoid infinite loop: if fallback already attempted, stop
            if (img.Tag != null)
                return;

            // When no fallback exists, Tag stays null and the image keeps its failed source, so a
            // later failure can try again.
            Uri fallbackUri = MEmarket.App.GetFallbackIconUri(bmp.UriSource);
            if (fallbackUri != null)
            {
                img.Tag = originalUrl;  // mark as already retried
                img.Source = new BitmapImage(fallbackUri);
            }
        }

        /// <summary>
        /// Hands navigation to the helper that the constructor wired to the LoadState and SaveState
        /// handlers.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e) => this.navigationHelper.OnNavigatedTo(e);
    }
}
