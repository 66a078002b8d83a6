/*
 * Builds the shared user, admin and book lists and exposes them for binding. Creating
 * RC_GlobalData creates one of each list, and each list constructor stores itself in its static
 * _self, so the most recently constructed instance is what static access reaches. Each list's Add
 * skips an id already present, and the item classes raise PropertyChanged only when a value
 * actually changes. The constructor also subscribes GetAllLists to Utility.GetGlobalData, which
 * returns a text dump of the lists.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using FenbeTor.Resources;
using FenbeTor.Presentation;
using FenbeTor.Views;
using FenbeTor.Views.Dialogs;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Logic.RCLibrary.controllers;

using CaldaDor;


namespace DalreNor
{
    // Responsible for creating and storing all internal lists:
    //       Users, Admins, Books
    // Any module or class in the application can reference them like this:
    //      var users = RC_GlobalData._self.Users
    //      var users = UserList._self
    public class RC_GlobalData : INotifyPropertyChanged
    {
        /// <summary>
        /// Set by the constructor; it refers to the latest instance and is null until one is
        /// created.
        /// </summary>
        public static RC_GlobalData _self;

        // Implement INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }


        private UserList _Users = new UserList();
        private AdminList _Admins = new AdminList();
        private BookList _Books = new BookList();


        public RC_GlobalData()
        {
            RC_GlobalData._self = this;
            // Each construction adds one more handler to this event.
            Utility.GetGlobalData += GetAllLists;
        }



        public UserList Users
        {
            get { return _Users; }
        }


        public AdminList Admins
        {
            get { return _Admins; }
        }

        public BookList Books
        {
            get { return _Books; }
        }





        /// <summary>
        /// The dump has a _SearchResults heading with nothing under it, then the user list as
        /// indented JSON; admins and books are not written.
        /// </summary>
        private string GetAllLists()
        {
            System.Text.StringBuilder list = new System.Text.StringBuilder();

            list.AppendLine("#### _SearchResults ####");

            list.AppendLine("#### _Users ####");
            list.AppendLine(Newtonsoft.Json.JsonConvert.SerializeObject(this._Users, Newtonsoft.Json.Formatting.Indented));

            return list.ToString();
        }


    }





    //**************************************************************************
    // UserList, AdminList, with their items -> UserItem, AdminItem
    //**************************************************************************



    public class UserList : ObservableCollection<UserItem>
    {
        public static UserList _self;

        public UserList()
        {
            UserList._self = this;
        }


        /// <summary>
        /// The duplicate check runs against UserList._self, the most recently constructed list, and
        /// the first item with the same Id ends the call. A name that is null, empty or a single
        /// space is replaced by the email, so Add("7", " ", "x") stores name x.
        /// </summary>
        public void Add(string Id, string Name, string Email)
        {
            foreach (UserItem item in UserList._self)
            {
                   if (item.id.CompareTo(Id) == 0) return;
            }
            if (string.IsNullOrEmpty(Name) || Name == " ") Name = Email;
            base.Add(new UserItem { id=Id, name=Name, email=Email });
        }

    }



    public class AdminList : ObservableCollection<AdminItem>
    {
        public static AdminList _self;

        public AdminList()
        {
            AdminList._self = this;
        }


        /// <summary>
        /// Same rules as UserList.Add, checked against AdminList._self.
        /// </summary>
        public void Add(string Id, string Name, string Email)
        {
            foreach (AdminItem item in AdminList._self)
            {
                if (item.id.CompareTo(Id) == 0) return;
            }
            if (string.IsNullOrEmpty(Name) || Name == " ") Name = Email;
            base.Add(new AdminItem { id = Id, name = Name, email = Email });
        }

    }



    public class UserItem : INotifyPropertyChanged
    {
        // Implement INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// id is a plain property without notification, so changing it after binding does not
        /// update views.
        /// </summary>
        public string id { get; set; }

        private string _name = String.Empty;
        public string name
        {
            get { return _name; }
            set
            {
                // Assigning an equal value raises nothing; only a real change notifies bound
                // views.
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("name");
                }
            }
        }

        private string _email= String.Empty;
        public string email
        {
            get { return _email; }
            set
            {
                if (_email != value)
                {
                    _email = value;
                    OnPropertyChanged("email");
                }
            }
        }

        private bool _isChecked;
        public bool isChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("isChecked");
                }
            }
        }
    }



    /// <summary>
    /// Adds nothing to UserItem; the separate type lets admins live in their own typed collection.
    /// </summary>
    public class AdminItem : UserItem
    {

    }





    //**************************************************************************
    // BookList and BookItem
    //**************************************************************************


    public class BookList : ObservableCollection<BookItem>
    {
        public static BookList _self;

        public BookList()
        {
            BookList._self = this;
        }


        /// <summary>
        /// Same duplicate rule against BookList._self, but the title is stored as given, with no
        /// fallback.
        /// </summary>
        public void Add(string Id, string Title)
        {
            foreach (BookItem item in BookList._self)
            {
                if (item.id.CompareTo(Id) == 0) return;
            }
            base.Add(new BookItem{ id = Id, title = Title });
        }

    }



    public class BookItem : INotifyPropertyChanged
    {
        // Implement INotifyPropertyChanged interface
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starts as an empty string rather than null, as name and email do in UserItem.
        /// </summary>
        private string _title = String.Empty;

        public string id { get; set; }

        public string title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged("title");
                }
            }
        }

        private bool _isChecked;
        public bool isChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("isChecked");
                }
            }
        }
    }
}
