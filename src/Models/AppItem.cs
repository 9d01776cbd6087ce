/*
 * Holds one app entry's details as plain settable properties, with no checking or parsing of its
 * own, so any property stays null until something assigns it.
 */
using System.Collections.Generic;

namespace MEmarket.Models
{
    /// <summary>
    /// Одна версия приложения из репозитория
    /// </summary>
    public class AppItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string Publisher { get; set; }
        public string DownloadUrl { get; set; }
        public string Size { get; set; }
        public string Version { get; set; }
        public string Category { get; set; }
        public string BaseUrl { get; set; }
        /// <summary>
        /// The list is not created by default and stays null until assigned.
        /// </summary>
        public List<string> Screenshots { get; set; }
        public string Os { get; set; }
    }
}
