using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicInfoView : ContentPage
    {
        public PublicInfoView()
        {
            // Must run before binding so the XAML elements exist.
            InitializeComponent();
            BindableLayout.SetItemTemplate(vaccinationsLayout, VaccinationItemTemplate);
            BindableLayout.SetItemTemplate(allergiesLayout, AllergyItemTemplate);
            BindableLayout.SetItemTemplate(medicationsLayout, MedicationItemTemplate);
            // true reloads the data each time the page appears, so saved edits show on return.
            BindingContext = new PublicInfoViewModel(this, true);
        }
    }
}
