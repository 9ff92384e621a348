// Stands in for the Windows Runtime's app activation and share target: SHARED_FILES (paths split by
// Path.PathSeparator) makes a share of those files; without it, the app was not activated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public static class AppInstance
    {
        public static ShareTargetActivatedEventArgs GetActivatedEventArgs()
        {
            var files = Environment.GetEnvironmentVariable("SHARED_FILES");
            if (files == null)
                return null;
            var items = files.Split(Path.PathSeparator).Select(path => new StorageFile { Path = path }).ToList();
            return new ShareTargetActivatedEventArgs { ShareOperation = new ShareOperation { Data = new DataPackageView { Items = items } } };
        }
    }
}

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind { ShareTarget }

    public class ShareTargetActivatedEventArgs
    {
        public ActivationKind Kind => ActivationKind.ShareTarget;
        public ShareOperation ShareOperation { get; internal set; }
    }
}

namespace Windows.ApplicationModel.Background
{
    class BackgroundTask { }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public static class StandardDataFormats
    {
        public const string StorageItems = "StorageItems";
    }

    public class DataPackageView
    {
        internal IReadOnlyList<StorageFile> Items;

        /// <summary>
        /// Only the StorageItems format with at least one item counts here, whereas Windows'
        /// DataPackageView reports any format that the shared data actually carries.
        /// </summary>
        public bool Contains(string format) => format == StandardDataFormats.StorageItems && Items.Count > 0;

        public Task<IReadOnlyList<StorageFile>> GetStorageItemsAsync() => Task.Delay(10).ContinueWith(_ => Items);
    }
}

namespace Windows.ApplicationModel.DataTransfer.ShareTarget
{
    // Windows' share UI has nobody to tell here.
    public class ShareOperation
    {
        public DataPackageView Data { get; internal set; }
        public void ReportStarted() { }
        public void DismissUI() { }
        public void ReportCompleted() { }
    }
}

namespace Windows.Storage
{
    public class StorageFile
    {
        public string Path { get; internal set; }
        public string Name => System.IO.Path.GetFileName(Path);
    }
}
