// Stand-in for the phone's storage: local settings kept in a file of the device's data folder,
// files, the save picker (its screen is in Device.cs) and the activation that continues it.
using System.Text.Json;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; internal set; }

        public ApplicationDataContainer LocalSettings { get; }

        internal ApplicationData(string folder)
        {
            LocalSettings = new ApplicationDataContainer(Path.Combine(folder, "LocalSettings.json"));
        }
    }

    public sealed class ApplicationDataContainer
    {
        public ApplicationDataContainerSettings Values { get; }

        internal ApplicationDataContainer(string file) { Values = new ApplicationDataContainerSettings(file); }
    }

    /// <summary>Strings and bools keep their type; every change is written to the file at once.</summary>
    public sealed class ApplicationDataContainerSettings : Dictionary<string, object>
    {
        private readonly string file;

        internal ApplicationDataContainerSettings(string file)
        {
            this.file = file;
            if (!File.Exists(file)) return;
            // A stored value that is neither a string nor a bool, such as a number the phone would
            // keep, makes GetBoolean throw while loading.
            foreach (var p in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
                base[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetBoolean();
        }

        /// <summary>
        /// Only sets through this indexer reach the file. Add, Remove or a set through the base
        /// dictionary change memory alone, whereas the phone keeps every change.
        /// </summary>
        public new object this[string key]
        {
            get => base[key];
            set
            {
                base[key] = value;
                File.WriteAllText(file, JsonSerializer.Serialize<Dictionary<string, object>>(this));
            }
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this StorageFile file)
            => Task.FromResult<Stream>(new FileStream(file.Path, FileMode.OpenOrCreate, FileAccess.Write));
    }
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object> { }
}

namespace Windows.Storage.Pickers
{
    public enum PickerLocationId { DocumentsLibrary }

    public sealed class FileSavePicker
    {
        public PickerLocationId SuggestedStartLocation { get; set; }
        public IDictionary<string, IList<string>> FileTypeChoices { get; } = new Dictionary<string, IList<string>>();
        public string SuggestedFileName { get; set; } = "";
        public ValueSet ContinuationData { get; } = new ValueSet();

        /// <summary>The app leaves the screen for the device's save screen (Device.cs). A file type
        /// must start with "." and hold no character that a file name can't.</summary>
        public void PickSaveFileAndContinue()
        {
            if (FileTypeChoices.Values.SelectMany(t => t).Any(t => !t.StartsWith('.') || t.IndexOfAny("\\/:*?\"<>|".ToCharArray()) >= 0))
                throw new ArgumentException();
            WindowsPhone.Device.ShowSaveScreen(this);
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind { Launch, PickSaveFileContinuation }

    public interface IActivatedEventArgs
    {
        ActivationKind Kind { get; }
    }

    public sealed class LaunchActivatedEventArgs : IActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.Launch;
        /// <summary>
        /// Always empty here; on the phone it carries the launch arguments.
        /// </summary>
        public string Arguments => "";
    }

    public sealed class FileSavePickerContinuationEventArgs : IActivatedEventArgs
    {
        internal FileSavePickerContinuationEventArgs(StorageFile file, ValueSet data)
        {
            File = file;
            ContinuationData = data;
        }

        public ActivationKind Kind => ActivationKind.PickSaveFileContinuation;
        public StorageFile File { get; }
        public ValueSet ContinuationData { get; }
    }
}
