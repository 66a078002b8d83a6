/*
 * Data object for one page entry, holding its name, book id, cloud id and file path.
 */
using System.ComponentModel;

namespace DalreNor
{
	public class PageItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The auto-properties below never call this, so changing them raises no PropertyChanged
        /// unless a subclass raises it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string name
        {
            get;
            set;
        }

        public string bookId
        {
            get;
            set;
        }

        public string cloudId
        {
            get;
            set;
        }
           
        public string filePath
        {
            get;
            set;
        }
	}
}
