/*
 * Sets up the application by recording version history, then shows the launcher view as the first
 * page; the sleep, start and resume hooks are empty.
 */
using EldaNex.Services;
using EldaNex.Services.Model;
using EldaNex.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EldaNex
{
    public partial class App : Application
	{
		public App ()
		{
			InitializeComponent();

            // Records this launch's version and build, so later Xamarin.Essentials VersionTracking
            // queries such as first-launch checks include it.
            VersionTracking.Track();

            MainPage = new EldaNex.Views.LauncherView();
        }

		protected override void OnStart ()
		{
        }



        protected override void OnSleep ()
		{
		}



		protected override void OnResume ()
		{
		}
	}
}
