/*
 * These tests check downloading a package and searching the catalogue by driving the MEmarket app
 * through the WindowsPhone device. Each test serves a catalogue from a local Catalogue listener
 * and points a fresh Phone at it. It then taps and types, and compares the screen text that each
 * Device call returns. Download tests check the file type and name the save dialog offers, what
 * ends up in the phone's Documents folder, and the messages for a missing link, a cancel and a
 * failed request. Search tests check filtering, and what the search page shows before the first
 * load has finished.
 */
using WindowsPhone;
using Xunit;
using static MEmarket.Tests.Apps;

namespace MEmarket.Tests
{
    public class DownloadSearchTests
    {
        [Fact]
        public void Download_saves_the_picked_version_into_the_chosen_file_over_a_longer_one()
        {
            using var catalogue = new Catalogue();
            // Only n1.xap is served. Each version's relative download_url is joined to base_url
            // with one slash, so "files/n1.xap" resolves to this path.
            catalogue.Add("/files/n1.xap", "version one ✓");
            var versions = new[] { new { version = "1.0", download_url = "files/n1.xap" }, new { version = "2.0", download_url = "files/n2.xap" } };
            using var phone = new Phone(catalogue.Repo("/p.json", App("n", "Notes").With("base_url", catalogue.Url).With("versions", versions)));
            phone.Start();
            Directory.CreateDirectory(Path.Combine(phone.Folder, "Documents"));
            // The file already at the target path is longer than the new content. The last
            // assertion passes only if saving replaces the whole file rather than writing over its
            // start.
            File.WriteAllText(Path.Combine(phone.Folder, "Documents", "n1.xap"), "an older and longer package");
            Device.Tap("Notes");
            Device.Tap("1.0");

            // The suggested name is the last segment of the chosen version's URL. The file type
            // shown follows its .xap extension.
            Assert.Equal("Save as\nXAP-файлы (.xap)\n> n1.xap\n[Save]\n[Cancel]", Device.Tap("Скачать"));
            Assert.Contains("Приложение Notes скачано.", Device.Tap("Save"));
            Assert.Equal("version one ✓", File.ReadAllText(Path.Combine(phone.Folder, "Documents", "n1.xap")));
        }

