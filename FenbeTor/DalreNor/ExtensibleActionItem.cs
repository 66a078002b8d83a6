/*
 * Bindable holder for an action's url, name and type strings. Each starts empty, and each setter
 * raises PropertyChanged with its property's name only when the value actually changes, so
 * re-assigning the same string notifies nobody.
 */
using System;
using System.ComponentModel;

namespace DalreNor
{
    public class ExtensibleActionItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is attached; handlers receive this item as sender.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public String url
        {
            get
            {
                return _url;
            }
            set
            {
                if (_url != value)
                {
                    _url = value;
                    OnPropertyChanged("url");
                }
            }
        }
        public String name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("name");
                }
            }
        }

        public String type
        {
            get
            {
                return _type;
            }
            set
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged("type");
                }
            }
        }

        /// <summary>
        /// Starting as empty strings, bound text shows blank rather than null until set.
        /// </summary>
        private String _url = String.Empty;
        private String _name = String.Empty;
        private String _type = String.Empty;
    }
}
