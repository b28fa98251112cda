/*
 * Builds the item template for the medication list as a partial piece of the personal-info edit
 * page. Each generated row is a one-row grid with two text entries bound to the row's item and a
 * delete icon button. That button borrows its command from the context of the page's
 * medicationsLayout element and passes the row's own item as the parameter.
 */
using Lottie.Forms;
using EldaNex.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    ///<summary>
    /// Where the user fills out more personal information
    ///</summary>
    public partial class PrivateInfoEditView : ContentPage
    {
        /// <summary>
        /// Builds the row shown for each medication: entries for name and dosage and a delete button.
        /// </summary>
        private DataTemplate CreateMedicationTemplate()
        {
            return new DataTemplate(() =>
            {
                var medItem = new Grid { StyleId = "medItem" };
                medItem.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                medItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                medItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The two star columns split what is left after this fixed 25-unit column evenly,
                // so a 325-wide row gives each entry 150; the 25 matches the button's 25×25 size.
                medItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

                var medicationEntry = new Entry
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                // The path resolves against the row's BindingContext, which is the list item, and
                // Entry.Text binds two-way by default, so typing updates that item.
                medicationEntry.SetBinding(Entry.TextProperty, new Binding("Medication"));
                Grid.SetRow(medicationEntry, 0);
                Grid.SetColumn(medicationEntry, 0);
                medItem.Children.Add(medicationEntry);

                var dosageEntry = new Entry
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                dosageEntry.SetBinding(Entry.TextProperty, new Binding("Dosage"));
                Grid.SetRow(dosageEntry, 0);
                Grid.SetColumn(dosageEntry, 1);
                medItem.Children.Add(dosageEntry);

                var deleteButton = new ImageButton
                {
                    Source = "DeleteIcon.png",
                    BackgroundColor = Color.Transparent,
                    BorderColor = Color.Transparent
                };
                // Re-pointing the button's BindingContext at medicationsLayout's context makes the
                // next binding look up DeleteMedicationCommand there rather than on the row item.
                deleteButton.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: medicationsLayout));
                deleteButton.SetBinding(ImageButton.CommandProperty, new Binding("DeleteMedicationCommand"));
                // The button's own context no longer holds the row item, so the item is taken from
                // the grid's BindingContext instead; the command therefore receives the medication
                // shown in this row.
                deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: medItem));
                Grid.SetRow(deleteButton, 0);
                Grid.SetColumn(deleteButton, 2);
                deleteButton.HorizontalOptions = LayoutOptions.End;
                deleteButton.VerticalOptions = LayoutOptions.Center;
                deleteButton.HeightRequest = 25d;
                deleteButton.WidthRequest = 25d;
                medItem.Children.Add(deleteButton);

                return medItem;
            });
        }
    }
}
