/*
 * Builds the row template for a list of medical records and resolves the resources it uses. Each
 * row is a grid showing a bound file name, an editable bound date and a delete button. The button
 * takes its command from the binding context of the page element named medicalRecordsLayout, and
 * passes the row's own record as the parameter. GetStaticResource finds colours by searching the
 * page's resource dictionaries, then the application's.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace EldaNex.Views
{
    public partial class PrivateInfoEditView : ContentPage
    {
        private DataTemplate CreateMedicalRecordTemplate()
        {
            return new DataTemplate(() =>
            {
                var recItem = new Grid { StyleId = "recItem" };
                recItem.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                recItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                recItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // The first two columns split the free width equally, and the third is fixed at 25
                // to fit the 25 by 25 delete button.
                recItem.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });

                var fileNameLabel = new Label
                {
                    TextColor = (Color)GetStaticResource("NormalTextColor"),
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    HorizontalTextAlignment = TextAlignment.Start
                };
                fileNameLabel.SetBinding(Label.TextProperty, "FileName");
                recItem.Children.Add(fileNameLabel, 0, 0);

                var datePicker = new DatePicker
                {
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand
                };
                datePicker.SetBinding(DatePicker.DateProperty, "Date");
                recItem.Children.Add(datePicker, 1, 0);

                var deleteButton = new ImageButton
                {
                    Source = "DeleteIcon.png",
                    BackgroundColor = Color.Transparent,
                    BorderColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    HeightRequest = 25d,
                    WidthRequest = 25d
                };
                // The button's context is replaced with the context of medicalRecordsLayout, so
                // the command binding below resolves against that context and not against the row
                // item.
                deleteButton.SetBinding(BindableObject.BindingContextProperty,
                    new Binding("BindingContext", source: FindByName("medicalRecordsLayout")));
                deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteMedicalRecordCommand");
                // The row grid still carries the record item as its context, so this hands the
                // record to be deleted to the command.
                deleteButton.SetBinding(ImageButton.CommandParameterProperty,
                    new Binding("BindingContext", source: recItem));
                recItem.Children.Add(deleteButton, 2, 0);

                return recItem;
            });
        }

        private object GetStaticResource(string key)
        {
            object value;
            // Searches from the page outward through its parents, so the nearest dictionary that
            // defines the key wins.
            for (Element element = this; element != null; element = element.Parent)
            {
                if (element is VisualElement visual && visual.Resources != null && visual.Resources.TryGetValue(key, out value))
                    return value;
            }
            // Falls back to application resources and returns null if the key is found nowhere or
            // no application is running.
            value = null;
            Application.Current?.Resources?.TryGetValue(key, out value);
            return value;
        }
    }
}
