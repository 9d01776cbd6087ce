using System;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace MEmarket
{
    /// <summary>
    /// Показывает скриншот в полном размере; единственная кнопка закрывает диалог.
    /// </summary>
    public sealed partial class ImageViewPage : ContentDialog
    {
        public ImageViewPage()
        {
            InitializeComponent();
        }

        public void SetImageSource(string url)
        {
            FullImage.Source = new BitmapImage(new Uri(url));
        }
    }
}
