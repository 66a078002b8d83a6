/*
 * Bindable item for a cloud identified by id, holding its name, a collection of BookItem2 entries
 * and UI flags. Counts and visibility flags are worked out on each read. They search the DataMgr
 * cloud result first, then the local and int-login clouds from LocalCloudMgr, and consult the
 * login result and CloudsHolder for roles. Only id, name, bookItems, isChecked and sortParam2
 * raise PropertyChanged, so the computed properties refresh only when a binding re-reads them.
 */
using System;
using System.Linq;
using System.ComponentModel;
using static FenbeTor.Logic.RCLibrary.DataMgr;
using FenbeTor.Logic.RCLibrary;
using static FenbeTor.Logic.RCLibrary.CloudsHolder;

namespace DalreNor
{
    public class CloudItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public String id
        {
            get
            {
                return _id;
            }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("id");
                }
            }
        }

        public String name
        {
            get
            {
                // Returns ActionPerformer's localized form of the stored raw name, so the getter
                // may differ from what was set; headerPanelVisibility tests the raw field.
                return ActionPerformer.GetLocalizedCloudName(_name);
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

        private AsyncObservableCollection<BookItem2> _bookItems;
        public AsyncObservableCollection<BookItem2> bookItems
        {
            get
            {
                return _bookItems;
            }
            set
            {
                if (_bookItems != value)
                {
                    _bookItems = value;
                    OnPropertyChanged("bookItems");
                }
            }
        }

        public String nMembers
        { 
            get
            {  
                // The first DataMgr cloud with this id decides, then the local cloud, then the
                // int-login cloud. Each fallback counts only when it has at least one member, and
                // "0" is returned when nothing matches.
                var res = DataMgr.Instance.GetCloudResult();
                if (res != null && res.cloud != null)
                    foreach (RCCloud c in res.cloud)
                    {
                        if (c.id != null && c.id.CompareTo(this.id) == 0)
                            return c.members.Count().ToString();
                    }
                var cloud = LocalCloudMgr.Instance.GetLocalCloud();
                if (cloud != null && cloud.members != null && cloud.members.Count() > 0 && cloud.id.CompareTo(this.id) == 0)
                    return cloud.members.Count().ToString();
                var intloginCloud = LocalCloudMgr.Instance.GetMyIntLoginCloud();
                if (intloginCloud != null && intloginCloud.members != null && intloginCloud.members.Count() > 0 && intloginCloud.id.CompareTo(this.id) == 0)
                    return intloginCloud.members.Count().ToString();

                return "0";
            } 
        }

        public String nBooks
        { 
            get
            {
                var pc = CloudsHolder.Instance.GetMyPurchasesCloud();
                // Stays empty when there is no purchases cloud.
                string pcID = "";
                if (pc != null)
                {
                    pcID = pc.id;
                }
                var res = DataMgr.Instance.GetCloudResult();
                if (res != null && res.cloud != null)
                    foreach (RCCloud c in res.cloud)
                    {
                        if (c.id != null && c.id.CompareTo(this.id) == 0)
                        {
                            // The purchases cloud is not counted from its books list but by
                            // CloudsHolder without int-login books; any other matching cloud
                            // reports its books count.
                            if (!c.id.Equals(pcID))
                                return c.books.Count().ToString();
                            else
                                return CloudsHolder.Instance.GetMyPurchasesCloudBookNumberWithoutIntLogin().ToString();

                        }
                    }
                var cloud = LocalCloudMgr.Instance.GetLocalCloud();
                if (cloud != null && cloud.books != null && cloud.books.Count() > 0 && cloud.id.CompareTo(this.id) == 0)
                    return cloud.books.Count().ToString();
                var intloginCloud = LocalCloudMgr.Instance.GetMyIntLoginCloud();
                if (intloginCloud != null && intloginCloud.books != null && intloginCloud.books.Count() > 0 && intloginCloud.id.CompareTo(this.id) == 0)
                    return intloginCloud.books.Count().ToString();

                return "0";

            } 

        }

        public System.Windows.Visibility canAddBooks 
        { 
            get
            {
                // Visible when members may add books to this cloud, or when the logged-in user has
                // the admin role or is an admin of this cloud; with no login only the member rule
                // applies.
                if (CloudsHolder.Instance.IsMemberAllowedToAddBook(this.id) || (URLRequest.loginResult != null && (URLRequest.loginResult.hasAdminRole() || CloudsHolder.Instance.IsAdmin(URLRequest.loginResult.GetUserId(), this.id))))
                    return System.Windows.Visibility.Visible;
                else
                    return System.Windows.Visibility.Collapsed;
            } 
        }

        public System.Windows.Visibility canEdit 
        { 
            get
            {
                var res = DataMgr.Instance.GetCloudResult();
                if (res != null && res.cloud != null)
                {
                    var c = res.FindById(this.id);
                    if (c != null)
                    {
                        // A cloud of type "School" in the DataMgr result is never editable here,
                        // even for admins; any other cloud is editable only by admins.
                        if (c.type.Equals("School"))
                        {
                            return System.Windows.Visibility.Collapsed;
                        }
                    }
                }
                if (URLRequest.loginResult != null)
                {
                    if (URLRequest.loginResult.hasAdminRole() || CloudsHolder.Instance.IsAdmin(URLRequest.loginResult.GetUserId(), this.id))
                        return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }
        }
        public System.Windows.Visibility canDoActions
        {
            get
            {
                // The purchases cloud never shows actions.
                if (this.id.Equals(URLRequest.loginResult.GetMyPurchasesCloud()))
                    return System.Windows.Visibility.Collapsed;
                var res = DataMgr.Instance.GetCloudResult();
                if (res != null && res.cloud != null)
                {
                    var c = res.FindById(this.id);
                    // A cloud missing from a loaded DataMgr result hides actions; when no result
                    // is loaded this check is skipped.
                    if (c == null)
                    {
                        return System.Windows.Visibility.Collapsed;
                    }
                }
                var resa = DataMgr.Instance.GetActionResult();
                if (resa == null || resa.result == null || resa.result.Count == 0)
                    return System.Windows.Visibility.Collapsed;
                // Visible only when the action result lists at least one action of kind "Cloud"
                // for this id.
                if (resa.FindActions(this.id, "Cloud").Count > 0)
                    return System.Windows.Visibility.Visible;
                return System.Windows.Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility headerPanelVisibility
        {
            get
            {
                if (String.IsNullOrEmpty(_name))
                    return System.Windows.Visibility.Collapsed;
                else
                    return System.Windows.Visibility.Visible;
            }
        }

        private Boolean _isChecked = false;
        public Boolean isChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("isChecked");
                }
            }
        }

        private String _sortParam2 = String.Empty;
        public String sortParam2
        {
            get
            {
                return _sortParam2;
            }
            set
            {
                if (_sortParam2 != value)
                {
                    _sortParam2 = value;
                    OnPropertyChanged("sortParam2");
                }
            }
        }

        private String _id = String.Empty;
        private String _name = String.Empty;
    }
}
