// Stand-in for the phone's XAML controls: what they hold, the events they raise, how they show
// on the device's text screen (Device.cs), and the frame's navigation.
using System.Collections;
using Windows.Foundation;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using WindowsPhone;

namespace Windows.UI.Xaml.Controls
{
    public class Panel : FrameworkElement
    {
        private readonly List<UIElement> children = new List<UIElement>();

        internal override IEnumerable<UIElement> Parts => children;
        internal override void AddChild(object child) => children.Add(Adopt((UIElement)child));
    }

    public sealed class Grid : Panel { }

    public sealed class StackPanel : Panel { }

    public class ContentControl : FrameworkElement
    {
        private object content;

        public object Content
        {
            get => content;
            set => content = value is UIElement element ? Adopt(element) : value;
        }

        internal override IEnumerable<UIElement> Parts => new[] { content as UIElement };
        internal override void AddChild(object child) => Content = child;
    }

    public sealed class ScrollViewer : ContentControl { }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; }

        internal override void Render(Screen s) => s.Add(Text);
    }

    public sealed class TextBox : FrameworkElement
    {
        public string Text { get; set; } = "";
        public string PlaceholderText { get; set; }

        internal override void Render(Screen s)
        {
            s.Boxes.Add(this);
            s.Add(null, "> " + (Text.Length > 0 || PlaceholderText == null ? Text : "(" + PlaceholderText + ")"));
        }
    }

    public class Button : ContentControl
    {
        public event EventHandler<RoutedEventArgs> Click;

        internal virtual string Caption => Content as string;

        internal override void Render(Screen s) => s.Add(Caption, "[" + Caption + "]", () => Click?.Invoke(this, new RoutedEventArgs()));
    }

    public class AppBar : FrameworkElement { }

    public sealed class CommandBar : AppBar
    {
        private readonly List<UIElement> commands = new List<UIElement>();

        internal override IEnumerable<UIElement> Parts => commands;
        internal override void AddChild(object child) => commands.Add(Adopt((UIElement)child));
    }

    public sealed class AppBarButton : Button
    {
        public string Label { get; set; }

        internal override string Caption => Label;
    }

    public sealed class Image : FrameworkElement
    {
        private ImageSource source;

        /// <summary>Setting a bitmap fetches it; a failed fetch raises ImageFailed. A value set
        /// here replaces the binding of Source.</summary>
        public ImageSource Source
        {
            get => source;
            set
            {
                if (!Applying) Bindings.Remove(nameof(Source));
                source = value;
                if (value is BitmapImage bitmap && bitmap.UriSource != null) Fetch(bitmap);
            }
        }

        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        private async void Fetch(BitmapImage bitmap)
        {
            await Task.Yield();
            var uri = bitmap.UriSource;
            bool loaded;
            try
            {
                if (uri.Scheme == "ms-appx") loaded = File.Exists(XamlLoader.AppFile(uri));
                else using (var response = await Windows.Web.Http.HttpClient.Net.GetAsync(uri)) loaded = response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                loaded = false;
            }
            if (!loaded && source == bitmap) ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs());
        }

        internal override void Render(Screen s)
        {
            if (source is BitmapImage bitmap && bitmap.UriSource != null)
                s.Add(bitmap.UriSource.ToString(), "(image) " + bitmap.UriSource, TapAction);
        }
    }

    public sealed class ItemClickEventArgs : RoutedEventArgs
    {
        internal ItemClickEventArgs(object clickedItem) { ClickedItem = clickedItem; }

        public object ClickedItem { get; }
    }

    /// <summary>
    /// Empty here, unlike the platform's arguments, which carry AddedItems and RemovedItems.
    /// </summary>
    public sealed class SelectionChangedEventArgs : RoutedEventArgs { }

    public sealed class ListView : FrameworkElement
    {
        private List<(object Item, UIElement View)> realized = new List<(object, UIElement)>();

        public object ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public bool IsItemClickEnabled { get; set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        internal override IEnumerable<UIElement> Parts => realized.Select(r => r.View);

        /// <summary>Realizes the template for each item; an item still in the list keeps its view.</summary>
        internal override void Update()
        {
            base.Update();
            var old = realized;
            realized = new List<(object, UIElement)>();
            foreach (var item in (ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                int i = old.FindIndex(r => Equals(r.Item, item));
                if (i >= 0)
                {
                    realized.Add(old[i]);
                    old.RemoveAt(i);
                    continue;
                }
                // With no ItemTemplate set, this throws, whereas the platform's ListView shows
                // such items by their ToString.
                var view = (FrameworkElement)ItemTemplate.LoadContent();
                view.DataContext = item;
                realized.Add((item, Adopt(view)));
            }
        }

        internal override void Render(Screen s)
        {
            foreach (var (item, view) in realized.Where(r => r.View.Visibility == Visibility.Visible))
                s.Item(IsItemClickEnabled ? () => ItemClick?.Invoke(this, new ItemClickEventArgs(item)) : null, view);
        }
    }

    public sealed class ItemCollection : List<object> { }

    public sealed class ComboBoxItem : ContentControl { }

    public class Selector : FrameworkElement
    {
        private protected int selectedIndex = -1;

        /// <summary>Setting another index raises SelectionChanged at once.</summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (selectedIndex == value) return;
                selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
    }

    public sealed class ComboBox : Selector
    {
        public ItemCollection Items { get; } = new ItemCollection();

        /// <summary>
        /// Read-only here; the platform's ComboBox.SelectedItem can also be set.
        /// </summary>
        public object SelectedItem => selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null;

        internal override void Render(Screen s)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                int index = i;
                var text = Items[i] is ContentControl item ? item.Content?.ToString() : Items[i]?.ToString();
                s.Add(text, (i == selectedIndex ? "(•) " : "( ) ") + text, () => SelectedIndex = index);
            }
        }
    }

    public sealed class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public sealed class Pivot : Selector
    {
        private readonly List<PivotItem> items = new List<PivotItem>();

        public Pivot() { selectedIndex = 0; }

        public string Title { get; set; }

        internal override IEnumerable<UIElement> Parts => items;
        internal override void AddChild(object child) => items.Add(Adopt((PivotItem)child));

        /// <summary>The title, the headers (» marks the selected one), then the selected item.</summary>
        internal override void Render(Screen s)
        {
            s.Add(Title);
            for (int i = 0; i < items.Count; i++)
            {
                int index = i;
                var header = items[i].Header?.ToString();
                s.Add(header, (i == selectedIndex ? "» " : "  ") + header, () => SelectedIndex = index);
            }
            if (selectedIndex < items.Count) items[selectedIndex].Render(s);
        }
    }

    public sealed class Hub : FrameworkElement
    {
        private readonly List<HubSection> sections = new List<HubSection>();

        public object Header { get; set; }

        internal override IEnumerable<UIElement> Parts => sections;
        internal override void AddChild(object child) => sections.Add(Adopt((HubSection)child));

        internal override void Render(Screen s)
        {
            s.Add(Header?.ToString());
            base.Render(s);
        }
    }

    public sealed class HubSection : FrameworkElement
    {
        private UIElement content;

        public object Header { get; set; }
        public DataTemplate ContentTemplate { get; set; }

        internal override IEnumerable<UIElement> Parts => new[] { content };
        internal override void AddChild(object child) => ContentTemplate = (DataTemplate)child;

        internal override void Update()
        {
            base.Update();
            if (content == null && ContentTemplate != null) content = Adopt(ContentTemplate.LoadContent());
        }

        internal override void Render(Screen s)
        {
            s.Add(Header?.ToString());
            base.Render(s);
        }
    }

    public sealed class ToggleSwitch : FrameworkElement
    {
        private bool isOn;

        public object Header { get; set; }

        /// <summary>A change raises Toggled.</summary>
        public bool IsOn
        {
            get => isOn;
            set
            {
                if (isOn == value) return;
                isOn = value;
                Toggled?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event EventHandler<RoutedEventArgs> Toggled;

        internal override void Render(Screen s)
        {
            var header = Header?.ToString();
            s.Add(header, header + (isOn ? " [on]" : " [off]"), () => IsOn = !IsOn);
        }
    }

    public enum ContentDialogResult { None, Primary, Secondary }

    public sealed class ContentDialogButtonClickEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ContentDialog : ContentControl, IOverlay
    {
        private TaskCompletionSource<ContentDialogResult> result;

        public string PrimaryButtonText { get; set; }
        public string SecondaryButtonText { get; set; }

        public event TypedEventHandler<ContentDialog, ContentDialogButtonClickEventArgs> PrimaryButtonClick;
        public event TypedEventHandler<ContentDialog, ContentDialogButtonClickEventArgs> SecondaryButtonClick;

        /// <summary>Shows on the device; finishes when a button closes it (or the back key).</summary>
        public Task<ContentDialogResult> ShowAsync()
        {
            // A second dialog may be shown while one is open and is stacked on top; the platform
            // allows one ContentDialog at a time and throws otherwise.
            result = new TaskCompletionSource<ContentDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            Device.Open(this);
            return result.Task;
        }

        private void Press(ContentDialogResult button)
        {
            var args = new ContentDialogButtonClickEventArgs();
            (button == ContentDialogResult.Primary ? PrimaryButtonClick : SecondaryButtonClick)?.Invoke(this, args);
            if (!args.Cancel) Close(button);
        }

        private void Close(ContentDialogResult button)
        {
            Device.Remove(this);
            result.TrySetResult(button);
        }

        internal override void Render(Screen s)
        {
            base.Render(s);
            if (!string.IsNullOrEmpty(PrimaryButtonText)) s.Add(PrimaryButtonText, "[" + PrimaryButtonText + "]", () => Press(ContentDialogResult.Primary));
            if (!string.IsNullOrEmpty(SecondaryButtonText)) s.Add(SecondaryButtonText, "[" + SecondaryButtonText + "]", () => Press(ContentDialogResult.Secondary));
        }

        void IOverlay.Render(Screen s) => Render(s);
        void IOverlay.Back() => Close(ContentDialogResult.None);
    }

    public class Page : ContentControl
    {
        private AppBar bottomAppBar;

        public Frame Frame { get; internal set; }
        public NavigationCacheMode NavigationCacheMode { get; set; }

        public AppBar BottomAppBar
        {
            get => bottomAppBar;
            set => bottomAppBar = Adopt(value);
        }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);
        internal void NavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);

        internal override IEnumerable<UIElement> Parts => base.Parts.Append(bottomAppBar);
    }

    public sealed class Frame : ContentControl
    {
        private readonly List<(Type Page, object Parameter)> backStack = new List<(Type, object)>();
        private readonly Dictionary<Type, Page> cache = new Dictionary<Type, Page>();
        private object parameter;

        /// <summary>
        /// Only stored; nothing here limits the page cache by it.
        /// </summary>
        public int CacheSize { get; set; }
        public TransitionCollection ContentTransitions { get; set; } = new TransitionCollection();
        public bool CanGoBack => backStack.Count > 0;

        public event EventHandler<NavigationEventArgs> Navigated;

        public bool Navigate(Type sourcePageType) => Navigate(sourcePageType, null);

        public bool Navigate(Type sourcePageType, object parameter)
        {
            if (Content is Page current) backStack.Add((current.GetType(), this.parameter));
            Show(sourcePageType, parameter, NavigationMode.New);
            // Always true here, since no Navigating event is raised and nothing can cancel; the
            // platform's Navigate returns false when navigation is cancelled or fails.
            return true;
        }

        public void GoBack()
        {
            var (page, parameter) = backStack[^1];
            backStack.RemoveAt(backStack.Count - 1);
            Show(page, parameter, NavigationMode.Back);
        }

        /// <summary>Makes the page, or reuses the one of a cached page type, and tells both pages.</summary>
        private void Show(Type type, object parameter, NavigationMode mode)
        {
            var old = Content as Page;
            if (!cache.TryGetValue(type, out var page))
            {
                page = (Page)Activator.CreateInstance(type);
                // Enabled and Required are treated alike here and the page is kept for good,
                // whereas the platform keeps Enabled pages only within Frame.CacheSize.
                if (page.NavigationCacheMode != NavigationCacheMode.Disabled) cache[type] = page;
            }
            var e = new NavigationEventArgs(type, parameter, mode);
            page.Frame = this;
            old?.NavigatedFrom(e);
            Content = page;
            this.parameter = parameter;
            page.NavigatedTo(e);
            old?.RaiseLoaded(false);
            page.RaiseLoaded(true);
            Navigated?.Invoke(this, e);
        }
    }
}
