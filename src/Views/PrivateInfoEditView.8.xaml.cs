using EldaNex.ViewModels;
using EldaNex.ViewModels.EditViewModels;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EldaNex.Views
{
    //Kuvaa käyttäjän lisäämät henkilökohtaiset tiedot
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivateInfoEditView : ContentPage
    {
        PrivateInfoEditViewModel viewModel = new PrivateInfoEditViewModel(true);
        /*  
         * Näkymän tunnistetiedot (vaihdetaan eri näkymien väliä anchorTagin avulla)
         *      "ownInfo" = henkilökohtaiset tiedot
         *      "emergencyContactInfo" = hätäyhteyshenkilö
         *      "otherinformationInfo" = muut tiedot
         */
        string anchorTag = "";

        public PrivateInfoEditView(string anchorTag)
        {
            this.anchorTag = anchorTag;
            // InitializeComponent must come before the branch below, because the carousel and
            // button group are only created by it.
            InitializeComponent();

            if (anchorTag == "emergencyContactInfo")
            {
                // This replaces the field-initialized view model, and BindingContext is set only
                // afterwards, so the bindings see this instance.
                viewModel = new PrivateInfoEditViewModel(false);
                MessagingCenter.Subscribe<PrivateInfoEditViewModel, Image>(this, "newImageAdded", (sender, arg) =>
                 {
                     PrivateInfoImageCarousel.Children.Add(arg);
                 });
                // This handler fires only for messages sent with a PrivateInfoEditView as sender.
                MessagingCenter.Subscribe<PrivateInfoEditView>(this, "RemoveImageView", (sender) =>
                 {
                     PrivateInfoImageCarousel.Children.RemoveAt(0);
                 });
            }
            // Tags other than "emergencyContactInfo" keep the view model created with true.
            BindingContext = viewModel;
        }
        //Siirrä ohjelma editointinäkymään, jossa pystytään luomaan tai editoomaan henkilökohtaisia tietoja ja luomaan uusia kenttiä
        public PrivateInfoEditView(string anchorTag, bool showEditCommands)
        {
            this.anchorTag = anchorTag;

            InitializeComponent();
            if (anchorTag == "otherinformationInfo")
            {
                viewModel = new PrivateInfoEditViewModel(false) { ShowEditCommands = showEditCommands };
                // Index 2 is removed before index 1 because removing 1 first would shift the third
                // child down and remove the wrong one.
                ButtonGroup.Children.RemoveAt(2);
                ButtonGroup.Children.RemoveAt(1);
                MessagingCenter.Subscribe<PrivateInfoEditViewModel, Image>(this, "newImageAdded", (sender, arg) =>
                {
                    PrivateInfoImageCarousel.Children.Add(arg);
                });
                MessagingCenter.Subscribe<PrivateInfoEditView>(this, "RemoveImageView", (sender) =>
                {
                    PrivateInfoImageCarousel.Children.RemoveAt(0);
                });
            }
            BindingContext = viewModel;
        }
        //Editoi tiedot ja tallenna ne implikaatin paikalliseen muistiin
        async void SaveBtn_Clicked(object sender, EventArgs e)
        {
            await viewModel.ExecuteEditPageSaveButtonCommand(anchorTag, "EditView");
            // The pop waits for the save to finish, so the previous page never appears before the
            // data is stored.
            await Navigation.PopAsync(false);
        }

        async void CancelBtn_Clicked(object sender, EventArgs e)
        {
            await viewModel.ExecutePrivateInfoCancelButtonCommand(anchorTag);
        }

        //Muiden tietojen rivin malli: tiedoston nimi, päivämäärä ja poistopainike
        DataTemplate CreateOtherInfoItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var otherInfoItem = new Grid { StyleId = "otherInfoItem" };
                otherInfoItem.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                otherInfoItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                otherInfoItem.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                // The fixed 25-unit column matches the 25×25 delete button.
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
                // Rebinding the button to the layout's BindingContext makes
                // "DeleteOtherInformationCommand" resolve on the page view model instead of on the
                // row item; without it the command binding would find nothing.
                deleteButton.SetBinding(BindingContextProperty, new Binding("BindingContext", source: otherInformationsLayout));
                deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteOtherInformationCommand");
                // The row grid's BindingContext is the list item, so the command receives the item
                // the row shows.
                deleteButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("BindingContext", source: otherInfoItem));
                Grid.SetRow(deleteButton, 0);
                Grid.SetColumn(deleteButton, 2);
                otherInfoItem.Children.Add(deleteButton);

                return otherInfoItem;
            });
        }
    }
}
