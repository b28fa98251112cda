/*
 * Builds the row template for a medications list, where each row pairs an editable entry bound to
 * the item's Medication text with a small delete button. The button runs a command found on the
 * binding context of the element named medicationsLayout and passes the row's own item as its
 * parameter.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Xamarin.Essentials;

using EldaNex.Models;
using EldaNex.Services;

namespace EldaNex.Views
{
    public partial class PublicInfoEditView : ContentPage
    {
        private DataTemplate CreateMedicationItemTemplate()
        {
            // The factory runs once for each row, so every row gets its own controls.
            return new DataTemplate(() =>
            {
                var medItem = new StackLayout
                {
                    StyleId = "medItem",
                    Orientation = StackOrientation.Horizontal
                };

                var medicationEntry = new Entry
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                medicationEntry.SetBinding(Entry.TextProperty, "Medication");
                medItem.Children.Add(medicationEntry);

                var deleteButton = new ImageButton
                {
                    Source = "DeleteIcon.png",
                    BackgroundColor = Color.Transparent,
                    BorderColor = Color.Transparent
                };
                // The button's context is switched to that of medicationsLayout, so
                // DeleteMedicationCommand is looked up there and not on the row item.
                deleteButton.SetBinding(BindableObject.BindingContextProperty,
                    new Binding("BindingContext", source: this.FindByName<View>("medicationsLayout")));
                deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteMedicationCommand");
                // The parameter is read from medItem's context, which is still the row's item,
                // because the button's own context no longer is.
                deleteButton.SetBinding(ImageButton.CommandParameterProperty,
                    new Binding("BindingContext", source: medItem));
                deleteButton.HorizontalOptions = LayoutOptions.End;
                deleteButton.VerticalOptions = LayoutOptions.Center;
                deleteButton.HeightRequest = 25;
                deleteButton.WidthRequest = 25;
                medItem.Children.Add(deleteButton);

                return medItem;
            });
        }
    }
}
