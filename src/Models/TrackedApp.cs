/*
 * Records an installed app's details as settable properties with no logic of its own; InstallDate
 * stays DateTime.MinValue until it is assigned.
 */
using System;

namespace MEmarket.Models
{
    /// <summary>
    /// Установленное приложение, которое отслеживает LocalAppsManager
    /// </summary>
    public class TrackedApp
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string InstalledVersion { get; set; }
        public string RepositoryUrl { get; set; }
        public string AppUrl { get; set; }
        public DateTime InstallDate { get; set; }
    }
}
