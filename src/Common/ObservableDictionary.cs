using System.Collections.Generic;

namespace MEmarket.Common
{
    /// <summary>
    /// Модель представления страницы (DefaultViewModel), которую читают привязки XAML.
    /// Ключ, которому ещё не присвоено значение, читается как null.
    /// </summary>
    public class ObservableDictionary : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get { object value; return TryGetValue(key, out value) ? value : null; }
            set { base[key] = value; }
        }
    }
}
