/*
 * Represents one checkable filter entry for data binding; id, name and order2 are plain
 * properties, while isChecked notifies and drives the icon path in img.
 */
using System.ComponentModel;

namespace DalreNor
{
    public class FilterItem : INotifyPropertyChanged
    {
        // Implement INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public string id { get; set; }
        public string name { get; set; }
        public string order2 { get; set; }

        private bool _isChecked;
        public bool isChecked
        {
            get => _isChecked;
            set
            {
                // An equal value is ignored; a change notifies both isChecked and img, because img
                // is computed from isChecked and has no setter of its own to raise an event.
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(isChecked));
                    OnPropertyChanged(nameof(img));
                }
            }
        }

        public string img => !isChecked
            ? "pack://application:,,,/Resources/Icons/checkbox_white.png"
            : "pack://application:,,,/Resources/Icons/checkbox_blue.png";
    }
}
