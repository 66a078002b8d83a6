/*
 * Options panel that loads and saves display settings held in CacheHolder: the positions of three
 * library sections, tile size, language, hiding empty clouds and reopening the last book. Values
 * are stored as English keywords and shown as localized resource strings, so FromEnglish runs on
 * load and ToEnglish on save. Any value outside the known set passes through both unchanged.
 * Loading also records the language, so a later save can tell whether it changed and show a
 * restart notice. After saving, a success notice appears and SendUpdateClouds subscribers are told
 * to refresh.
 */
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Resources;
using DalreNor;

namespace FenbeTor.Views.Dialogs.Options
{
    /// <summary>
    /// Interaction logic for OptMisc.xaml
    /// </summary>
    public partial class OptMisc : UserControl
    {
        /// <summary>
        /// The language as last loaded or saved, compared with the combo box on save to decide on
        /// the restart notice; null until the control has loaded.
        /// </summary>
        private string lang = null;

        public OptMisc()
        {
            InitializeComponent();        
        }

        private void saveBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both on-top flags are cleared on every save, before the three positions are written.
            CacheHolder.Instance.SetMyPurchasesOnTop(false);
            CacheHolder.Instance.SetMyIntLoginOnTop(false);

            CacheHolder.Instance.SetMyPurchasesPosition(ToEnglish(cb_mpPos.Text));
            CacheHolder.Instance.SetMyIntLoginPosition(ToEnglish(cb_milPos.Text));
            CacheHolder.Instance.SetLocalBooksPosition(ToEnglish(cb_locPos.Text));

            CacheHolder.Instance.SetTilesSize(ToEnglish(cb_tileSize.Text));

            // Language is stored exactly as displayed, without going through ToEnglish.
            CacheHolder.Instance.SetLanguage(cbLang.Text);

            // Example: a language loaded as A and saved as B shows the restart notice once and
            // sets lang to B, so saving again without a change shows none.
            if (!cbLang.Text.Equals(lang))
            {
                new InfoMsgWindow(FenbeTor.Resources.Resources.STR_INFO, FenbeTor.Resources.Resources.STR_RESTART_APP, FenbeTor.Resources.Resources.STR_OK, null, null, true).ShowDialog();
                lang = cbLang.Text;
            }


            // Yes/No settings become booleans by comparing the shown text with the localized Yes
            // string, so any other text, including empty, saves false.
            CacheHolder.Instance.SetHideEmptyClouds(cb_hideEmpty.Text.Equals(FenbeTor.Resources.Resources.STR_YES));
            CacheHolder.Instance.SetLoadLastBook(cb_openLastBook.Text.Equals(FenbeTor.Resources.Resources.STR_YES));

            new InfoMsgWindow(FenbeTor.Resources.Resources.STR_SUCCESS, FenbeTor.Resources.Resources.STR_CHANGES_SAVED, FenbeTor.Resources.Resources.STR_OK, null, null, true).ShowDialog();

            // The refresh is raised only when the delegate has subscribers; a null delegate means
            // nobody is listening.
            if (Messenger.SendUpdateClouds != null)
            {
                Messenger.SendUpdateClouds();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            string mp = CacheHolder.Instance.GetMyPurchasesPosition();
            string mil = CacheHolder.Instance.GetMyIntLoginPosition();
            string l = CacheHolder.Instance.GetLocalBooksPosition();
            string s = CacheHolder.Instance.GetTilesSize();

            cb_mpPos.Text = FromEnglish(mp);
            cb_milPos.Text = FromEnglish(mil);
            cb_locPos.Text = FromEnglish(l);
            cb_tileSize.Text = FromEnglish(s);
            // Booleans pass through FromEnglish("Yes") or FromEnglish("No"), which gives STR_YES
            // or STR_NO, the same strings saveBtn_Click compares against.
            cb_hideEmpty.Text = CacheHolder.Instance.GetHideEmptyClouds() ? FromEnglish("Yes") : FromEnglish("No");
            cb_openLastBook.Text = CacheHolder.Instance.GetLoadLastBook() ? FromEnglish("Yes") : FromEnglish("No");
            // The loaded language is also stored in lang as the baseline for the change check on
            // save.
            cbLang.Text = lang = CacheHolder.Instance.GetLanguage();
        }

        /// <summary>
        /// Maps stored English keywords to the current UI language's resource strings, e.g. "Top"
        /// becomes STR_TOP. Unknown input, including null, is returned as is.
        /// </summary>
        private string FromEnglish(string s)
        {
            if ("Normal".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_NORMAL;
            }
            else if ("Top".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_TOP;
            }
            else if ("Bottom".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_BOTTOM;
            }
            else if ("Hide".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_HIDE;
            }
            else if ("Yes".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_YES;
            }
            else if ("No".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_NO;
            }
            else if ("Small".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_SMALL;
            }
            else if ("Medium".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_MEDIUM;
            }
            else if ("Large".Equals(s))
            {
                return FenbeTor.Resources.Resources.STR_LARGE;
            }

            return s;
        }

        /// <summary>
        /// Reverse of FromEnglish, checked in the same order, so if two resource strings were equal
        /// the earlier keyword would win. Unmatched text, including null, is returned unchanged and
        /// saved as shown.
        /// </summary>
        private string ToEnglish(string s)
        {
            if (FenbeTor.Resources.Resources.STR_NORMAL.Equals(s))
            {
                return "Normal";
            }
            else if (FenbeTor.Resources.Resources.STR_TOP.Equals(s))
            {
                return "Top";
            }
            else if (FenbeTor.Resources.Resources.STR_BOTTOM.Equals(s))
            {
                return "Bottom";
            }
            else if (FenbeTor.Resources.Resources.STR_HIDE.Equals(s))
            {
                return "Hide";
            }
            else if (FenbeTor.Resources.Resources.STR_YES.Equals(s))
            {
                return "Yes";
            }
            else if (FenbeTor.Resources.Resources.STR_NO.Equals(s))
            {
                return "No";
            }
            else if (FenbeTor.Resources.Resources.STR_SMALL.Equals(s))
            {
                return "Small";
            }
            else if (FenbeTor.Resources.Resources.STR_MEDIUM.Equals(s))
            {
                return "Medium";
            }
            else if (FenbeTor.Resources.Resources.STR_LARGE.Equals(s))
            {
                return "Large";
            }

            return s;
        }
    }
}
