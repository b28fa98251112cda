/*
 * Gives page view models a shared settings command. A derived class passes its page to the
 * constructor, and SettingsCommand pushes the settings view onto that page's navigation stack.
 */
using System;
using Xamarin.Forms;
using EldaNex.Views;
using EldaNex.Helpers;
using Xamarin.Essentials;

namespace EldaNex.ViewModels
{
    public abstract class BaseToolbarViewModel : BindableObject
    {
        #region Protected Fields
        protected Page _page;
        #endregion

        #region Public Properties
        public Command SettingsCommand
        {
            get
            {
                return new Command(async () =>
                {
                     await _page.Navigation.PushAsync(new SettingsView());
                });
            }
        }
        #endregion

        #region Constructor
        public BaseToolbarViewModel(Page page)
        {
            _page = page;
        }
        #endregion
    }
}
