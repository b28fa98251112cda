// Stand-in for the Xamarin.Plugin.FilePicker package, which is not served here: the phone's file
// chooser. PickFile waits until the person names a file of this machine (Answer) or cancels
// (Answer with null), then reads that file.
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public FileData(string fileName, byte[] dataArray)
        {
            FileName = fileName;
            DataArray = dataArray;
        }

        public string FileName { get; }
        public byte[] DataArray { get; }
    }
}

namespace Plugin.FilePicker
{
    public class CrossFilePicker
    {
        public static CrossFilePicker Current { get; } = new CrossFilePicker();

        private TaskCompletionSource<FileData> _pending;

        /// <summary>Whether the chooser is open and waiting for Answer.</summary>
        public bool IsWaiting => _pending != null && !_pending.Task.IsCompleted;

        public Task<FileData> PickFile(string[] allowedTypes = null)
        {
            _pending = new TaskCompletionSource<FileData>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _pending.Task;
        }

        /// <summary>The person's choice: a path on this machine, or null to cancel.</summary>
        public void Answer(string path)
        {
            var pending = _pending;
            _pending = null;
            pending?.TrySetResult(path == null ? null : new FileData(Path.GetFileName(path), File.ReadAllBytes(path)));
        }
    }
}
