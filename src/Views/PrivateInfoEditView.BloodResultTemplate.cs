/*
 * Builds the item template for the blood results list and resolves theme colours for it. Each row
 * is a grid with three parts: a label showing the file name, a date picker bound to the item's
 * date, and a delete button. The button takes its command from the context of `bloodResultsLayout`
 * and passes the row's own item as the parameter.
 */
using Xamarin.Forms;

namespace EldaNex.Views
{
    public partial class PrivateInfoEditView : ContentPage
    {
        // One row of the blood results list: file name, date and a delete button.
        private DataTemplate CreateBloodResultItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var bloodResItem = new Grid { StyleId = "bloodResItem" };
                bloodResItem.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                bloodResItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bloodResItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The fixed 25-unit column matches the button's 25×25 size. The two star columns
                // split the remaining width evenly.
                bloodResItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

                var label = new Label
                {
                    TextColor = FindColor("NormalTextColor"),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                label.SetBinding(Label.TextProperty, "FileName");
                bloodResItem.Children.Add(label, 0, 0);

                var picker = new DatePicker
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                picker.SetBinding(DatePicker.DateProperty, "Date");
                bloodResItem.Children.Add(picker, 1, 0);

                var button = new ImageButton
                {
                    Source = "DeleteIcon.png",
                    BackgroundColor = Color.Transparent,
                    BorderColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 25,
                    WidthRequest = 25
                };
                // This moves the button's context off the row item onto the list's context, so the
                // command path on the next line resolves there.
                button.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: bloodResultsLayout));
                button.SetBinding(ImageButton.CommandProperty, "DeleteBloodResultCommand");
                // The button's own context is no longer the item, so the parameter is read from
                // the grid, whose context is the row item.
                button.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: bloodResItem));
                bloodResItem.Children.Add(button, 2, 0);

                return bloodResItem;
            });
        }

        private Color FindColor(string key)
        {
            // Page-level resources take precedence over application-wide ones.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return (Color)value;
            }
            // This lookup is unchecked, so a missing key or a non-Color value throws.
            return (Color)Application.Current.Resources[key];
        }
    }
}
