/*
 * Builds the edit page for a user's private data. Once the XAML has loaded, each of eight bindable
 * lists gets its own item template; only the vaccination row is built inline here. The page's
 * binding context is then set to a view model made from the page and the user.
 */
using EldaNex.Converters;
using EldaNex.Models;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PrivateInfoEditView : ContentPage
	{
		public PrivateInfoEditView (PrivateLorsaniaUser privateLorsaniaUser)
		{
			// Must run first: it creates the named layouts used below, and they would be null
			// before it.
			InitializeComponent ();

            // Each vaccination row is a one-row grid with two equal star columns for the text and
            // the date, plus a fixed 25-unit column for the delete icon.
            var dataTemplate = new DataTemplate(() =>
            {
                var vacItem = new Grid
                {
                    StyleId = "vacItem",

                    RowDefinitions =
                     {
                        new RowDefinition{ Height = new GridLength(1, GridUnitType.Auto) },
                     },

                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star)},
                        new ColumnDefinition { Width = new GridLength(25)}
                    }
                };

                var vaccinationEntry = new Entry
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // Resolves against the row's own item, which the list sets as the row's binding
                // context.
                vaccinationEntry.SetBinding(Entry.TextProperty, "Vaccination");
                vacItem.Children.Add(vaccinationEntry, 0, 0);

                var expirationDatePicker = new DatePicker
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                expirationDatePicker.SetBinding(DatePicker.DateProperty, "ExpirationDate");
                vacItem.Children.Add(expirationDatePicker, 1, 0);

                var deleteButton = new ImageButton
                {
                    Source = "DeleteIcon.png",
                    BackgroundColor = Color.Transparent,
                    BorderColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 25,
                    WidthRequest = 25
                };
                // Points the button's context at the list's binding context, so the command
                // binding on the next line finds DeleteVaccineCommand on the page's view model
                // rather than on the item.
                deleteButton.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: vaccinationsLayout));
                deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteVaccineCommand");
                // Passes the row's own item as the parameter, so the shared command knows which
                // vaccination to remove.
                deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: vacItem));
                vacItem.Children.Add(deleteButton, 2, 0);

                return vacItem;
            });

            BindableLayout.SetItemTemplate(vaccinationsLayout, dataTemplate);
            BindableLayout.SetItemTemplate(medicationsLayout, CreateMedicationTemplate());
            BindableLayout.SetItemTemplate(medicalRecordsLayout, CreateMedicalRecordTemplate());
            BindableLayout.SetItemTemplate(medicalScansLayout, new DataTemplate(CreateMedicalScanItem));
            BindableLayout.SetItemTemplate(bloodResultsLayout, CreateBloodResultItemTemplate());
            BindableLayout.SetItemTemplate(urineResultsLayout, CreateUrineResultItemTemplate());
            // The template object holds this page in parentValues, and its CreateItem builds each
            // row.
            BindableLayout.SetItemTemplate(otherResultsLayout, new DataTemplate(new OtherResultItemTemplate { parentValues = new object[] { this } }.CreateItem));
            BindableLayout.SetItemTemplate(otherInformationsLayout, CreateOtherInfoItemTemplate());

            // Set after the templates, so item lists from the view model are shown with them.
            BindingContext = new PrivateInfoViewModel(this, privateLorsaniaUser);
        }
    }
}
