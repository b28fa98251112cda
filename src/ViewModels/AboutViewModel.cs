/*
 * Shows the installed app version and the device platform with its OS version as bindable text,
 * and opens tapped links through the system launcher.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EldaNex.ViewModels {
	public class AboutViewModel : BindableObject {

		string _version;
		public string Version {
			get => _version;
			set {
				_version = value;
				OnPropertyChanged("Version");
			}
		}

		string _operatingSystem;
		public string OperatingSystem {
			get => _operatingSystem;
			set {
				_operatingSystem = value;
				OnPropertyChanged("OperatingSystem");
			}
		}

		public AboutViewModel() {
			Version = VersionTracking.CurrentVersion;
			// Platform name and version string joined by a space, for example "Android 10".
			OperatingSystem = $"{DeviceInfo.Platform} {DeviceInfo.VersionString}";
		}

		public Command LinkClickedCommand => new Command<string>(async (url) => {
			// A relative or malformed string makes new Uri throw before anything is launched.
			await Launcher.OpenAsync(new Uri(url));
		});
	}
}
