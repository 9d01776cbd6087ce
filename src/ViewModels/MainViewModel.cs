/*
 * Holds the data behind the main pages: every app from the configured repositories, those apps
 * grouped by category, and up to eight picked at random as featured. LoadData fetches the
 * repository indexes off the UI thread, fills the bound collections on the dispatcher and
 * publishes the list to App.Apps. IsDataLoaded and IsDataLoading block repeated loads, and
 * ResetLoadState lets the next LoadData fetch again.
 */
using MEmarket.Helpers;
using MEmarket.Models;
using MEmarket.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Threading.Tasks;
using Windows.Storage;
using Newtonsoft.Json.Linq;

namespace MEmarket.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// _isDataLoaded blocks further loads once the collections are filled; _isDataLoading
        /// blocks them while a load is running.
        /// </summary>
        private bool _isDataLoaded;
        private bool _isDataLoading;

        public MainViewModel()
        {
            Categories = new ObservableCollection<CategoryGroup>();
            AllApps = new ObservableCollection<AppItem>();
            Featured = new ObservableCollection<AppItem>();
            Items = new ObservableCollection<ItemViewModel>();
        }

        public ObservableCollection<CategoryGroup> Categories { get; private set; }
        public ObservableCollection<AppItem> AllApps { get; private set; }
        public ObservableCollection<AppItem> Featured { get; private set; }
        public ObservableCollection<ItemViewModel> Items { get; private set; }

        public bool IsDataLoaded
        {
            get { return _isDataLoaded; }
            private set
            {
                if (_isDataLoaded != value)
                {
                    _isDataLoaded = value;
                    NotifyPropertyChanged("IsDataLoaded");
                }
            }
        }

        public bool IsDataLoading
        {
            get { return _isDataLoading; }
            set
            {
                if (_isDataLoading != value)
                {
                    _isDataLoading = value;
                    NotifyPropertyChanged("IsDataLoading");
                }
            }
        }

        /// <summary>
        /// Only the loaded flag is cleared, so a call made while a load is still running is still
        /// ignored.
        /// </summary>
        public void ResetLoadState()
        {
            IsDataLoaded = false;
        }

        /// <summary>
        /// Callers cannot await this method. A failure leaves IsDataLoaded false, so a later call
        /// tries again.
        /// </summary>
        public async void LoadData()
        {
            if (IsDataLoaded || IsDataLoading) return;
            IsDataLoading = true;
            try
            {
                var loadedApps = await Task.Run(() => LoadAllAppsFromRepositoriesAsync());
                
                // The collections are bound to the UI, so they are filled on the dispatcher, and
                // IsDataLoaded is set only at the end of that callback.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    AllApps.Clear();
                    foreach (var app in loadedApps) AllApps.Add(app);
                    App.Apps = loadedApps;

                    Categories.Clear();
                    foreach (var g in CreateCategoryGroups(loadedApps)) Categories.Add(g);
                    
                    Featured.Clear();
                    var random = new Random();
                    // Ordering by a fresh random number for each app shuffles the list. With 20
                    // apps, 8 are featured; with 5 apps, all 5 are.
                    foreach (var app in loadedApps.OrderBy(x => random.Next()).Take(Math.Min(8, loadedApps.Count)))
                        Featured.Add(app);

                    IsDataLoaded = true;
                });
            }
            catch (Exception)
            {
                // Ошибка загрузки
            }
            finally
            {
                // This is queued after the update above, so the loading flag drops only after the
                // collections are filled. It is cleared on the failure path too.
                Deployment.Current.Dispatcher.BeginInvoke(() => IsDataLoading = false);
            }
        }

        private async Task<List<AppItem>> LoadAllAppsFromRepositoriesAsync()
        {
            var list = new List<AppItem>();
            using var httpClient = new HttpClient();

            // Repositories are fetched one after another. A repository that fails to download or
            // parse is skipped, and the apps from the others are kept. Apps are not deduplicated,
            // so an id listed by two repositories appears twice.
            foreach (var repo in App.Repositories)
            {
                try
                {
                    // The tick count is added as a v parameter so each request has a distinct URL
                    // and no cached copy is reused. '&' is used when the URL already has a query.
                    string cacheBuster = DateTime.Now.Ticks.ToString();
                    string fetchUrl = repo.Url;
                    if (fetchUrl.Contains("?")) fetchUrl += "&v=" + cacheBuster;
                    else fetchUrl += "?v=" + cacheBuster;

                    string json = await httpClient.GetStringAsync(fetchUrl);
                    var jObj = JObject.Parse(json);
                    // The index needs a 'packages' object keyed by package id; without one, the
                    // repository contributes nothing.
                    var packagesJson = jObj["packages"] as JObject;

                    if (packagesJson != null)
                    {
                        foreach (var pkgKv in packagesJson)
                        {
                            string pkgId = pkgKv.Key;
                            var pkgData = pkgKv.Value as JObject;
                            if (pkgData == null) continue;

                            string appType = (pkgData["app_type"]?.ToString() ?? "").Trim().ToLower();
                            // The comparison runs after trimming and lowercasing, so ' WinRT ' is
                            // kept, while a missing or different app_type skips the entry.
                            if (appType != "silverlight" && appType != "winrt") continue;

                            var item = new AppItem
                            {
                                Id = pkgId,
                                Name = pkgData["title"]?.ToString() ?? string.Empty,
                                Summary = pkgData["summary"]?.ToString() ?? string.Empty,
                                AppType = appType,
                                AppUrl = (pkgData["app_url"]?.ToString() ?? "").Trim(),
                                Category = (pkgData["category"]?.ToString() ?? "").Trim(),
                                LatestVersion = pkgData["latest_version"]?.ToString() ?? string.Empty
                            };

                            string rawIcon = (pkgData["icon"]?.ToString() ?? "").Trim();
                            // The icon path is resolved against the app's URL, and an empty result
                            // falls back to the bundled store logo.
                            item.Icon = App.GetFullUrl(item.AppUrl, rawIcon);
                            if (string.IsNullOrEmpty(item.Icon)) item.Icon = "/Assets/StoreLogo.png";

                            list.Add(item);
                        }
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return list;
        }

        /// <summary>
        /// Each app lands in exactly one group: the known category it matches case-insensitively,
        /// or else the trailing 'прочее' group. Known groups keep the fixed order below and are
        /// left out when empty.
        /// </summary>
        private List<CategoryGroup> CreateCategoryGroups(List<AppItem> allApps)
        {
            var groups = new List<CategoryGroup>();

            // Определённые категории и порядок
            var knownCategories = new[]
            {
                new KeyValuePair<string, string>("games", "игры"),
                new KeyValuePair<string, string>("store", "др. магазины приложений"),
                new KeyValuePair<string, string>("entertainment", "развлечения"),
                new KeyValuePair<string, string>("music+video", "музыка + видео"),
                new KeyValuePair<string, string>("tools", "инструменты"),
                new KeyValuePair<string, string>("livestyle", "лайвстайл"),
                new KeyValuePair<string, string>("news+weather", "новости + погода"),
                new KeyValuePair<string, string>("health+fitness", "здоровье + фитнес"),
                new KeyValuePair<string, string>("photo", "фото"),
                new KeyValuePair<string, string>("social", "социальные"),
                new KeyValuePair<string, string>("sports", "спорт"),
                new KeyValuePair<string, string>("business", "бизнес"),
                new KeyValuePair<string, string>("education", "обучение")
            };

            // Добавляем определённые категории (с приложениями)
            foreach (var cat in knownCategories)
            {
                var apps = allApps.Where(app => string.Equals(app.Category, cat.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                if (apps.Count > 0)
                {
                    groups.Add(new CategoryGroup { Title = cat.Value, Items = apps });
                }
            }

            // Добавляем неизвестные категории в группу «прочее»
            var knownKeys = knownCategories.Select(c => c.Key).ToList();
            var otherApps = allApps.Where(app => !knownKeys.Any(k => string.Equals(app.Category, k, StringComparison.OrdinalIgnoreCase))).ToList();
            if (otherApps.Count > 0)
            {
                groups.Add(new CategoryGroup { Title = "прочее", Items = otherApps });
            }

            return groups;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
