/*
 * Builds a page showing a public user's emergency details: code-built item templates go onto three
 * bindable layouts, then the page binds to a view model made from that user and the page.
 */
using EldaNex.Models;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicSOSInfoView : ContentPage
    {
        public PublicSOSInfoView(PublicLorsaniaUser publicLorsaniaUser)
        {
            InitializeComponent();
            // This must follow InitializeComponent, because the named layouts are only assigned
            // while it loads the XAML.
            BindableLayout.SetItemTemplate(vaccinationsLayout, CreateVaccinationTemplate());
            BindableLayout.SetItemTemplate(allergiesLayout, CreateAllergyTemplate());
            BindableLayout.SetItemTemplate(medicationsLayout, CreateMedicationTemplate());

            this.BindingContext = new PublicInfoViewModel(this, publicLorsaniaUser);
        }
    }
}
