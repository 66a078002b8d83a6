/*
 * Manages a strip of browser tabs in the Tabs panel. Each tab is a deep copy of the template
 * button tab1 and its grid, and tab_dict maps each copy's name ("tab" plus a number) to its URL.
 * selectedBtnName tracks the current tab. Adding, selecting and closing tabs all restyle the strip
 * and, where navigation is wanted, pass the selected URL to the static SendNavigatedUrl callback.
 * The close and copy buttons inside a copy carry their tab's number, which is how their click
 * handlers find the tab; tab1 stays in Tabs.Children as the collapsed template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static FenbeTor.Logic.RCLibrary.Utility;
using System.Text.RegularExpressions;

namespace DalreNor
{
    public partial class BrowserTabsControl : UserControl
    {
        public delegate void StrDelegate(string url);
        /// <summary>
        /// Static, so one handler is shared by every instance of this control; while it is null,
        /// navigation requests are dropped.
        /// </summary>
        public static StrDelegate SendNavigatedUrl;
        /// <summary>
        /// Keys are tab button names such as "tab3"; the template tab1 never gets an entry.
        /// </summary>
        private Dictionary<string, string> tab_dict = new Dictionary<string, string>();
        private string selectedBtnName = "";
        /// <summary>
        /// Label overrides keyed by URL, checked first by GetLabelName and cleared only by
        /// CloseAllTabs.
        /// </summary>
        private Dictionary<string, string> displayTitleForUrl = new Dictionary<string, string>();

        public BrowserTabsControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            tab1.Visibility = Visibility.Collapsed;
        }

        public string GetSelectedUrl()
        {
            string url = null;
            // Yields null when nothing is selected or the selected name has no entry.
            tab_dict.TryGetValue(selectedBtnName, out url);
            return url;
        }

        public void CloseAllTabs()
        {
            // The template is put back after clearing, since AddTab copies it and the width and
            // close-button rules count it as one of the children.
            Tabs.Children.Clear();
            Tabs.Children.Add(tab1);
            this.tab_dict.Clear();
            this.displayTitleForUrl.Clear();
            selectedBtnName = "";
        }

        public void SetUrlForSelectedTab(string url)
        {
            tab_dict[selectedBtnName] = url;
            SetLabelForButton(selectedBtnName, url);
        }

        public void AddTab(string url, string displayTitle = "", bool autoNavigate = true)
        {
            // Example: with tabs {tab2: a, tab3: b}, adding b again returns here without selecting
            // tab3; with no match, FirstOrDefault gives a default pair whose Key is null.
            if (tab_dict.Where(x => x.Value == url).FirstOrDefault().Key != null)
            {
                //the url is already opened
                return;
            }

            Button newTabBtn = FenbeTor.Logic.RCLibrary.Utility.DeepCopy(tab1) as Button;
            // Starts at the child count plus one and steps past names already in use, e.g.
            // children tab1, tab2, tab4 (three) try tab4, find it taken, and use tab5.
            int n = Tabs.Children.Count + 1;
            while (tab_dict.ContainsKey("tab" + n))
                n++;
            string tabNumber = n.ToString();
            newTabBtn.Name = "tab" + tabNumber;
            // The grid is copied apart from the button and set as its content below. Its close and
            // copy buttons get their handlers here and are renamed with the tab's number, so the
            // click handlers can rebuild the tab name from that suffix.
            Grid childGrid = FenbeTor.Logic.RCLibrary.Utility.DeepCopy(tab1grid) as Grid;
            foreach (var child in childGrid.Children)
            {
                if (child is Button && ((Button)child).Name.Equals("CloseBtn"))
                {
                    var childBtn = (Button)child;
                    childBtn.Click += CloseBtn_Click;
                    childBtn.Name = "CloseBtn" + tabNumber;
                }
                if (child is Button && ((Button)child).Name.Equals("CopyBtn_"))
                {
                    var childBtn = (Button)child;
                    childBtn.Click += CopyBtn_Click;
                    childBtn.Name = "CopyBtn_" + tabNumber;
                }
                if (child is Label)
                {
                    Label label = (Label)child;
                    label.Content = GetLabelName(url);
                    if (!string.IsNullOrEmpty(displayTitle))
                    {
                        // The title is stored by URL, so later relabels of a tab showing this URL
                        // keep the title.
                        displayTitleForUrl[url] = displayTitle;
                        label.Content = displayTitle;
                    }
                }
            }
            newTabBtn.Content = childGrid;
            newTabBtn.Click += tab1_Click;
            newTabBtn.Visibility = Visibility.Visible;
            Tabs.Children.Add(newTabBtn);
            tab_dict.Add(newTabBtn.Name, url);
            AdjustWidth();
            ShowOrHideCloseBtn();

            // A new tab is always selected; autoNavigate false only suppresses the callback.
            selectedBtnName = newTabBtn.Name;
            SetSelectedColor();

            if (SendNavigatedUrl != null && autoNavigate)
            {
                SendNavigatedUrl(GetSelectedUrl());
            }

            //hide the tab1 always
            if (tab1.IsVisible)
            {
                tab1.Visibility = Visibility.Collapsed;
            }
        }

        public void SelectFirstTab()
        {
            // Picks the first visible button; the collapsed template is skipped, so this is the
            // earliest added tab still shown.
            foreach (Button control in Tabs.Children)
            {
                if (control != null && control.IsVisible)
                {
                    selectedBtnName = control.Name;
                    SetSelectedColor();
                    if (SendNavigatedUrl != null)
                        SendNavigatedUrl(GetSelectedUrl());
                    break;
                }
            }
        }

        private void RemoveTab(string tabName)
        {
            //remove tab
            var childUId = Regex.Match(tabName, @"\d+").Value;
            foreach (var control in Tabs.Children)
            {
                if (control is Button)
                {
                    Button tabButton = (Button)control;
                    if (tabButton.Name.Equals("tab" + childUId) && tabButton.IsVisible)
                    {
                        Tabs.Children.Remove(tabButton);
                        this.tab_dict.Remove(tabButton.Name);
                        break;
                    }
                }
            }
            AdjustWidth();
            ShowOrHideCloseBtn();
            // After a close, the first entry of tab_dict becomes selected rather than a
            // neighbouring tab; Dictionary does not promise an enumeration order.
            selectedBtnName = tab_dict.Count > 0 ? tab_dict.First().Key : "";
            SetSelectedColor();
            if (SendNavigatedUrl != null)
                SendNavigatedUrl(GetSelectedUrl());
        }

        private void AdjustWidth()
        {
            foreach (var control in Tabs.Children)
            {
                if (control is Button)
                {
                    Button tab = (Button)control;
                    if (tab.Name.IndexOf("tab") == 0)
                    {
                        var childGrid = FenbeTor.Logic.RCLibrary.Utility.GetDescendantByType(tab, typeof(Grid));

                        if (childGrid != null)
                        {
                            Grid tabGrid = childGrid as Grid;
                            if (tabGrid.IsVisible && Tabs.Children.Count > 1)
                            {
                                // Splits the control's width among the tabs, leaving out the
                                // template's slot. For example, ActualWidth 606 with four children
                                // gives (606 / 3) - 6 = 196 per tab and a 186-wide grid. The
                                // template's grid is not visible, so the template keeps its width.
                                tab.Width = ((this.ActualWidth) / (Tabs.Children.Count - 1)) - 6;
                                    tabGrid.Width = tab.Width - 10;


                            }
                        }
                    }
                }

            }
        }

        private void ShowOrHideCloseBtn()
        {
            foreach (var control in Tabs.Children)
            {
                if (control is Button)
                {
                    Button tab = (Button)control;
                    if (tab.Name.IndexOf("tab") == 0)
                    {
                        foreach (var child in (tab.Content as Grid).Children)
                        {
                            Button childBtn = child as Button;
                            if (childBtn != null && childBtn.Name.IndexOf("Close") == 0)
                            {
                                // Fewer than three children means the template plus at most one
                                // tab, so the last remaining tab cannot be closed.
                                if (Tabs.Children.Count < 3)
                                {
                                    childBtn.Visibility = Visibility.Collapsed;
                                }
                                else
                                {
                                    childBtn.Visibility = Visibility.Visible;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void SetLabelForButton(string btnName, string url)
        {
            // Relabels the named tab through GetLabelName; any exception while walking the
            // children is swallowed and the old label stays.
            try
            {
                foreach (var i in this.Tabs.Children)
                {
                    if (i is System.Windows.Controls.Button)
                    {
                        System.Windows.Controls.Button tab = (System.Windows.Controls.Button)i;
                        if (tab.Name.CompareTo(btnName) == 0)
                        {
                            var visual = FenbeTor.Logic.RCLibrary.Utility.GetDescendantByType(tab, typeof(System.Windows.Controls.Label));
                            if (visual != null)
                            {
                                Label label = visual as Label;
                                label.Content = GetLabelName(url);
                            }
                        }
                    }
                }
            }catch (Exception)
            {

            }
        }

        private void SetSelectedColor()
        {
            foreach (var control in Tabs.Children)
            {
                if (control is Button)
                {
                    Button tab = (Button)control;
                    if (tab.Name.CompareTo(selectedBtnName) == 0)
                    {
                        // The selected tab gets a null background; every other tab gets
                        // WhiteSmoke.
                        tab.Background = null;
                    }
                    else
                    {
                        tab.Background = new SolidColorBrush(Colors.WhiteSmoke);
                    }
                }
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            string url = null;
            Button tabBtn = (Button)sender;
            tab_dict.TryGetValue("tab" + tabBtn.Name.Substring(7), out url);

            // RemoveTab pulls the digits out of the close button's own name. Marking the event
            // handled keeps the click from also reaching the enclosing tab button and selecting
            // it.
            RemoveTab(tabBtn.Name);
            e.Handled = true;
        }
        private void CopyBtn_Click(object sender, RoutedEventArgs e)
        {
            string url = null;
            Button copyBtn = (Button)sender;
            // "CopyBtn_" is eight characters, so Substring(8) leaves the number, e.g. CopyBtn_5
            // maps to tab5.
            string tabName = "tab" + copyBtn.Name.Substring(8);
            tab_dict.TryGetValue(tabName, out url);
            System.Windows.Forms.Clipboard.SetText(url);
            e.Handled = true;
        }

        private void tab1_Click(object sender, RoutedEventArgs e)
        {
            // Any exception during lookup or navigation is swallowed, leaving the selection as it
            // was before the failing step.
            try
            {
                string url = null;
                Button tabButton = (Button)sender;
                tab_dict.TryGetValue("tab" + tabButton.Name.Substring(3), out url);
                // URLs stored with the "searchp:" prefix are sent without it; clicking the already
                // selected tab sends nothing.
                if (url.IndexOf("searchp:") == 0)
                {
                    url = url.Substring(8);
                }
                if (selectedBtnName.Equals(tabButton.Name))
                {
                    //do nothing
                    return;
                }
                selectedBtnName = tabButton.Name;
                SetSelectedColor();

                if (SendNavigatedUrl != null && url != null)
                    SendNavigatedUrl(url);
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Picks a label in order. A stored display title wins, then fixed names when the URL
        /// contains a configured encyclopedia, translate, dictionary or maps URL or starts with
        /// "searchp:". A further fixed host check follows, then video titles from ReqParser, and
        /// finally the URL with underscores removed.
        /// </summary>
        private string GetLabelName(string url)
        {
            FenbeTor.Logic.RCLibrary.ReqParser parser = new FenbeTor.Logic.RCLibrary.ReqParser();

            //display title override
            if (displayTitleForUrl.ContainsKey(url))
                return displayTitleForUrl[url];
            if (url.Contains(FenbeTor.Logic.RCLibrary.DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.EncyclopediaUrl, "", true)))
                return "Encyclopedia";
            if (url.IndexOf("searchp:") == 0)
            {
                return "Search";
            }
            if (url.Contains(FenbeTor.Logic.RCLibrary.DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.TranslateUrl, "", true)))
                return "Translation";
            if (url.Contains(FenbeTor.Logic.RCLibrary.DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.DictionaryUrl, "", true)))
                return "Dictionary";
            if (url.Contains(FenbeTor.Logic.RCLibrary.DataMgr.GetStringForConfigurableParam(FenbeTor.Logic.RCLibrary.ConfigurableParams.MapsUrl, "", true)))
                return "Map";
            if (url.Contains("library-resources.example"))
                return "Library Resources";

            if (parser.IsYouTubeUrl(url))
                return parser.GetYouTubeTitle(url);
            if (parser.IsVimeoUrl(url))
                return parser.GetVimeoTitle(url);
            return url.Replace("_", "");
        }
    }

}
