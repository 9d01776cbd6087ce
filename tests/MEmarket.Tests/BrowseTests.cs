/*
 * Drives the app through the phone stubs and checks the rendered screen as text. Each test builds
 * a Catalogue that serves files and repository JSON, then starts a Phone over repositories made by
 * catalogue.Repo. Device.Tap and Device.Back then act on whatever the current page is and return
 * the new screen as text for the assertions. The tests cover paths from the hub and category lists
 * to an app page, the one-page-at-a-time Back stack, choosing among versions, the icon's retry
 * with the other extension, and the screenshot viewer.
 */
using WindowsPhone;
using Xunit;
using static MEmarket.Tests.Apps;

namespace MEmarket.Tests
{
    public class BrowseTests
    {
        /// <summary>Notes has an icon served only as .png but listed as .jpg, and a screenshot.</summary>
        private static Dictionary<string, object> Notes(Catalogue catalogue, string version, string size)
            => App("n", "Notes", version, author: "Anna").With("size", size).With("base_url", catalogue.Url)
                .With("icon_url", "img/notes.jpg").With("screenshots", new[] { "img/shot.png" });

        [Fact]
        public void Category_and_hub_items_open_the_app_page_and_back_goes_one_page_at_a_time()
        {
            using var catalogue = new Catalogue();
            using var phone = new Phone(catalogue.Repo("/p.json", App("c", "Chess", category: "games")));
            phone.Start();

            // Tapping the category "игры" lists only Chess. The app page can be reached both from
            // that category and from the hub, and each Back returns exactly one page.
            Assert.Equal(new[] { "Chess" }, Phone.Names(Device.Tap("игры"), "игры"));
            Assert.Contains("Chess description", Device.Tap("Chess"));
            Assert.StartsWith("игры\n", Device.Back());
            Assert.StartsWith("MEmarket\n", Device.Back());
            Assert.Contains("Chess description", Device.Tap("Chess"));
            Assert.StartsWith("MEmarket\n", Device.Back());
            // Back on the hub is the last step: the app closes instead of showing a screen.
            Assert.Equal("The app is closed.", Device.Back());
        }

        [Fact]
        public void App_page_shows_the_app_and_its_versions_and_picking_one_shows_its_size()
        {
            using var catalogue = new Catalogue();
            catalogue.Add("/img/notes.png", "png");
            var older = catalogue.Repo("/a.json", Notes(catalogue, "1.9", "1 MB"), App("c", "Chess", "3.1"));
            var newer = catalogue.Repo("/b.json", Notes(catalogue, "1.10", "2 MB"));
            // Notes is in both repositories. Its page marks 1.10, which comes from newer, and
            // shows that version's 2 MB size; tapping 1.9 switches to the size from older.
            using var phone = new Phone(newer, older);
            phone.Start();

            var screen = Device.Tap("Notes");
            // The icon line shows the .png address although Notes lists img/notes.jpg, because
            // only the .png is served.
            Assert.StartsWith($"(image) {catalogue.Url}img/notes.png\nNotes\nAnna\n(•) 1.10\n( ) 1.9\nРазмер: 2 MB\n", screen);
            Assert.Contains("Notes description", screen);
            Assert.Contains("Размер: 1 MB", Device.Tap("1.9"));
            Device.Back();

            screen = Device.Tap("Chess");
            // Chess is built with only an id, a name and a version, so Author and 1 MB on its page
            // come from defaults. Its single version shows as a Версия line rather than as a
            // choice.
            Assert.Equal("Chess\nAuthor\nВерсия: 3.1\nРазмер: 1 MB\nChess description\n[Скачать]", screen);
        }

        [Fact]
        public void A_failed_icon_is_tried_once_more_with_the_other_extension_on_every_page()
        {
            using var catalogue = new Catalogue();
            catalogue.Add("/img/notes.png", "png");
            using var phone = new Phone(catalogue.Repo("/p.json", Notes(catalogue, "1.0", "1 MB").With("category", "tools"),
                App("g", "Gone").With("base_url", catalogue.Url).With("icon_url", "img/gone.png")));
            var fallback = "(image) " + catalogue.Url + "img/notes.png";

            var hub = phone.Start();
            // Notes appears on two hub lines, each with the .png fallback, and the listed .jpg
            // address never shows.
            Assert.Equal(2, hub.Split('\n').Count(l => l.EndsWith(fallback)));
            Assert.DoesNotContain("notes.jpg", hub);
            // Gone's icon exists in neither form. Each of its two addresses has been requested
            // exactly twice by the time the hub is shown, so the retry goes only to the other
            // extension and no further.
            Assert.Equal((2, 2), (catalogue.Count("/img/gone.png"), catalogue.Count("/img/gone.jpg")));
            // The category page, the app page and the search page each show the fallback as well.
            Assert.Contains(fallback, Device.Tap("инструменты"));
            Assert.Contains(fallback, Device.Tap("Notes"));
            // Two Backs lead from the app page through the category page to the hub before search
            // is tapped.
            Device.Back();
            Device.Back();
            Assert.Contains(fallback, Device.Tap("поиск"));
        }

        [Fact]
        public void Tapping_a_screenshot_opens_it_and_its_button_closes_it()
        {
            using var catalogue = new Catalogue();
            using var phone = new Phone(catalogue.Repo("/p.json", Notes(catalogue, "1.0", "1 MB")));
            phone.Start();
            Device.Tap("Notes");
            var shot = catalogue.Url + "img/shot.png";

            // The screenshot is tapped by its full address, the text the app page renders for it.
            // The viewer shows only that image and a close button.
            Assert.Equal("(image) " + shot + "\n[закрыть]", Device.Tap(shot));
            // Closing the viewer returns to the app page that opened it.
            Assert.Contains("Notes description", Device.Tap("закрыть"));
        }
    }
}
