/*
 * Backs the start page with two navigation commands. One pushes the login view and the other
 * pushes the SOS scan view, both onto the navigation stack of the page passed to the constructor.
 */
using System;
using Xamarin.Forms;
using EldaNex.Views;

namespace EldaNex.ViewModels
{
    public class MainViewModel : BindableObject
    {
        Page _page;

        #region Public Properties
        public Command GoToLoginCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new LoginView());
                });
            }
        }

        public Command SOSCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new SOSScanView());
                });
            }
        }
        #endregion

        #region Constructors
        public MainViewModel(Page page)
        {
            _page = page;
        }
        #endregion
    }
}
