using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivateInfoView : ContentPage
    {
        /// <summary>
        /// Page shows private details; data and section visibility come entirely from bindings.
        /// </summary>
        public PrivateInfoView()
        {
            // Builds the compiled XAML; bindings resolve against BindingContext set elsewhere.
            InitializeComponent();
        }
    }
}
