/*
 * Holds one document for binding. The file name and both date forms raise change notifications
 * when set, so the view refreshes. Id, UserId and the raw DocumentData bytes are plain properties
 * that do not notify. DateString and Date are separate fields, so setting one leaves the other
 * unchanged.
 */
using System;
using Xamarin.Forms;

namespace EldaNex.ViewModels
{
    public class PrivateDocumentBindable : BindableObject
    {
        private string _fileName;
        private string _dateString;
        private DateTime _date;
        public string Id { get; set; }
        public string UserId { get; set; }
        public byte[] DocumentData { get; set; }
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                OnPropertyChanged(nameof(FileName));
            }
        }
        public string DateString
        {
            get { return _dateString; }
            set
            {
                _dateString = value;
                OnPropertyChanged(nameof(DateString));
            }
        }
        public DateTime Date
        {
            get { return _date; }
            set
            {
                _date = value;
                OnPropertyChanged(nameof(Date));
            }
        }
    }
}
