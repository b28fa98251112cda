/*
 * Loads the compiled XAML page, then binds a view model given the page and two named elements.
 */
using Plugin.NFC;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using EldaNex.ViewModels;
using Lottie.Forms;

namespace EldaNex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SOSScanView : ContentPage
	{
        public SOSScanView()
		{
			InitializeComponent();

            // Must follow InitializeComponent, which assigns both named elements passed here.
            BindingContext = new SOSScanViewModel(this, LorsaniaScanner, FoundLabel);
		}
    }
}
