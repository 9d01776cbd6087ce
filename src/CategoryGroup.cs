using System.Collections.Generic;
using MEmarket.Models;

namespace MEmarket
{
    /// <summary>
    /// Представляет группу приложений в определенной категории
    /// </summary>
    public class CategoryGroup
    {
        /// <summary>
        /// Название категории
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Список приложений в данной категории
        /// </summary>
        public List<AppItem> Items { get; set; }
    }
} 
