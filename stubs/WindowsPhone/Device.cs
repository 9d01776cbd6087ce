// Stand-in for the phone itself: the UI thread, the idle wait, the screen as text, the touch
// commands (tap, type, back, hide, show, quit) on the console or through this static API, and
// the save screen of the file picker.
using System.Collections.Concurrent;
using Windows.ApplicationModel.Activation;
using Windows.Phone.UI.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace WindowsPhone
{
    /// <summary>A dialog, message or the save screen, shown on top of the page.</summary>
    internal interface IOverlay
    {
        void Render(Screen s);
        void Back();
    }

    /// <summary>The screen as text, and what on it can be tapped or typed into.</summary>
    internal sealed class Screen
    {
        internal readonly List<string> Lines = new List<string>();
        internal readonly List<(string Text, Action Tap)> Targets = new List<(string, Action)>();
        internal readonly List<TextBox> Boxes = new List<TextBox>();
        private Action itemTap;

        internal void Add(string text, string line = null, Action tap = null)
        {
            if (string.IsNullOrEmpty(line ?? text)) return;
            Lines.Add(line ?? text);
            tap ??= itemTap;
            if (text != null && tap != null) Targets.Add((text, tap));
        }

        /// <summary>A list item: its lines marked, and its texts tap the item.</summary>
        internal void Item(Action tap, UIElement view)
        {
            var (saved, start) = (itemTap, Lines.Count);
            itemTap = tap;
            view.Render(this);
            itemTap = saved;
            for (int i = start; i < Lines.Count; i++) Lines[i] = (i == start ? "• " : "  ") + Lines[i];
        }
    }

    /// <summary>The UI thread: one queue, and a count of the running async void methods.</summary>
    internal sealed class UiThread : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> queue = new BlockingCollection<(SendOrPostCallback, object)>();
        private readonly Thread thread;
        private int queued, operations;
        internal Exception Crash;

        internal UiThread()
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in queue.GetConsumingEnumerable())
            {
                try { callback(state); }
                catch (Exception e) { Crash ??= e; }
                finally { Interlocked.Decrement(ref queued); }
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Interlocked.Increment(ref queued);
            try { queue.Add((d, state)); }
            catch (InvalidOperationException) { }
        }

        public override void Send(SendOrPostCallback d, object state) => Run(() => d(state));
        public override void OperationStarted() => Interlocked.Increment(ref operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref operations);

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        internal void Run(Action action)
        {
            if (Thread.CurrentThread == thread)
            {
                action();
                return;
            }
            using var done = new ManualResetEventSlim();
            Post(_ => { try { action(); } finally { done.Set(); } }, null);
            done.Wait();
        }

        /// <summary>Called on the UI thread: nothing else queued, and no async void method
        /// running except those that wait for the user in a dialog.</summary>
        internal bool Idle(int waiting) => queued == 1 && operations <= waiting;

        internal void Stop()
        {
            queue.CompleteAdding();
            thread.Join(TimeSpan.FromSeconds(5));
        }
    }

    public static class Device
    {
        private static readonly List<IOverlay> overlays = new List<IOverlay>();
        private static UiThread ui;
        private static bool closed;
        private static string dataFolder;

        /// <summary>How long an action may take before the screen is read all the same.</summary>
        public static TimeSpan IdleTimeout { get; set; } = TimeSpan.FromSeconds(30);

        private static bool Stopped => ui == null || closed || ui.Crash != null;

        /// <summary>Starts the app as the phone does: the Window, then the App, then OnLaunched.</summary>
        public static void Launch(string folder, ApplicationInitializationCallback create)
        {
            Directory.CreateDirectory(dataFolder = folder);
            closed = false;
            ui = new UiThread();
            ui.Run(() =>
            {
                ApplicationData.Current = new ApplicationData(folder);
                Window.Current = new Window();
                create(new ApplicationInitializationCallbackParams());
                Application.Current.Launch();
            });
        }

        /// <summary>The screen once the app is idle.</summary>
        public static string Screen()
        {
            WaitIdle();
            if (ui?.Crash != null) return "The app stopped: " + ui.Crash.GetBaseException().GetType().Name + ": " + ui.Crash.GetBaseException().Message;
            if (Stopped) return "The app is closed.";
            string text = null;
            ui.Run(() => text = string.Join("\n", Render().Lines));
            return text;
        }

        public static string Tap(string text)
            => Do(s => s.Targets.FirstOrDefault(t => t.Text == text).Tap, "Nothing shown as \"" + text + "\" can be tapped.");

        public static string Type(string text)
            => Do(s => s.Boxes.Count == 0 ? null : () => s.Boxes[0].Text = text, "No text box is shown.");

        public static string Back() => Do(_ => PressBack, null);

        public static string Hide() => Do(_ => () =>
        {
            Window.Current.SetVisible(false);
            Application.Current.Suspend();
        }, null);

        public static string Show() => Do(_ => () => Window.Current.SetVisible(true), null);

        /// <summary>Ends the app and drops what it hooked to static events.</summary>
        public static void Close()
        {
            ui?.Stop();
            ui = null;
            overlays.Clear();
            HardwareButtons.Reset();
            Window.Current = null;
            Application.Current = null;
            ApplicationData.Current = null;
            StatusBar.Current = null;
        }

        private static string Do(Func<Screen, Action> pick, string missing)
        {
            WaitIdle();
            if (Stopped) throw new InvalidOperationException("The app is not running.");
            Action action = null;
            ui.Run(() => action = pick(Render()));
            if (action == null) throw new ArgumentException(missing);
            ui.Run(action);
            return Screen();
        }

        private static void WaitIdle()
        {
            var until = DateTime.UtcNow + IdleTimeout;
            bool idle = false;
            while (!Stopped && !idle && DateTime.UtcNow < until)
            {
                ui.Run(() =>
                {
                    (Window.Current.Content)?.Layout();
                    foreach (var o in overlays.OfType<UIElement>().ToList()) o.Layout();
                    idle = ui.Idle(overlays.Count(o => o is not SaveScreen));
                });
                if (!idle) Thread.Sleep(5);
            }
        }

        private static Screen Render()
        {
            var s = new Screen();
            var bar = StatusBar.Current;
            if (bar != null && bar.Shown && bar.ProgressIndicator.Shown) s.Add(null, "(status bar) " + bar.ProgressIndicator.Text);
            if (overlays.Count > 0) overlays[^1].Render(s);
            else Window.Current.Content?.Render(s);
            return s;
        }

        private static void PressBack()
        {
            if (overlays.Count > 0) overlays[^1].Back();
            else if (!HardwareButtons.Press()) closed = true;
        }

        internal static void Open(IOverlay overlay) => overlays.Add(overlay);
        internal static void Remove(IOverlay overlay) => overlays.Remove(overlay);

        /// <summary>The file picker: the app leaves the screen for the save screen.</summary>
        internal static void ShowSaveScreen(FileSavePicker picker)
        {
            Window.Current.SetVisible(false);
            Application.Current.Suspend();
            overlays.Add(new SaveScreen(picker));
        }

        private sealed class SaveScreen : IOverlay
        {
            private readonly FileSavePicker picker;
            private readonly TextBox name = new TextBox();

            internal SaveScreen(FileSavePicker picker)
            {
                this.picker = picker;
                name.Text = picker.SuggestedFileName;
            }

            public void Render(Screen s)
            {
                s.Add(null, "Save as");
                foreach (var choice in picker.FileTypeChoices) s.Add(null, choice.Key + " (" + string.Join(", ", choice.Value) + ")");
                name.Render(s);
                s.Add("Save", "[Save]", () => Finish(true));
                s.Add("Cancel", "[Cancel]", () => Finish(false));
            }

            public void Back() => Finish(false);

            /// <summary>Save makes the file in Documents, or keeps a file of that name as it is, as
            /// the phone's picker does; then the app comes back and is activated with the
            /// continuation (File null after cancel).</summary>
            private void Finish(bool save)
            {
                overlays.Remove(this);
                StorageFile file = null;
                if (save)
                {
                    var type = picker.FileTypeChoices.Values.SelectMany(v => v).FirstOrDefault() ?? "";
                    // The type "." is a name with no extension; Windows drops a name's trailing dots.
                    var fileName = (name.Text.EndsWith(type, StringComparison.OrdinalIgnoreCase) ? name.Text : name.Text + type).TrimEnd('.');
                    var path = Path.Combine(Directory.CreateDirectory(Path.Combine(dataFolder, "Documents")).FullName, fileName);
                    File.Open(path, FileMode.OpenOrCreate).Dispose();
                    file = new StorageFile(path);
                }
                Window.Current.SetVisible(true);
                Application.Current.Activate(new FileSavePickerContinuationEventArgs(file, picker.ContinuationData));
            }
        }

        /// <summary>The app's Main: PHONE_DATA_DIR names the device's data folder.</summary>
        internal static void Run(ApplicationInitializationCallback create)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Launch(Environment.GetEnvironmentVariable("PHONE_DATA_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".phone-standin"), create);
            Console.WriteLine(Screen());
            string line;
            while (!Stopped && (line = Console.ReadLine()) != null)
            {
                var command = line.Trim().Split(' ', 2);
                var argument = command.Length > 1 ? command[1].Trim() : "";
                try
                {
                    var screen = command[0] switch
                    {
                        "tap" => Tap(argument),
                        "type" => Type(argument),
                        "back" => Back(),
                        "hide" => Hide(),
                        "show" => Show(),
                        "quit" => null,
                        _ => throw new ArgumentException("Commands: tap TEXT, type TEXT, back, hide, show, quit")
                    };
                    if (screen == null) break;
                    Console.WriteLine("----");
                    Console.WriteLine(screen);
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            Close();
        }
    }
}
