/*
 * Loads the confirm-account page's XAML and sets no binding context of its own.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmAccountView : ContentPage
    {
        public ConfirmAccountView()
        {
            InitializeComponent();
        }
    }
}
