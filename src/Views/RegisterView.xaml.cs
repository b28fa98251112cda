using EldaNex.Models;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterView : ContentPage
    {
        public RegisterView()
        {
            InitializeComponent();
            BindingContext = new RegisterViewModel(this);
        }

        /// <summary>
        /// Registers the user that an implant scan found no account for, keeping its implant.
        /// </summary>
        public RegisterView(LorsaniaUser lorsaniaUser)
        {
            InitializeComponent();
            BindingContext = new RegisterViewModel(this, lorsaniaUser);
        }
    }
}