        [Fact]
        public void Download_offers_the_file_type_of_the_extension_and_reports_a_missing_link_a_cancel_a_dead_address_and_an_error_status()
        {
            using var catalogue = new Catalogue();
            // This port was free a moment ago and nothing listens on it. A download from it fails
            // to connect instead of getting an HTTP status.
            var dead = "http://127.0.0.1:" + Catalogue.FreePort() + "/dead.appx";
            // The port-9 addresses are never requested here: each of those dialogs is cancelled or
            // left with Back. They only feed the type and name shown.
            using var phone = new Phone(catalogue.Repo("/p.json", App("a", "NoLink"), App("b", "Dead").With("download_url", dead),
                App("c", "Bundle").With("download_url", "http://127.0.0.1:9/c.appxbundle"), App("d", "Zip").With("download_url", "http://127.0.0.1:9/d.zip"),
                App("q", "Query").With("download_url", "http://127.0.0.1:9/q.xap?token=1"), App("e", "NoExtension").With("download_url", "http://127.0.0.1:9/get"),
                App("f", "Gone").With("download_url", catalogue.Url + "gone.xap")));
            phone.Start();
            var documents = Path.Combine(phone.Folder, "Documents");

            Device.Tap("NoLink");
            // NoLink has no download_url, so tapping download shows a message instead of the save
            // dialog. Close returns to the app's page.
            Assert.Contains("Ссылка на скачивание недоступна.", Device.Tap("Скачать"));
            Assert.Contains("NoLink description", Device.Tap("Close"));
            Device.Back();

            Device.Tap("Bundle");
            Assert.Contains("APPX Bundle-файлы (.appxbundle)\n> c.appxbundle", Device.Tap("Скачать"));
            Assert.Contains("Bundle description", Device.Tap("Cancel"));
            // After a cancel, Documents must be missing or empty, so nothing was written.
            Assert.False(Directory.Exists(documents) && Directory.EnumerateFiles(documents).Any());
            Device.Back();

            Device.Tap("Zip");
            Assert.Contains("Файлы приложений (.zip)\n> d.zip", Device.Tap("Скачать"));
            // The first Back leaves the save dialog and the second leaves the app's page,
            // returning to the hub.
            Device.Back();
            Device.Back();

            Device.Tap("Query");
            // The query string is dropped from the suggested name.
            Assert.Contains("XAP-файлы (.xap)\n> q.xap\n", Device.Tap("Скачать"));
            Device.Back();
            Device.Back();

            Device.Tap("NoExtension");
            // A URL without an extension gives an empty extension in the label, and its last path
            // segment becomes the name.
            Assert.Contains("Файлы приложений (.)\n> get\n", Device.Tap("Скачать"));
            Device.Back();
            Device.Back();

            Device.Tap("Gone");
            Device.Tap("Скачать");
            // gone.xap is not served, so the listener answers 404 and the app reports a download
            // error.
            Assert.Contains("Ошибка скачивания: ", Device.Tap("Save"));
            // The chosen file is still created, but it is left empty.
            Assert.Equal("", File.ReadAllText(Path.Combine(documents, "gone.xap")));
            Device.Tap("Close");
            Device.Back();

            Device.Tap("Dead");
            Assert.Contains("APPX-файлы (.appx)", Device.Tap("Скачать"));
            // The dead port refuses the connection, which is reported with the same error prefix.
            Assert.Contains("Ошибка скачивания: ", Device.Tap("Save"));
        }

        [Fact]
        public void Search_filters_by_name_or_publisher_ignoring_case_and_back_returns_to_the_hub()
        {
            using var catalogue = new Catalogue();
            using var phone = new Phone(catalogue.Repo("/p.json", App("a", "Notes", author: "Anna"), App("b", "Chess", author: "Boris")));
            phone.Start();
            Device.Tap("поиск");

            Assert.Equal(new[] { "Notes", "Chess" }, Phone.Names(Device.Screen(), null));
            // "ANN" matches the publisher "Anna", so matching ignores case and also searches
            // publishers.
            Device.Type("ANN");
            Assert.Equal(new[] { "Notes" }, Phone.Names(Device.Tap("Search"), null));
            Device.Type("ches");
            Assert.Equal(new[] { "Chess" }, Phone.Names(Device.Tap("Search"), null));
            Device.Type("zzz");
            Assert.StartsWith("No results found\n", Device.Tap("Search"));
            // An empty query lists every app again.
            Device.Type("");
            Assert.Equal(new[] { "Notes", "Chess" }, Phone.Names(Device.Tap("Search"), null));
            Assert.StartsWith("MEmarket\n", Device.Back());
        }

        [Fact]
        public void Search_before_the_first_load_has_finished_opens_empty()
        {
            // While Hold is unset, the listener blocks every .json request, so the first catalogue
            // load is still pending when search opens.
            using var catalogue = new Catalogue { Hold = new ManualResetEventSlim() };
            using var phone = new Phone(catalogue.Repo("/p.json", App("a", "Notes")));
            var timeout = Device.IdleTimeout;
            // The idle timeout is shortened while the catalogue request is held, and restored in
            // finally.
            Device.IdleTimeout = TimeSpan.FromSeconds(1);
            try
            {
                phone.Start();
                Assert.Equal("> (Search)\n[Search]", Device.Tap("поиск"));
            }
            finally
            {
                Device.IdleTimeout = timeout;
                // Releasing Hold lets the blocked listener thread answer. Otherwise it would wait
                // up to its 20-second limit.
                catalogue.Hold.Set();
            }
        }
    }
}
