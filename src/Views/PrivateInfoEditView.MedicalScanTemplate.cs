/*
 * Builds, in code, the layout for one medical scan row: a single-row grid showing the scan's file
 * name, an editable date, and a delete icon. The name and date bind to the row's own binding
 * context. The delete icon instead takes its binding context from medicalScansLayout, so its
 * command comes from that layout's context.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using EldaNex.ViewModels;
using Plugin.Settings;
using Plugin.FilePicker;
using Plugin.FilePicker.Abstractions;
using Newtonsoft.Json;
using Image = Xamarin.Forms.Image;

namespace EldaNex.Views
{
    public partial class PrivateInfoEditView : ContentPage
    {


        
        /// <summary>
        /// Returns a new, unbound grid on each call; the FileName and Date bindings resolve only
        /// once a binding context is assigned to the grid.
        /// </summary>
        private object CreateMedicalScanItem()
        {
            Grid scanItem = new Grid();

            // Two equal star columns share the width left after the fixed 25-unit icon column; for
            // a 325-unit row, each text column gets 150.
            scanItem.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            scanItem.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            scanItem.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            scanItem.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(25, GridUnitType.Absolute) });


            Label scanName = new Label()
            {
                TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Start
            };
            Grid.SetRow(scanName, 0);
            Grid.SetColumn(scanName, 0);

            scanName.SetBinding(Label.TextProperty, new Binding("FileName"));
            scanItem.Children.Add(scanName);

            DatePicker scanDate = new DatePicker()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(scanDate, 0);
            Grid.SetColumn(scanDate, 1);
            // DatePicker.Date binds two-way by default, so a picked date is written back to the
            // item's Date.
            scanDate.SetBinding(DatePicker.DateProperty, new Binding("Date"));
            scanItem.Children.Add(scanDate);

            ImageButton deleteScanIcon = new ImageButton()
            {
                Source = "DeleteIcon.png",
                BackgroundColor = Color.Transparent,
                BorderColor = Color.Transparent
            };
            // Overrides the inherited row context so DeleteMedicalScanCommand is looked up on
            // medicalScansLayout's context rather than on the scan item.
            deleteScanIcon.SetBinding(BindableObject.BindingContextProperty, new Binding("BindingContext", source: medicalScansLayout));
            deleteScanIcon.SetBinding(ImageButton.CommandProperty, new Binding("DeleteMedicalScanCommand"));
            // Passes the row's own item as the command parameter, identifying which scan to
            // delete.
            deleteScanIcon.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: scanItem));

            Grid.SetRow(deleteScanIcon, 0);
            Grid.SetColumn(deleteScanIcon, 2);
            deleteScanIcon.HorizontalOptions = LayoutOptions.End;
            deleteScanIcon.VerticalOptions = LayoutOptions.Center;
            // The 25-unit size matches the absolute third column.
            deleteScanIcon.HeightRequest = 25;
            deleteScanIcon.WidthRequest = 25;

            scanItem.Children.Add(deleteScanIcon);

            return scanItem;
        }
    }
}
