// Stand-in for the parts of Xamarin.Essentials the app calls: the served package's netstandard
// build throws NotImplementedInReferenceAssembly for them off a phone. Versions come from the
// app's assembly, the device from this machine, and the launcher says which address it opens.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class VersionTracking
    {
        public static void Track()
        {
            CurrentVersion = Application.Current?.GetType().Assembly.GetName().Version?.ToString(3) ?? "";
        }

        public static string CurrentVersion { get; private set; } = "";
    }

    public struct DevicePlatform
    {
        private readonly string _name;

        public DevicePlatform(string name)
        {
            _name = name;
        }

        public override string ToString() => _name ?? "";
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => new DevicePlatform(
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Windows"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS"
            : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux"
            : "Unknown");

        public static string VersionString => Environment.OSVersion.Version.ToString();
    }

    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Console.WriteLine("Launcher opens " + uri.AbsoluteUri);
            return Task.CompletedTask;
        }
    }
}
