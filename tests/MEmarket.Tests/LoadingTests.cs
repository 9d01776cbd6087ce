/*
 * These tests call App's static loading and URL helpers, and LocalAppsManager, directly without
 * the device. LoadAppsAsync reads the static App.Repositories list and fills App.Apps, which the
 * test then inspects. The URL and icon helpers are checked on fixed inputs. The LocalAppsManager
 * test saves the stored list first and restores it afterwards.
 */
using MEmarket.Models;
using MEmarket.Services;
using Xunit;

namespace MEmarket.Tests
{
    public class LoadingTests
    {
        [Fact]
        public async Task LoadAppsAsync_reads_both_forms_resolves_paths_and_skips_a_failing_repository()
        {
            using var catalogue = new Catalogue();
            // In the multi-version form, each entry in versions becomes its own app. All of them
            // share the id, icon and screenshots. This base_url has no trailing slash.
            var versions = Apps.App("7", "Notes").With("base_url", "http://127.0.0.1:9/base").With("icon_url", "img/n.png")
                .With("screenshots", new[] { "/img/s1.png", "https://shots.test/s2.png" })
                .With("versions", new[] { new { version = "1.0", download_url = "f/n1.xap" }, new { version = "2.0", download_url = "f/n2.xap" } });
            // A base with a trailing slash and a path with a leading slash are still joined with a
            // single slash.
            var single = Apps.App("chess", "Chess", "3.1").With("base_url", "http://127.0.0.1:9/c/").With("download_url", "/chess.appx");
            // The middle repository answers 404 and is skipped, and the third is still read.
            App.Repositories = new List<Repository>
            {
                new Repository { Url = catalogue.Repo("/a.json", versions) },
                new Repository { Url = catalogue.Url + "missing.json" },
                new Repository { Url = catalogue.Repo("/b.json", single) }
            };

            await App.LoadAppsAsync();

            // Apps follow repository order, and within an app the order of its versions.
            Assert.Equal(new[] { "1.0", "2.0", "3.1" }, App.Apps.Select(a => a.Version));
            Assert.Equal(new[] { "http://127.0.0.1:9/base/f/n1.xap", "http://127.0.0.1:9/base/f/n2.xap", "http://127.0.0.1:9/c/chess.appx" }, App.Apps.Select(a => a.DownloadUrl));
            Assert.All(App.Apps.Take(2), a => Assert.Equal("http://127.0.0.1:9/base/img/n.png", a.Icon));
            // A relative screenshot is joined to base_url; an absolute one is kept as it is.
            Assert.Equal(new[] { "http://127.0.0.1:9/base/img/s1.png", "https://shots.test/s2.png" }, App.Apps[0].Screenshots);
            Assert.Equal(new[] { "7", "7", "chess" }, App.Apps.Select(a => a.Id));
        }

        [Fact]
        public void LocalAppsManager_keeps_the_latest_registration_of_an_id()
        {
            // Registration writes to storage shared with the app. The earlier list is restored in
            // finally so the test leaves it unchanged.
            var before = LocalAppsManager.LoadApps();
            try
            {
                LocalAppsManager.RegisterInstalledApp("tests-id", "Old", "icon.png", "1.0", "http://127.0.0.1/r.json", "http://127.0.0.1/a.xap");
                LocalAppsManager.RegisterInstalledApp("tests-id", "New", "icon.png", "2.0", "http://127.0.0.1/r.json", "http://127.0.0.1/b.xap");

                // After two registrations of one id, exactly one entry remains, holding the second
                // call's values.
                var entry = Assert.Single(LocalAppsManager.LoadApps(), a => a.Id == "tests-id");
                Assert.Equal(("New", "2.0", "http://127.0.0.1/b.xap"), (entry.Name, entry.InstalledVersion, entry.AppUrl));
            }
            finally
            {
                LocalAppsManager.SaveApps(before);
            }
        }

        [Fact]
        public void GetFullUrl_keeps_absolute_urls_and_joins_relative_ones_with_one_slash()
        {
            Assert.Equal("https://x.test/a.png", App.GetFullUrl("http://base.test", "https://x.test/a.png"));
            Assert.Equal("http://base.test/img/a.png", App.GetFullUrl("http://base.test", "/img/a.png"));
            // The base is trimmed of spaces and of its trailing slash before joining.
            Assert.Equal("http://base.test/img/a.png", App.GetFullUrl(" http://base.test/ ", "img/a.png"));
            // An empty base returns the relative path unchanged, and an empty path returns an
            // empty string.
            Assert.Equal("img/a.png", App.GetFullUrl("", "img/a.png"));
            Assert.Equal(string.Empty, App.GetFullUrl("http://base.test", ""));
        }

        [Fact]
        public void GetFallbackIconUri_swaps_jpg_and_png_only()
        {
            Assert.Equal("http://x.test/i.png", App.GetFallbackIconUri(new Uri("http://x.test/i.jpg")).AbsoluteUri);
            // The extension match ignores case, and .jpeg also maps to .png. Only jpg/jpeg and png
            // are swapped: .gif and a null Uri give null.
            Assert.Equal("http://x.test/i.png", App.GetFallbackIconUri(new Uri("http://x.test/i.JPEG")).AbsoluteUri);
            Assert.Equal("http://x.test/i.jpg", App.GetFallbackIconUri(new Uri("http://x.test/i.png")).AbsoluteUri);
            Assert.Null(App.GetFallbackIconUri(new Uri("http://x.test/i.gif")));
            Assert.Null(App.GetFallbackIconUri(null));
        }
    }
}
