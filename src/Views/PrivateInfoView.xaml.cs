using EldaNex.ViewModels;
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
            // Builds the compiled XAML; the row templates and the BindingContext are set after it.
            InitializeComponent();
            BindableLayout.SetItemTemplate(medicalScansLayout, CreateMedicalScanItemTemplate());
            BindableLayout.SetItemTemplate(otherResultsLayout, CreateOtherResultItemTemplate(otherResultsLayout));
            // The other document lists use the same row: a tappable file name and its date.
            BindableLayout.SetItemTemplate(medicalRecordsLayout, CreateOtherResultItemTemplate(medicalRecordsLayout));
            BindableLayout.SetItemTemplate(bloodResultsLayout, CreateOtherResultItemTemplate(bloodResultsLayout));
            BindableLayout.SetItemTemplate(urineResultsLayout, CreateOtherResultItemTemplate(urineResultsLayout));
            BindableLayout.SetItemTemplate(otherInformationsLayout, CreateOtherResultItemTemplate(otherInformationsLayout));
            BindingContext = new PrivateInfoViewModel(this, true);
        }
    }
}
