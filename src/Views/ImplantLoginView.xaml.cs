using EldaNex.Models;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)] //Compiles the XAML at build time.
    public partial class ImplantLoginView : ContentPage
    {
        //Constructor for the implant login view. This will take an implant user to verify the user
        //enters the correct password.
        public ImplantLoginView(LorsaniaUser lorsaniaUser)
        {
            InitializeComponent();
            // The XAML binds Password, IsBusy and LoginCommand, so this view model must expose all
            // three; it also receives this page.
            BindingContext = new LoginViewModel(this, lorsaniaUser);
        }
    }
}
