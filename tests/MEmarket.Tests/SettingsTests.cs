/*
 * These tests cover the settings pages: the repository list, adding a repository with validation,
 * saving to LocalSettings.json, and the OS toggle. Each test starts a Phone against locally served
 * repositories and moves between pages by tapping labels. It compares the screen text, and the
 * settings file where saving matters.
 */
using WindowsPhone;
using Xunit;
using static MEmarket.Tests.Apps;

namespace MEmarket.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The repository list lies between the "  настройки" line and the [добавить] button. Each
        /// entry is a "• name" line followed by its indented URL.
        /// </summary>
        private static string Repositories(string screen) => string.Join("\n", Phone.Section(screen, "  настройки", "[добавить]"));

        [Fact]
        public void Settings_list_the_repositories_with_their_names_and_open_their_properties()
        {
            using var catalogue = new Catalogue();
            var repo = catalogue.Repo("/p.json", App("a", "Notes"));
            using var phone = new Phone(repo);
            phone.Start();

            var screen = Device.Tap("настройки");
            // The » marks the selected item of the settings page; it opens on "о программе".
            Assert.Equal("MEMARKET\n» о программе\n  репозитории\n  настройки\nMEmarket", screen);
            // The listed name is repo_name from properties.json, which Catalogue.Repo sets to
            // "Repo " plus the path.
            Assert.Equal("• Repo /p.json\n  " + repo, Repositories(Device.Tap("репозитории")));
            // The add button belongs only to the repository list.
            Assert.DoesNotContain("[добавить]", Device.Tap("настройки"));
            Device.Tap("репозитории");
            Assert.Equal("Repo /p.json\n" + repo, Device.Tap("Repo /p.json"));
            Assert.Contains("» о программе", Device.Back());
            Assert.StartsWith("MEmarket\n", Device.Back());
        }

        [Fact]
        public void An_added_repository_is_listed_saved_kept_after_a_restart_and_loaded_on_refresh()
        {
            using var catalogue = new Catalogue();
            var added = catalogue.Repo("/added.json", App("b", "Chess"));
            using var phone = new Phone(catalogue.Repo("/p.json", App("a", "Notes")));
            phone.Start();
            Device.Tap("настройки");
            Device.Tap("репозитории");

            Device.Tap("добавить");
            // Tapping Add with an empty field leaves the dialog open, with its input still empty.
            Assert.Equal("> \n[Add]\n[Cancel]", Device.Tap("Add"));
            Device.Type(added);
            // Cancel drops the typed URL, so it is not listed.
            Assert.DoesNotContain(added, Device.Tap("Cancel"));
            Device.Tap("добавить");
            Device.Type(added);
            Assert.EndsWith("• Repo /added.json\n  " + added, Repositories(Device.Tap("Add")));
            // The added repository is written to the settings file at once.
            Assert.Contains("added.json", File.ReadAllText(Path.Combine(phone.Folder, "LocalSettings.json")));
            // Closing the device and starting again on the same folder is a restart that rereads
            // the saved settings.
            Device.Close();

            phone.Start();
            Device.Tap("настройки");
            Assert.EndsWith("• Repo /added.json\n  " + added, Repositories(Device.Tap("репозитории")));
            Device.Back();
            // A refresh loads the added repository's apps after the existing ones.
            Assert.Equal(new[] { "Notes", "Chess" }, Phone.Names(Device.Tap("обновить"), "все приложения", "категории"));
        }

        [Fact]
        public void A_duplicate_a_non_http_or_an_unreadable_repository_is_refused_with_its_message()
        {
            using var catalogue = new Catalogue();
            // This repository has no apps; it is only used as the duplicate.
            var repo = catalogue.Repo("/p.json");
            // repo_name is a number, so this file is refused with the same message as a missing
            // one.
            var noName = catalogue.Add("/noname.json", "{\"last_updated\": \"2026\", \"creator\": \"c\", \"repo_name\": 5}");
            using var phone = new Phone(repo);
            phone.Start();
            Device.Tap("настройки");
            var list = Repositories(Device.Tap("репозитории"));

            foreach (var (url, message) in new[]
            {
                (repo, "Этот репозиторий уже добавлен"),
                ("ftp://127.0.0.1/p.json", "Некорректный URL. Должен начинаться с http:// или https://"),
                (catalogue.Url + "missing.json", "Не удалось загрузить или распознать properties.json с этого URL"),
                (noName, "Не удалось загрузить или распознать properties.json с этого URL")
            })
            {
                Device.Tap("добавить");
                Device.Type(url);
                Assert.Contains(message, Device.Tap("Add"));
                // After each refusal, Close returns to an unchanged list.
                Assert.Equal(list, Repositories(Device.Tap("Close")));
            }
        }

        [Fact]
        public void The_OS_toggle_shows_the_saved_setting_and_the_next_load_follows_a_change()
        {
            using var catalogue = new Catalogue();
            using var phone = new Phone(true, catalogue.Repo("/p.json", App("a", "Phone81"), App("b", "Phone8", os: "WP8")));
            phone.Start();
            Device.Tap("настройки");
            var toggle = "Показывать приложения для всех версий ОС";

            // The toggle starts on because the Phone wrote ShowAllOs as true.
            Assert.EndsWith(toggle + " [on]", Device.Tap("настройки"));
            Assert.EndsWith(toggle + " [off]", Device.Tap(toggle));
            Assert.Contains("\"ShowAllOs\":false", File.ReadAllText(Path.Combine(phone.Folder, "LocalSettings.json")));
            Device.Back();
            // The change applies on the next load, here a refresh.
            Assert.Equal(new[] { "Phone81" }, Phone.Names(Device.Tap("обновить"), "все приложения", "категории"));
            // The first tap opens the settings page and the second selects its settings item,
            // where the toggle is.
            Device.Tap("настройки");
            Device.Tap("настройки");
            Device.Tap(toggle);
            Device.Back();
            Assert.Equal(new[] { "Phone81", "Phone8" }, Phone.Names(Device.Tap("обновить"), "все приложения", "категории"));
        }
    }
}
