/*
 * Holds one vaccination record for binding. The vaccination name, the expiration date and its
 * display string raise change notifications when set, while Id and UserId are plain properties.
 * The string and the DateTime are stored in separate fields, so setting one does not update the
 * other.
 */
using System;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public class PrivateVaccinationBindable : BindableObject
    {
        private string _vaccination;
        private string _expirationDateString;
        private DateTime _expirationDate;
        public string Id { get; set; }
        public string UserId { get; set; }
        public string Vaccination 
        { 
            get { return _vaccination; }
            set
            {
                _vaccination = value;
                OnPropertyChanged(nameof(Vaccination));
            }
        }
        public string ExpirationDateString
        {
            get { return _expirationDateString; }
            set
            {
                _expirationDateString = value;
                OnPropertyChanged(nameof(ExpirationDateString));
            }
        }
        public DateTime ExpirationDate
        {
            get { return _expirationDate; }
            set
            {
                _expirationDate = value;
                OnPropertyChanged(nameof(ExpirationDate));
            }
        }
    }
}
