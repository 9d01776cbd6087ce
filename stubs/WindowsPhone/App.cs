// Stand-in for the phone's application model: Application, Window, suspension, resources,
// languages, display, status bar, back key and message dialogs.
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Globalization;
using Windows.UI.Core;
using WindowsPhone;

namespace Windows.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed class ApplicationInitializationCallbackParams { }

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; internal set; }

        public event EventHandler<SuspendingEventArgs> Suspending;

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }
        protected virtual void OnActivated(IActivatedEventArgs args) { }

        internal void Launch() => OnLaunched(new LaunchActivatedEventArgs());
        internal void Activate(IActivatedEventArgs args) => OnActivated(args);
        internal void Suspend() => Suspending?.Invoke(this, new SuspendingEventArgs());

        /// <summary>The app's Main: the device starts, with the console as its screen and touch.</summary>
        public static void Start(ApplicationInitializationCallback callback) => Device.Run(callback);

        public static void LoadComponent(object component, Uri resourceLocator) => XamlLoader.Load(component, resourceLocator);
    }

    public sealed class Window
    {
        public static Window Current { get; internal set; }

        public UIElement Content { get; set; }

        public event EventHandler<VisibilityChangedEventArgs> VisibilityChanged;

        /// <summary>
        /// Does nothing here, unlike the platform's Window.Activate, which brings the window to the
        /// foreground and gives it input focus.
        /// </summary>
        public void Activate() { }

        internal void SetVisible(bool visible) => VisibilityChanged?.Invoke(this, new VisibilityChangedEventArgs { Visible = visible });
    }
}

namespace Windows.UI.Core
{
    public sealed class VisibilityChangedEventArgs : EventArgs
    {
        public bool Visible { get; internal set; }
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.ApplicationModel
{
    public sealed class SuspendingEventArgs : EventArgs
    {
        public SuspendingOperation SuspendingOperation { get; } = new SuspendingOperation();
    }

    public sealed class SuspendingOperation
    {
        public SuspendingDeferral GetDeferral() => new SuspendingDeferral();
    }

    public sealed class SuspendingDeferral
    {
        /// <summary>
        /// Does nothing here, because Suspending is raised and returns without waiting for
        /// deferrals; on the phone, suspension waits until Complete is called.
        /// </summary>
        public void Complete() { }
    }
}

namespace Windows.ApplicationModel.Resources
{
    /// <summary>Reads Strings/&lt;language&gt;/&lt;name&gt;.resw from the app's folder.</summary>
    public sealed class ResourceLoader
    {
        private readonly Dictionary<string, string> strings;

        private ResourceLoader(string file)
        {
            strings = XDocument.Load(file).Root.Elements("data").ToDictionary(d => (string)d.Attribute("name"), d => (string)d.Element("value"));
        }

        /// <summary>
        /// Only the first of ApplicationLanguages.Languages is read, with no fallback, so a missing
        /// file or key is not looked up in the other languages as the platform's loader does.
        /// </summary>
        public static ResourceLoader GetForCurrentView(string name)
            => new ResourceLoader(Path.Combine(AppContext.BaseDirectory, "Strings", ApplicationLanguages.Languages[0], name + ".resw"));

        public string GetString(string resource) => strings.TryGetValue(resource, out var value) ? value : "";
    }
}

namespace Windows.Globalization
{
    public static class ApplicationLanguages
    {
        /// <summary>The languages that the app ships strings for (Strings/*), else en-US.</summary>
        public static IReadOnlyList<string> Languages
        {
            get
            {
                var dir = Path.Combine(AppContext.BaseDirectory, "Strings");
                var found = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).Order().ToList() : new List<string>();
                return found.Count > 0 ? found : new List<string> { "en-US" };
            }
        }
    }
}

namespace Windows.Graphics.Display
{
    public enum DisplayOrientations { None, Portrait }

    public static class DisplayInformation
    {
        /// <summary>
        /// Only stored here; setting it rotates or locks nothing.
        /// </summary>
        public static DisplayOrientations AutoRotationPreferences { get; set; }
    }
}

namespace Windows.UI.ViewManagement
{
    public sealed class StatusBar
    {
        internal static StatusBar Current;
        internal bool Shown;

        public static StatusBar GetForCurrentView() => Current ??= new StatusBar();

        public StatusBarProgressIndicator ProgressIndicator { get; } = new StatusBarProgressIndicator();

        public Task ShowAsync()
        {
            Shown = true;
            return Task.CompletedTask;
        }
    }

    /// <summary>Its text shows only while it is shown.</summary>
    public sealed class StatusBarProgressIndicator
    {
        internal bool Shown;

        public string Text { get; set; }
        public double? ProgressValue { get; set; }

        public Task ShowAsync()
        {
            Shown = true;
            return Task.CompletedTask;
        }

        public Task HideAsync()
        {
            Shown = false;
            return Task.CompletedTask;
        }
    }
}

namespace Windows.Phone.UI.Input
{
    public sealed class BackPressedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public static class HardwareButtons
    {
        public static event EventHandler<BackPressedEventArgs> BackPressed;

        /// <summary>True when a handler took the key; otherwise the phone closes the app.</summary>
        internal static bool Press()
        {
            var args = new BackPressedEventArgs();
            BackPressed?.Invoke(null, args);
            return args.Handled;
        }

        internal static void Reset() => BackPressed = null;
    }
}

namespace Windows.UI.Popups
{
    public sealed class MessageDialog : IOverlay
    {
        private TaskCompletionSource closed;

        public MessageDialog(string content) : this(content, "") { }

        public MessageDialog(string content, string title)
        {
            Content = content;
            Title = title;
        }

        public string Content { get; set; }
        public string Title { get; set; }

        /// <summary>Shows on the device and finishes when the user closes it.</summary>
        public Task ShowAsync()
        {
            // The task carries no result, unlike the platform's ShowAsync, which gives back the
            // IUICommand that was chosen.
            closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            Device.Open(this);
            return closed.Task;
        }

        void IOverlay.Render(Screen s)
        {
            s.Add(Title);
            s.Add(Content);
            s.Add("Close", "[Close]", Dismiss);
        }

        void IOverlay.Back() => Dismiss();

        private void Dismiss()
        {
            Device.Remove(this);
            closed.TrySetResult();
        }
    }
}
