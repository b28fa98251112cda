// Stands in for the phone platform (the app's host), which cannot run here: what Xamarin.Forms'
// Forms.Init does on a phone. It sets Device.PlatformServices (UI thread, timers, named sizes, the
// platform name "Android" so the XAML's OnPlatform values apply, hashes, a ticker for
// animations, a store, opening addresses), Device.Info and Device.Idiom, and registers the system
// resources and the properties store in DependencyService.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace EldaNex.Host
{
    /// <summary>
    /// Init fills the static Xamarin.Forms hooks under a lock, so a second call returns at once.
    /// CurrentContext then routes each main-thread call, timer and ticker signal to a UiContext.
    /// The other services answer with fixed sizes and metrics, an in-memory properties store and a
    /// folder on disk.
    /// </summary>
    internal static class Platform
    {
        private static readonly object Gate = new object();
        private static bool _initialized;

        /// <summary>Once per process, before the first app starts.</summary>
        public static void Init()
        {
            lock (Gate)
            {
                if (_initialized)
                {
                    return;
                }
                Device.PlatformServices = new PlatformServices();
                Device.Info = new PhoneDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                Device.SetFlowDirection(FlowDirection.LeftToRight);
                DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
                DependencyService.Register<IDeserializer, PropertiesStore>();
                _initialized = true;
            }
        }

        /// <summary>The context of the app whose code is running, else of the running app.</summary>
        public static UiContext CurrentContext =>
            SynchronizationContext.Current as UiContext ?? Phone.Running?.Context;
    }

    internal sealed class PlatformServices : IPlatformServices
    {
        private static readonly HttpClient Http = new HttpClient();

        public bool IsInvokeRequired => !UiThread.IsCurrent;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light here, whereas Xamarin.Forms on Android reports the phone's own light or
        /// dark setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        /// <summary>
        /// With no current context the action is dropped here, and StartTimer below starts nothing,
        /// whereas Android always posts the work to its main thread.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action) => Platform.CurrentContext?.Enqueue(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) =>
            Platform.CurrentContext?.StartTimer(interval, callback);

        public Ticker CreateTicker() => new PhoneTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
                var text = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    text.Append(b.ToString("x2"));
                }
                return text.ToString();
            }
        }

        // Android's sizes in device-independent units.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await Http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStore();

        /// <summary>
        /// Only prints the address, whereas on Android the address is opened by another app.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("The phone opens " + uri.AbsoluteUri);

        /// <summary>
        /// Only prints a line, whereas on Android the app is closed.
        /// </summary>
        public void QuitApplication() => Console.WriteLine("The app asks to quit.");

        // Nothing is drawn: every view asks for a small fixed size.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(Math.Min(100, widthConstraint), Math.Min(40, heightConstraint)));
    }

    /// <summary>A 1080×1920 phone at 2.625 pixels a unit, held upright.</summary>
    internal sealed class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(1080 / ScalingFactor, 1920 / ScalingFactor);

        public override double ScalingFactor => 2.625;
    }

    /// <summary>Drives Xamarin.Forms animations: a signal about every 16 ms on the UI thread.</summary>
    internal sealed class PhoneTicker : Ticker
    {
        private Timer _timer;

        protected override void EnableTimer()
        {
            _timer?.Dispose();
            _timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>The system styles a phone's platform provides (Device.Styles).</summary>
    internal sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            resources[Device.Styles.TitleStyleKey] = TextStyle(24);
            resources[Device.Styles.SubtitleStyleKey] = TextStyle(16);
            resources[Device.Styles.BodyStyleKey] = TextStyle(16);
            resources[Device.Styles.CaptionStyleKey] = TextStyle(12);
            resources[Device.Styles.ListItemTextStyleKey] = TextStyle(16);
            resources[Device.Styles.ListItemDetailTextStyleKey] = TextStyle(14);
            return resources;
        }

        private static Style TextStyle(double fontSize)
        {
            var style = new Style(typeof(Label));
            style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = fontSize });
            return style;
        }
    }

    /// <summary>Application.Properties kept for the life of the process.</summary>
    internal sealed class PropertiesStore : IDeserializer
    {
        private static Dictionary<string, object> _saved = new Dictionary<string, object>();

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            lock (typeof(PropertiesStore))
            {
                return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(_saved));
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (typeof(PropertiesStore))
            {
                _saved = new Dictionary<string, object>(properties);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>The app's private store: a folder under the temporary folder.</summary>
    internal sealed class FolderStore : IIsolatedStorageFile
    {
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "EldaNex.Host", "store");

        private static string Full(string path) => Path.Combine(Root, path ?? "");

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) =>
            Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            OpenFileAsync(path, mode, access, FileShare.Read);

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            var full = Full(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            return Task.FromResult<Stream>(new FileStream(full, mode, access, share));
        }
    }
}
