/*
 * Builds the page for editing a user's public info. After InitializeComponent creates the named
 * layouts, it assigns item templates to the vaccination, allergy and medication lists, then sets
 * the binding context to a PublicInfoViewModel built from the page and the user. The shared
 * template builder makes rows of an entry plus a delete button.
 */
using EldaNex.Models;
using EldaNex.Services;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PublicInfoEditView : ContentPage
    {
        public PublicInfoEditView(PublicLorsaniaUser publicLorsaniaUser)
        {
            // This must run first, because it creates vaccinationsLayout and the other named
            // layouts that the template calls below use.
            InitializeComponent();

            BindableLayout.SetItemTemplate(vaccinationsLayout, CreateItemTemplate(vaccinationsLayout, "Vaccination", "DeleteVaccineCommand"));
            BindableLayout.SetItemTemplate(allergiesLayout, CreateItemTemplate(allergiesLayout, "Allergy", "DeleteAllergyCommand"));
            BindableLayout.SetItemTemplate(medicationsLayout, CreateMedicationItemTemplate());

            BindingContext = new PublicInfoViewModel(this, publicLorsaniaUser);
        }

        // Builds a row with an editable entry and a delete button bound to the owning layout's context.
        private static DataTemplate CreateItemTemplate(StackLayout ownerLayout, string textPath, string deleteCommandPath)
        {
            // The factory runs once per bound item, so each row gets its own controls.
            return new DataTemplate(() =>
            {
                var item = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                var entry = new Entry
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // The path is relative to the row's item, so "Vaccination" binds to that item's
                // Vaccination property.
                entry.SetBinding(Entry.TextProperty, textPath);
                item.Children.Add(entry);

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
                // The button's context is swapped to the owning layout's context rather than the
                // row item, so the command path resolves on the layout's context.
                deleteButton.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: ownerLayout));
                deleteButton.SetBinding(ImageButton.CommandProperty, deleteCommandPath);
                // The row keeps the item as its context, so the delete command receives the item
                // to remove.
                deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: item));
                item.Children.Add(deleteButton);

                return item;
            });
        }
    }
}
