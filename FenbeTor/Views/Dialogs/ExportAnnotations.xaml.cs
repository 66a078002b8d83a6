/*
 * Dialog that exports the signed-in user's annotations to a UTF-8 text file. On load it asks
 * AnnotationsHolder for the ids filtered to this user, fetches those annotations, keeps those the
 * user wrote, and shows how many there are. Export asks for a file name, writes one block per
 * annotation and closes the dialog after a success message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using FenbeTor.Logic.RCLibrary;
using DalreNor;
using Res = FenbeTor.Resources.Resources;

namespace FenbeTor.Views.Dialogs
{
    /// <summary>
    /// Writes the user's own annotations (book, date, page, selected text, note) to a text file.
    /// </summary>
    public partial class ExportAnnotations : Window
    {
        private List<RCAnnotation> annotations = new List<RCAnnotation>();

        public ExportAnnotations()
        {
            InitializeComponent();
            Owner = MainWindow._self;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            cancelBtn.Content = Res.STR_CANCEL;
            List<string> ids = AnnotationsHolder.Instance.GetFilteredAnnotations(null,
                new List<string>() { URLRequest.loginResult.GetUserId() }, null, true);
            // Filtering on author again keeps the export to notes the user wrote.
            annotations = AnnotationsHolder.Instance.GetAnnotationsByIds(ids).FindAll(a => a.author.Equals(URLRequest.loginResult.GetUserId()));
            countText.Text = annotations.Count + " " + Res.STR_ACTIVITY;
            // With nothing to write, Export stays disabled.
            exportBtn.IsEnabled = annotations.Count > 0;
        }

        private void exportBtn_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.FileName = "annotations.txt";
            dlg.Filter = "Text Files (*.txt)|*.txt";
            if (dlg.ShowDialog(this) != true)
                return;

            StringBuilder sb = new StringBuilder();
            foreach (RCAnnotation a in annotations)
            {
                // Each block is a line of title, date and page joined by tabs, then the quoted
                // selected text and the note text when present, then a blank line. A highlight
                // with no note gives three lines.
                sb.AppendLine(CloudsHolder.Instance.GetBookTitle(a.book) + "\t" + a.GetFriendlyDate() + "\t" + a.GetPageLocation());
                if (!string.IsNullOrEmpty(a.selectedText))
                    sb.AppendLine("\"" + a.selectedText + "\"");
                if (!string.IsNullOrEmpty(a.text))
                    sb.AppendLine(a.text);
                sb.AppendLine();
            }
            try
            {
                // A write error shows its message and keeps the dialog open, so another path can
                // be tried.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                new InfoMsgWindow(Res.STR_ERROR, ex.Message, Res.STR_OK).ShowDialog();
                return;
            }
            new InfoMsgWindow(Res.STR_SUCCESS, dlg.FileName, Res.STR_OK).ShowDialog();
            Close();
        }
    }
}
