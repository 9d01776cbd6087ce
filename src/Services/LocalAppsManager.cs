using MEmarket.Models;
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;

namespace MEmarket.Services
{
    public static class LocalAppsManager
    {
        /// <summary>
        /// Single JSON file in isolated storage holding the whole installed list.
        /// </summary>
        private const string FileName = "installed_apps.json";

        /// <summary>
        /// Сохраняет список установленных приложений.
        /// </summary>
        public static void SaveApps(List<TrackedApp> apps)
        {
            // Write failures are swallowed, so a caller cannot tell whether the list was
            // persisted.
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                using (var stream = new IsolatedStorageFileStream(FileName, System.IO.FileMode.Create, store))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<TrackedApp>));
                    serializer.WriteObject(stream, apps);
                }
            }
            catch (Exception)
            {
                // Игнорируем ошибки записи, чтобы приложение работало стабильно
            }
        }

        /// <summary>
        /// Загружает и возвращает список установленных приложений.
        /// </summary>
        public static List<TrackedApp> LoadApps(bool throwOnError = false)
        {
            // A missing file reads as an empty list, never null. An unreadable or corrupt one
            // reads so too, unless throwOnError asks for the error instead.
            try
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.FileExists(FileName))
                        return new List<TrackedApp>();

                    using (var stream = new IsolatedStorageFileStream(FileName, System.IO.FileMode.Open, store))
                    {
                        var serializer = new DataContractJsonSerializer(typeof(List<TrackedApp>));
                        return (List<TrackedApp>)serializer.ReadObject(stream);
                    }
                }
            }
            catch (Exception) when (!throwOnError)
            {
                return new List<TrackedApp>();
            }
        }

        /// <summary>
        /// Регистрирует установленное приложение в локальной базе.
        /// </summary>
        public static void RegisterInstalledApp(string id, string name, string icon, string version, string repoUrl, string appUrl)
        {
            // Read-modify-write of the whole file with no locking; concurrent registrations can
            // lose one another's entry. A stored file that cannot be read throws here and is left
            // as it is, instead of being overwritten by a list holding only this app.
            var apps = LoadApps(throwOnError: true);
            
            // Удаляем старую запись с таким же ID, если она есть (для обновления)
            apps.RemoveAll(a => a.Id == id);
            
            apps.Add(new TrackedApp
            {
                Id = id,
                Name = name,
                Icon = icon,
                InstalledVersion = version,
                RepositoryUrl = repoUrl,
                AppUrl = appUrl,
                InstallDate = System.DateTime.Now
            });

            SaveApps(apps);
        }
    }
}
