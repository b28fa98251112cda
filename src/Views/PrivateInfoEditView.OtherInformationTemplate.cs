/*
 * Builds the row template for a list of other information entries. Each row is a one-row grid
 * showing the item's file name, an editable date and a delete button. The text and date are bound
 * to the item itself. The button takes its command from the context of otherInformationsLayout and
 * passes the row's item as the parameter.
 */
using Xamarin.Forms;

namespace EldaNex.Views
{
    //Kuvaa käyttäjän lisäämät henkilökohtaiset tiedot
    public partial class PrivateInfoEditView : ContentPage
    {
        //Muiden tietojen rivin malli: tiedoston nimi, päivämäärä ja poistopainike
        DataTemplate CreateOtherInfoItemTemplate()
        {
            // The factory lambda runs for each row created, so every row gets its own grid and
            // controls.
            return new DataTemplate(() =>
            {
                var otherInfoItem = new Grid { StyleId = "otherInfoItem" };
                otherInfoItem.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                otherInfoItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // The two star columns split the width left after the fixed column equally; in a
                // 325-unit row each gets 150.
                otherInfoItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // Fixed 25-unit column sized to match the 25×25 delete button.
                otherInfoItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

                var fileNameLabel = new Label
                {
                    TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                fileNameLabel.SetBinding(Label.TextProperty, "FileName");
                Grid.SetRow(fileNameLabel, 0);
                Grid.SetColumn(fileNameLabel, 0);
                otherInfoItem.Children.Add(fileNameLabel);

                var datePicker = new DatePicker
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                datePicker.SetBinding(DatePicker.DateProperty, "Date");
                Grid.SetRow(datePicker, 0);
                Grid.SetColumn(datePicker, 1);
                otherInfoItem.Children.Add(datePicker);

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
                // Replacing the button's context with the layout's context makes the command path
                // below resolve there rather than on the row item.
                deleteButton.SetBinding(BindingContextProperty, new Binding("BindingContext", source: otherInformationsLayout));
                deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteOtherInformationCommand");
                // The button's own context is no longer the item, so the parameter is read from
                // the row grid, which still carries the item.
                deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: otherInfoItem));
                Grid.SetRow(deleteButton, 0);
                Grid.SetColumn(deleteButton, 2);
                otherInfoItem.Children.Add(deleteButton);

                return otherInfoItem;
            });
        }
    }
}
