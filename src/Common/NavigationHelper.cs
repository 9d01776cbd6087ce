using System;
using System.Collections.Generic;
using Windows.Phone.UI.Input;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace MEmarket.Common
{
    /// <summary>
    /// Передаёт странице параметр навигации (LoadState) и сохранение состояния (SaveState),
    /// а пока страница загружена, обрабатывает аппаратную кнопку "назад".
    /// </summary>
    public class NavigationHelper
    {
        private readonly Page page;

        public event EventHandler<LoadStateEventArgs> LoadState;
        public event EventHandler<SaveStateEventArgs> SaveState;

        public NavigationHelper(Page page)
        {
            this.page = page;
            page.Loaded += (sender, e) => HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            page.Unloaded += (sender, e) => HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
        }

        /// <summary>
        /// Goes back when the frame can; otherwise the key stays unhandled and the phone closes
        /// the app. A key that a handler before this one took is left alone.
        /// </summary>
        private void HardwareButtons_BackPressed(object sender, BackPressedEventArgs e)
        {
            if (!e.Handled && page.Frame != null && page.Frame.CanGoBack)
            {
                e.Handled = true;
                page.Frame.GoBack();
            }
        }

        public void OnNavigatedTo(NavigationEventArgs e)
        {
            LoadState?.Invoke(this, new LoadStateEventArgs(e.Parameter, null));
        }

        public void OnNavigatedFrom(NavigationEventArgs e)
        {
            SaveState?.Invoke(this, new SaveStateEventArgs(new Dictionary<string, object>()));
        }
    }

    public class LoadStateEventArgs : EventArgs
    {
        public LoadStateEventArgs(object navigationParameter, Dictionary<string, object> pageState)
        {
            NavigationParameter = navigationParameter;
            PageState = pageState;
        }

        public object NavigationParameter { get; private set; }
        public Dictionary<string, object> PageState { get; private set; }
    }

    public class SaveStateEventArgs : EventArgs
    {
        public SaveStateEventArgs(Dictionary<string, object> pageState)
        {
            PageState = pageState;
        }

        public Dictionary<string, object> PageState { get; private set; }
    }
}
