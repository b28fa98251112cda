using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)] //Compiles the XAML at build time.
    public partial class LauncherView : ContentPage
    {
        //Constructor for the launcher/splash view.
        public LauncherView()
        {
            InitializeComponent();
            // The animation binds AnimationFinishedCommand and SkipAnimationCommand, so
            // LauncherViewModel must provide both.
            BindingContext = new LauncherViewModel();
        }
    }
}
