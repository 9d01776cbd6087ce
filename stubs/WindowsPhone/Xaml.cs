// Stand-in for the phone's XAML core: elements, bindings, data templates, and the loader that
// builds a page or dialog from its .xaml file in the app's folder.
using System.Reflection;
using System.Xml.Linq;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using WindowsPhone;

namespace Windows.UI.Xaml
{
    public enum Visibility { Visible, Collapsed }

    public class RoutedEventArgs : EventArgs { }

    public sealed class ExceptionRoutedEventArgs : RoutedEventArgs { }

    public class UIElement
    {
        internal UIElement Parent;

        public Visibility Visibility { get; set; }

        public event EventHandler<TappedRoutedEventArgs> Tapped;

        internal Action TapAction => Tapped == null ? null : () => Tapped(this, new TappedRoutedEventArgs());

        internal T Adopt<T>(T child) where T : UIElement
        {
            if (child != null) child.Parent = this;
            return child;
        }

        /// <summary>The elements inside this one, in document order.</summary>
        internal virtual IEnumerable<UIElement> Parts => Enumerable.Empty<UIElement>();

        internal IEnumerable<UIElement> Shown => Parts.Where(p => p != null && p.Visibility == Visibility.Visible);

        internal virtual void AddChild(object child) => throw new InvalidOperationException(GetType().Name + " takes no content");

        /// <summary>The layout pass: bindings are read, templates realized, then the parts laid out.</summary>
        internal void Layout()
        {
            Update();
            foreach (var part in Shown.ToList()) part.Layout();
        }

        internal virtual void Update() { }

