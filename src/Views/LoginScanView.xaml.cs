using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
    public partial class LoginScanView : ContentPage
    {
        public LoginScanView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which assigns LorsaniaScanner and FoundLabel; before
            // it both are null.
            BindingContext = new LoginScanViewModel(this, LorsaniaScanner, FoundLabel);
        }
    }
}
