using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using EldaNex.ViewModels;


namespace EldaNex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EditImplantScanView : ContentPage
	{

		public EditImplantScanView(AccountSettingsViewModel viewModel)
		{
			InitializeComponent();
            // Must follow InitializeComponent, which assigns LorsaniaScanner and FoundLabel; before
            // it they are null.
            BindingContext = new EditImplantScanViewModel(this, LorsaniaScanner, FoundLabel, viewModel);
        }
	}
}