        internal virtual void Render(Screen s)
        {
            foreach (var part in Shown) part.Render(s);
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        internal readonly Dictionary<string, Bind> Bindings = new Dictionary<string, Bind>();
        private readonly Dictionary<string, object> bound = new Dictionary<string, object>();
        internal bool Applying;

        public object DataContext
        {
            get => hasDataContext ? dataContext : (Parent as FrameworkElement)?.DataContext;
            set { dataContext = value; hasDataContext = true; }
        }

        public object Tag { get; set; }
        public string Language { get; set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public event EventHandler<RoutedEventArgs> Loaded;
        public event EventHandler<RoutedEventArgs> Unloaded;

        internal void RaiseLoaded(bool loaded) => (loaded ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs());

        /// <summary>Reads each binding through the DataContext chain; a changed value is set.</summary>
        internal override void Update()
        {
            // Bindings are re-read on every layout pass rather than on change notification.
            // DataContext is bound first, from the parent's context, so the other bindings in the
            // same pass read the new context.
            foreach (var b in Bindings.OrderBy(b => b.Key != nameof(DataContext)).ToList())
            {
                var source = b.Value.Self ? this : b.Key == nameof(DataContext) ? (Parent as FrameworkElement)?.DataContext : DataContext;
                var value = b.Value.Read(source);
                if (bound.TryGetValue(b.Key, out var old) && Equals(old, value)) continue;
                bound[b.Key] = value;
                Applying = true;
                try { XamlLoader.Set(this, b.Key, value); }
                finally { Applying = false; }
            }
        }
    }

    public sealed class ResourceDictionary : Dictionary<object, object> { }

    public sealed class DataTemplate
    {
        private readonly XElement content;
        private readonly object root;

        internal DataTemplate(XElement content, object root)
        {
            this.content = content;
            this.root = root;
        }

        internal UIElement LoadContent() => (UIElement)XamlLoader.Create(content, root, true);
    }

    /// <summary>{Binding Path} or {Binding Path, RelativeSource={RelativeSource Self}}.</summary>
    internal sealed class Bind
    {
        internal readonly string Path;
        internal readonly bool Self;

        internal Bind(string markup)
        {
            // Only the path and RelativeSource Self are read. Mode, Converter and any other
            // binding settings are ignored, unlike the phone's Binding.
            var parts = markup.Substring("{Binding".Length).TrimEnd('}').Split(',', 2);
            Path = parts[0].Trim();
            if (Path.StartsWith("Path=")) Path = Path.Substring(5);
            Self = parts.Length > 1 && parts[1].Contains("RelativeSource Self");
        }

        internal object Read(object source)
        {
            foreach (var step in Path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (source is IDictionary<string, object> map) map.TryGetValue(step, out source);
                else source = source?.GetType().GetProperty(step)?.GetValue(source);
            }
            return source;
        }
    }

    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly Dictionary<string, Type> Types = typeof(XamlLoader).Assembly.GetTypes()
            .Where(t => t.IsPublic && t.Namespace.StartsWith("Windows.UI.Xaml")).ToDictionary(t => t.Name);

        internal static void Load(object root, Uri uri)
            => Fill(root, XDocument.Load(AppFile(uri)).Root, root, false);

        /// <summary>The file in the app's folder that an ms-appx:/// address names.</summary>
        internal static string AppFile(Uri uri) => System.IO.Path.Combine(AppContext.BaseDirectory, uri.AbsolutePath.TrimStart('/'));

        internal static object Create(XElement e, object root, bool inTemplate)
        {
            var ns = e.Name.NamespaceName;
            var type = ns.StartsWith("using:") ? root.GetType().Assembly.GetType(ns.Substring(6) + "." + e.Name.LocalName) : Types.GetValueOrDefault(e.Name.LocalName);
            if (type == null) throw new InvalidOperationException("Unknown XAML element " + e.Name.LocalName);
            if (type == typeof(DataTemplate)) return new DataTemplate(e.Elements().First(), root);
            var obj = Activator.CreateInstance(type);
            Fill(obj, e, root, inTemplate);
            return obj;
        }

        /// <summary>
        /// Attributes: x:Name fills the root's field, an event hooks the root's method of that name,
        /// a binding is kept for the layout pass, a plain value sets a property that the type has.
        /// </summary>
        private static void Fill(object obj, XElement e, object root, bool inTemplate)
        {
            var type = obj.GetType();
            foreach (var a in e.Attributes())
            {
                var name = a.Name.LocalName;
                if (a.Name == X + "Name" && !inTemplate)
                    root.GetType().GetField(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(root, obj);
                // Attached properties, written with a dot, are skipped here, whereas the phone
                // applies them.
                if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None || name.Contains('.')) continue;
                var ev = type.GetEvent(name);
                if (ev != null)
                {
                    var method = root.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidOperationException(root.GetType().Name + " has no method " + a.Value + " for " + name);
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, root, method));
                }
                else if (a.Value.StartsWith("{Binding")) ((FrameworkElement)obj).Bindings[name] = new Bind(a.Value);
                else if (a.Value.StartsWith("{StaticResource ")) Set(obj, name, ((FrameworkElement)root).Resources[a.Value.Substring(16).TrimEnd('}').Trim()]);
                else if (!a.Value.StartsWith("{")) Set(obj, name, a.Value);
            }
            foreach (var c in e.Elements())
            {
                var dot = c.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    ((UIElement)obj).AddChild(Create(c, root, inTemplate));
                    continue;
                }
                var property = type.GetProperty(c.Name.LocalName.Substring(dot + 1));
                if (property == null) continue;
                if (property.GetValue(obj) is ResourceDictionary resources)
                    foreach (var r in c.Elements()) resources[(string)r.Attribute(X + "Key")] = Create(r, root, inTemplate);
                else property.SetValue(obj, Create(c.Elements().First(), root, inTemplate));
            }
        }

        /// <summary>Sets a property that the type has, converting text as the XAML parser does.</summary>
        internal static void Set(object obj, string name, object value)
        {
            var property = obj.GetType().GetProperty(name);
            if (property == null || !property.CanWrite) return;
            var t = property.PropertyType;
            // Text is converted only to an image, an enum or a bool. For any other type, such as a
            // number, brush or thickness, the value is dropped, where the phone's parser would
            // convert it.
            if (value is string s && t != typeof(string) && t != typeof(object))
            {
                if (t == typeof(ImageSource)) value = s.Length == 0 ? null : new BitmapImage(new Uri(new Uri("ms-appx:///"), s));
                else if (t.IsEnum) value = Enum.Parse(t, s);
                else if (t == typeof(bool)) value = bool.Parse(s);
                else return;
            }
            else if (t == typeof(string)) value = value?.ToString();
            if (value == null || t.IsInstanceOfType(value)) property.SetValue(obj, value);
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public sealed class TappedRoutedEventArgs : RoutedEventArgs { }
}

namespace Windows.UI.Xaml.Media
{
    public abstract class ImageSource { }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public Uri UriSource { get; set; }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public abstract class Transition { }

    public sealed class TransitionCollection : List<Transition> { }
}

namespace Windows.UI.Xaml.Navigation
{
    public enum NavigationMode { New, Back }

    public enum NavigationCacheMode { Disabled, Required, Enabled }

    public sealed class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Type sourcePageType, object parameter, NavigationMode mode)
        {
            SourcePageType = sourcePageType;
            Parameter = parameter;
            NavigationMode = mode;
        }

        public Type SourcePageType { get; }
        public object Parameter { get; }
        public NavigationMode NavigationMode { get; }
    }
}
