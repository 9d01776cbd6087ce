/*
 * Holds the application-wide state and startup logic. The repository list, the fetched app
 * catalogue and one display setting live in static properties that pages read and write directly.
 * The constructor restores the repositories and the setting from local settings, and the static
 * save methods write them back in the same format. LoadAppsAsync fetches each repository's JSON
 * catalogue, resolves relative links with GetFullUrl and replaces Apps with the new items. Launch
 * builds the root frame and opens the hub page, while activation after a save picker downloads the
 * chosen app into the picked file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;
using HttpClient = Windows.Web.Http.HttpClient;
using System.Linq;

namespace MEmarket
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Application
    {
        /// <summary>
        /// Holds the frame's original content transitions from launch, where they are removed,
        /// until the first navigation, where RootFrame_FirstNavigated puts them back; stays null
        /// when the frame had none.
        /// </summary>
        private TransitionCollection transitions;

        /// <summary>
        /// Flat catalogue rebuilt by LoadAppsAsync, with one item per listed version of an app, or
        /// one per app without a versions array; null until the first load finishes.
        /// </summary>
        public static List<Models.AppItem> Apps { get; set; }
        /// <summary>
        /// Catalogue sources, set in the constructor from local settings or a single default entry,
        /// and persisted only when SaveRepositories is called.
        /// </summary>
        public static List<Models.Repository> Repositories { get; set; }
        /// <summary>
        /// Read from local settings at startup, false when absent, and written back only by
        /// SaveSettings.
        /// </summary>
        public static bool ShowAllOs { get; set; }
        
        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
            this.Suspending += OnSuspending;
            // Both loads run before any page is created, so Repositories and ShowAllOs are already
            // set when the first page reads them.
            LoadRepositories();
            LoadSettings();
        }
        private void LoadRepositories()
        {
            var settings = Windows.Storage.ApplicationData.Current.LocalSettings;

            // Once SaveRepositories has stored this key, the default entry is never added again,
            // even if the saved list is empty.
            if (settings.Values.ContainsKey("Repositories"))
            {
                string serialized = settings.Values["Repositories"] as string;                    
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(serialized)))
                {
                    // Reads the JSON text that SaveRepositories writes; both must use the same
                    // list type for the round trip to work.
                    var serializer = new DataContractJsonSerializer(typeof(List<Models.Repository>));
                    Repositories = (List<Models.Repository>)serializer.ReadObject(stream);
                }
            }
            else
            {
                // First run with nothing saved: a single default repository.
                var repositoriesList = new List<Models.Repository>();
                repositoriesList.Add(new Models.Repository { Url = "http://apps-catalog.example/properties.json", Name = "MEmarket basic" });
                Repositories = repositoriesList;
            }
        }
        private void LoadSettings()
        {
            var settings = ApplicationData.Current.LocalSettings;
            // A missing key means the setting was never saved, so it falls back to false.
            if (settings.Values.ContainsKey("ShowAllOs"))
            {
                ShowAllOs = (bool)settings.Values["ShowAllOs"];
            }
            else
            {
                ShowAllOs = false;
            }
        }

        /// <summary>
        /// Static so pages can call it after changing ShowAllOs; nothing saves the value
        /// automatically, not even on suspend.
        /// </summary>
        public static void SaveSettings()
        {
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values["ShowAllOs"] = ShowAllOs;
        }

        /// <summary>
        /// Serializes the whole list to JSON text and stores it under one key, replacing the
        /// previous value; LoadRepositories reads it back on the next start.
        /// </summary>
        public static void SaveRepositories()
        {
            var settings = Windows.Storage.ApplicationData.Current.LocalSettings;

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(List<Models.Repository>));
                serializer.WriteObject(stream, Repositories);

                // Local settings hold the list as a string, so the serializer's UTF-8 bytes are
                // turned into text before storing.
                var bytes = stream.ToArray();
                var serialized = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                settings.Values["Repositories"] = serialized;
            }
        }

        /// <summary>
        /// Repositories are fetched one after another with one shared client. Results collect in a
        /// local list and are assigned to Apps only at the end, so readers keep the previous
        /// catalogue until every repository is done.
        /// </summary>
        public static async Task LoadAppsAsync()
        {
            var list = new List<Models.AppItem>();
            using var httpClient = new HttpClient();
            foreach(var rep in Repositories)
            {
                // Any failure in this block, such as a network error, malformed JSON or a field of
                // another JSON type making GetString throw, skips only the rest of this
                // repository. Items already added from it stay in the list, and the loop goes on
                // with the next repository.
                try
                {
                    // Appending the current tick count makes every request URL different, so a
                    // previously cached response isn't reused.
                    string cacheBuster = DateTime.Now.Ticks.ToString();
                    string response = await httpClient.GetStringAsync(new Uri(rep.Url + "?v=" + cacheBuster));
                    var parsed = Windows.Data.Json.JsonObject.Parse(response);
                    // A response without an "apps" array adds nothing.
                    if (parsed.ContainsKey("apps") && parsed["apps"].ValueType == Windows.Data.Json.JsonValueType.Array)
                    {
                        foreach (var appValue in parsed["apps"].GetArray())
                        {
                            var app = appValue.GetObject();

                            // Missing fields become empty strings; present ones are trimmed here,
                            // while title, description and os below are taken untrimmed.
                            string baseUrl = app.ContainsKey("base_url") ? app["base_url"].GetString().Trim() : string.Empty;
                            string iconUrlRaw = app.ContainsKey("icon_url") ? app["icon_url"].GetString().Trim() : string.Empty;
                            // An empty icon_url gives an empty Icon, since GetFullUrl returns
                            // empty for empty input.
                            string iconUrl = GetFullUrl(baseUrl, iconUrlRaw);
                            string author = app.ContainsKey("author") ? app["author"].GetString().Trim() : string.Empty;
                            string size = app.ContainsKey("size") ? app["size"].GetString().Trim() : string.Empty;
                            string category = app.ContainsKey("category") ? app["category"].GetString().Trim() : string.Empty;

                            // Extract screenshots
                            var screenshotsList = new List<string>();
                            // Non-string entries are skipped, as are entries that are empty after
                            // resolving.
                            if (app.ContainsKey("screenshots") && app["screenshots"].ValueType == Windows.Data.Json.JsonValueType.Array)
                            {
                                foreach (var screenshot in app["screenshots"].GetArray())
                                {
                                    if (screenshot.ValueType == Windows.Data.Json.JsonValueType.String)
                                    {
                                        string shotRaw = screenshot.GetString().Trim();
                                        string fullShotUrl = GetFullUrl(baseUrl, shotRaw);
                                        if (!string.IsNullOrEmpty(fullShotUrl))
                                        {
                                            screenshotsList.Add(fullShotUrl);
                                        }
                                    }
                                }
                            }

                            // Extract versions
                            if (app.ContainsKey("versions") && app["versions"].ValueType == Windows.Data.Json.JsonValueType.Array)
                            {
                                // Each version object becomes a separate item sharing the app's
                                // id, name, icon and the same screenshots list instance.
                                foreach (var versionValue in app["versions"].GetArray())
                                {
                                    var versionObj = versionValue.GetObject();
                                    string verNum = versionObj.ContainsKey("version") ? versionObj["version"].GetString() : string.Empty;
                                    string downloadUrlRaw = versionObj.ContainsKey("download_url") ? versionObj["download_url"].GetString() : string.Empty;
                                    string downloadUrl = versionObj.ContainsKey("download_url") ? GetFullUrl(baseUrl, downloadUrlRaw) : string.Empty;

                                    // Id accepts a JSON number or string; the number 42 becomes
                                    // "42" through the double's ToString.
                                    list.Add(new Models.AppItem
                                    {
                                        Id = app.ContainsKey("id") ? (app["id"].ValueType == Windows.Data.Json.JsonValueType.Number ? app["id"].GetNumber().ToString() : app["id"].GetString()) : string.Empty,
                                        Name = app.ContainsKey("title") ? app["title"].GetString() : string.Empty,
                                        Description = app.ContainsKey("description") ? app["description"].GetString() : string.Empty,
                                        Icon = iconUrl,
                                        Publisher = author,
                                        DownloadUrl = downloadUrl,
                                        Size = size,
                                        Version = verNum,
                                        Category = category,
                                        BaseUrl = baseUrl,
                                        Screenshots = screenshotsList,
                                        Os = app.ContainsKey("os") ? app["os"].GetString() : string.Empty
                                    });
                                }
                            }
                            else
                            {
                                // Without a versions array, the version and download link come
                                // from the app object itself, giving one item per app.
                                list.Add(new Models.AppItem
                                {
                                    Id = app.ContainsKey("id") ? (app["id"].ValueType == Windows.Data.Json.JsonValueType.Number ? app["id"].GetNumber().ToString() : app["id"].GetString()) : string.Empty,
                                    Name = app.ContainsKey("title") ? app["title"].GetString() : string.Empty,
                                    Description = app.ContainsKey("description") ? app["description"].GetString() : string.Empty,
                                    Icon = iconUrl,
                                    Publisher = author,
                                    DownloadUrl = app.ContainsKey("download_url") ? GetFullUrl(baseUrl, app["download_url"].GetString()) : string.Empty,
                                    Size = size,
                                    Version = app.ContainsKey("version") ? app["version"].GetString() : string.Empty,
                                    Category = category,
                                    BaseUrl = baseUrl,
                                    Screenshots = screenshotsList,
                                    Os = app.ContainsKey("os") ? app["os"].GetString() : string.Empty
                                });
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
            
            // Replaces the whole catalogue, with an empty list when every repository failed.
            Apps = list;
        }

        public static string GetFullUrl(string baseUrl, string relativeOrAbsoluteUrl)
        {
            // Null or empty input gives an empty string whatever the base, and callers treat that
            // as no link.
            if (string.IsNullOrEmpty(relativeOrAbsoluteUrl)) return string.Empty;
            baseUrl = baseUrl?.Trim() ?? string.Empty;
            relativeOrAbsoluteUrl = relativeOrAbsoluteUrl.Trim();
            // Absolute http or https values ignore the base; the prefix check is case-insensitive.
            if (relativeOrAbsoluteUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || 
                relativeOrAbsoluteUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return relativeOrAbsoluteUrl;
            }
            // With no base, the value is returned trimmed but otherwise unchanged.
            if (string.IsNullOrEmpty(baseUrl)) return relativeOrAbsoluteUrl;
            // Exactly one slash joins base and path: base "apps" with "/icons/a.png" gives
            // "apps/icons/a.png", and base "apps/" with "a.png" gives "apps/a.png". Only the
            // path's leading slashes are removed, so a base ending in several slashes keeps them.
            if (!baseUrl.EndsWith("/"))
            {
                return baseUrl + "/" + relativeOrAbsoluteUrl.TrimStart('/');
            }
            return baseUrl + relativeOrAbsoluteUrl.TrimStart('/');
        }

        /// <summary>
        /// Compares versions part by part between the dots: numbers by value, so "1.10" is above
        /// "1.9", other parts as text; with equal parts the longer version is the higher.
        /// </summary>
        public static int CompareVersions(string x, string y)
        {
            // Null is treated as empty, which splits into one empty part.
            var left = (x ?? string.Empty).Split('.');
            var right = (y ?? string.Empty).Split('.');
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                long l, r;
                // A numeric part against a non-numeric one falls back to ordinal text comparison,
                // so "2.a" ranks above "2.10" because 'a' sorts after '1'. Digit runs too large
                // for a long also fail TryParse and compare as text.
                int result = long.TryParse(left[i], out l) && long.TryParse(right[i], out r) ? l.CompareTo(r) : string.CompareOrdinal(left[i], right[i]);
                if (result != 0) return result;
            }
            // Gives zero only when both have the same number of parts and every part matched.
            return left.Length.CompareTo(right.Length);
        }

        /// <summary>
        /// Swaps the image extension of the same address: a .jpg or .jpeg URI yields .png (for
        /// example "icon.jpeg" becomes "icon.png"), a .png URI yields .jpg, and anything else
        /// yields null.
        /// </summary>
        public static Uri GetFallbackIconUri(Uri sourceUri)
        {
            if (sourceUri == null) return null;
            // The check uses the full absolute URI, so one with a query or fragment after the
            // extension doesn't match and gets null.
            string urlStr = sourceUri.AbsoluteUri;
            if (urlStr.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || 
                urlStr.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                int lastDotIndex = urlStr.LastIndexOf('.');
                if (lastDotIndex > -1)
                {
                    return new Uri(urlStr.Substring(0, lastDotIndex) + ".png");
                }
            }
            else if (urlStr.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                int lastDotIndex = urlStr.LastIndexOf('.');
                if (lastDotIndex > -1)
                {
                    return new Uri(urlStr.Substring(0, lastDotIndex) + ".jpg");
                }
            }
            return null;
        }
        
        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used when the application is launched to open a specific file, to display
        /// search results, and so forth.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            var rootFrame = Window.Current.Content as Frame;

            // Do not repeat app initialization when the Window already has content,
            // just ensure that the window is active
            if (rootFrame == null)
            {
                // Create a Frame to act as the navigation context and navigate to the first page
                rootFrame = new Frame();
                // The frame keeps at most one page in its cache.
                rootFrame.CacheSize = 1;
                // The frame takes the first entry of the app's language list.
                rootFrame.Language = Windows.Globalization.ApplicationLanguages.Languages[0];
                Window.Current.Content = rootFrame;
            }


            // Existing content means the app was already running, so only activation below is
            // needed.
            if (rootFrame.Content == null)
            {
                // The transitions are copied out and cleared so the first page appears without
                // them; they return on the first navigation.
                if (rootFrame.ContentTransitions != null)
                {
                    transitions = new TransitionCollection();
                    foreach (var c in rootFrame.ContentTransitions)
                    {
                        transitions.Add(c);
                    }
                }

                rootFrame.ContentTransitions = null;
                // The handler unsubscribes itself, so it runs for the first navigation only.
                rootFrame.Navigated += RootFrame_FirstNavigated;

                // Launch arguments pass to the hub page; if navigation fails, launching stops with
                // an exception.
                if (!rootFrame.Navigate(typeof (HubPage), e.Arguments))
                {
                    throw new Exception("Failed to create initial page");
                }
            }

            // Ensure the current window is active
            Window.Current.Activate();
        }

        /// <summary>
        /// Restores the content transitions after the app has launched.
        /// </summary>
        /// <param name="sender">The object where the handler is attached.</param>
        /// <param name="e">Details about the navigation event.</param>
        private void RootFrame_FirstNavigated(object sender, NavigationEventArgs e)
        {
            var rootFrame = sender as Frame;
            rootFrame.ContentTransitions = this.transitions;
            // Removing the handler keeps later navigations from resetting the transitions again.
            rootFrame.Navigated -= this.RootFrame_FirstNavigated;
        }

        /// <summary>
        /// Only save picker continuation is handled; other activation kinds get just the base
        /// behaviour.
        /// </summary>
        protected override void OnActivated(IActivatedEventArgs args)
        {
            base.OnActivated(args);

            // Handle continuation from file save picker
            if (args.Kind == ActivationKind.PickSaveFileContinuation)
            {
                var continuationArgs = args as FileSavePickerContinuationEventArgs;
                if (continuationArgs != null)
                {
                    ContinueFileSavePicker(continuationArgs);
                }
            }
        }

        /// <summary>
        /// Started from OnActivated without being awaited, so activation returns before the
        /// download ends. Expects the continuation data to carry "DownloadUrl" and "AppName"
        /// strings set when the picker was opened. A cancelled picker gives a null File, and then
        /// nothing happens.
        /// </summary>
        private async void ContinueFileSavePicker(FileSavePickerContinuationEventArgs args)
        {
            if (args.File != null)
            {
                var continuationData = args.ContinuationData;
                var file = args.File;
                string downloadUrl = continuationData["DownloadUrl"] as string;
                string appName = continuationData["AppName"] as string;

                var statusBar = Windows.UI.ViewManagement.StatusBar.GetForCurrentView();
                await statusBar.ShowAsync();
                statusBar.ProgressIndicator.Text = "Скачивание " + appName;
                // A null progress value shows an indeterminate indicator, since the download
                // length isn't tracked.
                statusBar.ProgressIndicator.ProgressValue = null;
                await statusBar.ProgressIndicator.ShowAsync();

                try
                {
                    using var httpClient = new HttpClient();
                    // EnsureSuccessStatusCode turns an HTTP error status into an exception, which
                    // lands in the catch and shows the error dialog.
                    using (var response = (await httpClient.GetAsync(new Uri(downloadUrl))).EnsureSuccessStatusCode())
                    using (var inputStream = await response.Content.ReadAsInputStreamAsync())
                    {
                        using (var outputStream = await file.OpenStreamForWriteAsync())
                        {
                            // A file picked to be overwritten keeps its old length until it is cut.
                            outputStream.SetLength(0);
                            // Reads in chunks of up to 64 KB; Partial lets each read return as
                            // soon as some data arrives instead of waiting for a full buffer.
                            Windows.Storage.Streams.Buffer buffer = new Windows.Storage.Streams.Buffer(65536);
                            while (true)
                            {
                                var readBuffer = await inputStream.ReadAsync(buffer, buffer.Capacity, Windows.Storage.Streams.InputStreamOptions.Partial);
                                // A zero-length read marks the end of the response body.
                                if (readBuffer.Length == 0)
                                    break;

                                // Each chunk is copied into a new array of exactly the read length
                                // before being written.
                                byte[] bytes = new byte[readBuffer.Length];
                                readBuffer.CopyTo(bytes);

                                await outputStream.WriteAsync(bytes, 0, (int)readBuffer.Length);
                            }
                        }
                    }
                    // The indicator is hidden on both the success and the failure path so it
                    // doesn't stay visible.
                    await statusBar.ProgressIndicator.HideAsync();

                    // Notification
                    await new MessageDialog(string.Format("Приложение {0} скачано.", appName), "(o^?^o)").ShowAsync();
                }
                catch (Exception ex)
                {
                    // The dialog shows the exception's message after the fixed prefix.
                    await statusBar.ProgressIndicator.HideAsync();
                    await new MessageDialog(string.Format("Ошибка скачивания: {0}", ex.Message)).ShowAsync();
                }
            }
        }

        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private void OnSuspending(object sender, SuspendingEventArgs e)
        {
            // The deferral is completed at once and nothing is saved here, so settings persist
            // only through the explicit save calls.
            var deferral = e.SuspendingOperation.GetDeferral();
            deferral.Complete();
        }

    }
}
