/*
 * When the launch animation ends, replaces the root page with the main view inside a new
 * NavigationPage. Skipping the animation runs the same command.
 */
using Xamarin.Forms;
using EldaNex.Views;

namespace EldaNex.ViewModels
{
    public class LauncherViewModel : BindableObject
    {
        public Command AnimationFinishedCommand
        {
            get
            {
                return new Command(() =>
                {
                    Application.Current.MainPage = new NavigationPage(new MainView());
                });
            }
        }

        public Command SkipAnimationCommand
        {
            get
            {
                return AnimationFinishedCommand;
            }
        }
    }
}
