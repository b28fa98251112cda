/*
 * Adds two navigation commands to the shared toolbar view model, one pushing a new public info
 * page and one a new private info page; _page comes from BaseToolbarViewModel, which receives it
 * through this class's constructor.
 */
using System;
using EldaNex.Views;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public class UserHomeViewModel : BaseToolbarViewModel
    {
        // Commands
        public Command PublicEvteRexCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new PublicInfoView());
                });
            }
        }

        public Command PrivateEvteRexCommand
        {
            get
            {
                return new Command(async () =>
                {
                    await _page.Navigation.PushAsync(new PrivateInfoView());
                });
            }
        }

        public UserHomeViewModel(Page page) : base (page)
        {
        }
    }
}
