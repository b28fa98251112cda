/*
 * Supplies the commands for the settings page: pushing the account settings and about pages,
 * opening a URL passed as the command parameter, and logging out. Logout asks for confirmation
 * first. It then clears the stored password, email, user name, implant id and access token in
 * Helpers.Settings and sets the token expiry to the current UTC time. Last, it replaces the app's
 * root with a new navigation stack on MainView, so back navigation cannot return to the pages of
 * the signed-in user.
 */
using System;
using EldaNex.Models;
using EldaNex.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public class SettingsViewModel : BindableObject
    {
        // Local variables
        private Xamarin.Forms.Page _page;

        // Commands
        public Command AccountSettingsCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new AccountSettingsView());
                });
            }
        }

        public Command OpenLinkCommand
        {
            get
            {
                return new Command<string>(async (string url) =>
                {
                    await Launcher.OpenAsync(new Uri(url));
                });
            }
        }

        public Command AboutCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new AboutView());
                });
            }
        }

        public Command LogoutCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Ask user if he really wants to logout
                    if (!await _page.DisplayAlert("Logout", "Do you want to logout now?", "Yes", "No"))
                    {
                        // A "No" answer leaves every setting as it was.
                        return;
                    }

                    // Remove saved information
                    Helpers.Settings.Password = "";
                    Helpers.Settings.Email = "";
                    Helpers.Settings.UserName = "";
                    Helpers.Settings.ImplantId = "";
                    Helpers.Settings.AccessToken = "";
                    // Sets the expiry to the current time instead of leaving the old value.
                    Helpers.Settings.AccessTokenExpirationDate = DateTime.UtcNow;

                    // Reset PushNavigation to MainView
                    Application.Current.MainPage = new NavigationPage(new MainView());
                });
            }
        }

        // Constructor
        public SettingsViewModel(Xamarin.Forms.Page page)
        {
            _page = page;
        }
    }
}
