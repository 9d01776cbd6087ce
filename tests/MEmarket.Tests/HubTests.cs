/*
 * These tests check the hub the app builds at start from catalogue JSON served on the local
 * listener. They cover its three sections, merging one id across repositories, OS filtering,
 * category grouping, skipping broken repositories, and reloading. Each test publishes repositories
 * with Catalogue.Repo and Apps.App and starts a Phone pointing at them. It then reads app names
 * between section headers with Phone.Names, or raw lines with Phone.Section.
 */
using WindowsPhone;
using Xunit;
using static MEmarket.Tests.Apps;

namespace MEmarket.Tests
{
    public class HubTests
    {
        /// <summary>
        /// These are the fourteen category lines in the order the hub lists them. They are compared
        /// after dropping each line's two-character prefix.
        /// </summary>
        private static readonly string[] Categories =
        {
            "игры", "др. магазины приложений", "развлечения", "музыка + видео", "инструменты", "лайвстайл", "новости + погода",
            "здоровье + фитнес", "фото", "социальные", "спорт", "бизнес", "обучение", "прочее"
        };

        [Fact]
        public void Start_shows_the_hub_with_its_three_sections_from_the_catalogue()
        {
            using var catalogue = new Catalogue();
            var names = Enumerable.Range(1, 8).Select(i => "App" + i).ToList();
            // The app list is App1 to App8, all WP8.1, plus "Old" marked WP8. Old is hidden by
            // default, so it must appear in no section.
            var repo = catalogue.Repo("/p.json", names.Select(n => App(n, n)).Append(App("old", "Old", os: "WP8")).ToArray());
            using var phone = new Phone(repo);

            var screen = phone.Start();

            Assert.StartsWith("MEmarket\nрекомендуемые\n", screen);
            var featured = Phone.Names(screen, "рекомендуемые", "все приложения");
            // The featured section must hold seven different names, all taken from the eight apps.
            // Which seven is not asserted.
            Assert.Equal(7, featured.Distinct().Count());
            Assert.Subset(names.ToHashSet(), featured.ToHashSet());
            // The full list keeps the catalogue's order and contains exactly the eight WP8.1 apps.
            Assert.Equal(names, Phone.Names(screen, "все приложения", "категории"));
            Assert.Equal(Categories, Phone.Section(screen, "категории", "[настройки]").Select(l => l.Substring(2)));
        }

        [Fact]
        public void Hub_keeps_one_entry_per_id_with_the_highest_version_by_number_across_repositories()
        {
            using var catalogue = new Catalogue();
            // "1.10" and "1.9" are compared by number, so 1.10 wins because 10 > 9. A plain string
            // comparison would rank "1.9" higher. "Versions" lists two versions but must still
            // give a single hub entry.
            var first = catalogue.Repo("/a.json",
                App("x", "X ten", "1.10"),
                App("v", "Versions").With("versions", new[] { new { version = "1.0" }, new { version = "2.0" } }));
            var second = catalogue.Repo("/b.json", App("x", "X nine", "1.9"));
            using var phone = new Phone(first, second);

            Assert.Equal(new[] { "X ten", "Versions" }, Phone.Names(phone.Start(), "все приложения", "категории"));
        }

        [Fact]
        public void Only_WP81_apps_show_unless_the_show_all_OS_setting_is_on()
        {
            using var catalogue = new Catalogue();
            // By default only an exact "WP8.1" passes: the lowercase "wp8.1" and the empty os are
            // both dropped.
            var repo = catalogue.Repo("/p.json", App("a", "Phone81"), App("b", "Phone8", os: "WP8"), App("c", "Lower", os: "wp8.1"), App("d", "NoOs").With("os", ""));

            using (var phone = new Phone(false, repo))
                Assert.Equal(new[] { "Phone81" }, Phone.Names(phone.Start(), "все приложения", "категории"));
            using (var phone = new Phone(true, repo))
                Assert.Equal(new[] { "Phone81", "Phone8", "Lower", "NoOs" }, Phone.Names(phone.Start(), "все приложения", "категории"));
        }

        [Fact]
        public void Categories_group_known_keys_and_put_unknown_empty_and_other_case_into_прочее()
        {
            using var catalogue = new Catalogue();
            // "Games" differs in case from the known key "games". It ends up in прочее together
            // with the unknown and empty categories.
            var repo = catalogue.Repo("/p.json", App("a", "Chess", category: "games"), App("b", "Odd", category: "weird"),
                App("c", "Blank", category: ""), App("d", "Capital", category: "Games"), App("e", "Tool", category: "tools"));
            using var phone = new Phone(repo);
            phone.Start();

            // With no end header given, the section runs to the end of the screen.
            Assert.Equal(new[] { "Chess" }, Phone.Names(Device.Tap("игры"), "игры"));
            Device.Back();
            Assert.Equal(new[] { "Odd", "Blank", "Capital" }, Phone.Names(Device.Tap("прочее"), "прочее"));
            Device.Back();
            // A known category with no apps opens with an empty list.
            Assert.Empty(Phone.Names(Device.Tap("спорт"), "спорт"));
        }

        [Fact]
        public void A_failing_repository_is_skipped_and_keeps_the_apps_read_before_its_failure()
        {
            using var catalogue = new Catalogue();
            // A numeric title fails reading at Faulty. BeforeFault, read earlier, is kept;
            // AfterFault is never reached.
            var broken = catalogue.Repo("/broken.json", App("a", "BeforeFault"), App("b", "Faulty").With("title", 5), App("c", "AfterFault"));
            var bad = catalogue.Add("/bad.json", "{ not json");
            var good = catalogue.Repo("/good.json", App("d", "Good"));
            // The first three repositories fail in three ways: 404, a bad app and invalid JSON.
            // Only good.json loads completely.
            using var phone = new Phone(catalogue.Url + "missing.json", broken, bad, good);

            Assert.Equal(new[] { "BeforeFault", "Good" }, Phone.Names(phone.Start(), "все приложения", "категории"));
        }

        [Fact]
        public void Refresh_and_resume_load_every_repository_again_with_a_new_cache_buster()
        {
            using var catalogue = new Catalogue();
            var first = catalogue.Repo("/a.json", App("a", "First"));
            var second = catalogue.Repo("/b.json", App("b", "Second"));
            using var phone = new Phone(first, second);
            phone.Start();

            // b.json is republished with an extra app that only a reload can show.
            catalogue.Repo("/b.json", App("b", "Second"), App("c", "Added"));
            Assert.Equal(new[] { "First", "Second", "Added" }, Phone.Names(Device.Tap("обновить"), "все приложения", "категории"));
            // Hiding and showing the device is a resume, which triggers the third load.
            Device.Hide();
            Device.Show();

            // Start, refresh and resume each request both repositories once.
            Assert.Equal(3, catalogue.Count("/a.json"));
            Assert.Equal(3, catalogue.Count("/b.json"));
            var busters = catalogue.Requests.Where(r => r.StartsWith("/a.json")).Select(r => r.Substring("/a.json".Length)).ToList();
            // Every request carries ?v= with digits, and all three values differ, so no earlier
            // response can be reused.
            Assert.All(busters, b => Assert.Matches(@"^\?v=\d+$", b));
            Assert.Equal(3, busters.Distinct().Count());
        }
    }
}
