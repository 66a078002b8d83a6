/*
 * Edits a single note. The caller sets comment and canSave before showing the dialog, and
 * Window_Loaded puts comment into the note box and hides Save when saving isn't allowed. OK
 * rejects an empty note with a message, otherwise copies the text back into comment and sets
 * DialogResult to true, which closes the dialog. The touch keyboard opens when the note box is
 * touched and closes on button clicks.
 */
using System;
using System.Windows;
using System.Windows.Input;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;
using DalreNor;

namespace FenbeTor.Views.Dialogs
{
  /// <summary>
  /// Interaction logic for CommentDialog.xaml
  /// </summary>
  public partial class CommentDialog : Window
  {
    /// <summary>
    /// Input and output: read into the box on load and overwritten by OK.
    /// </summary>
    public string comment = "";
    /// <summary>
    /// False hides the Save button.
    /// </summary>
    public bool canSave = true;

    public CommentDialog()
    {
      InitializeComponent();
      this.Owner = MainWindow._self;
      Messenger.DoLogout += DoLogout;
    }
    
    private void OkButtonButtonClick(object sender, RoutedEventArgs e)
    {
      try
      {
        Utility.CloseTouchKeyboard();
        // An empty note shows a message and leaves the dialog open.
        if (string.IsNullOrEmpty(note.Text))
        {
          InfoMsgWindow msgDlg =new DalreNor.InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, FenbeTor.Resources.Resources.STR_ENTER_NOTE, FenbeTor.Resources.Resources.STR_OK);
          msgDlg.ShowDialog();
          return;
        }
        comment = note.Text;
      }
      catch (Exception ex)
      {
        LogWriter.Instance.WriteToLog("Exception in CommentDialog.OkButtonButtonClick - " + ex.Message);
      }

      // Also reached after a caught exception, so the dialog closes as accepted with comment
      // perhaps unchanged.
      DialogResult = true;
    }
    
    private void note_TouchUp(object sender, TouchEventArgs e)
    {
      Utility.ShowTouchKeyboard();
      // prevent moving up ~ screen height
      this.Top = MainWindow._self.Top;
    }
    
    /// <summary>
    /// Only closes the touch keyboard; any other effect of this button comes from its XAML.
    /// </summary>
    private void Button_Click(object sender, RoutedEventArgs e)
    {
      Utility.CloseTouchKeyboard();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      note.Text = comment;
      if (!canSave)
        SaveBtn.Visibility = System.Windows.Visibility.Collapsed;
      }
      
    private void DoLogout()
    {
      try
      {
        FenbeTorApplication.dispatcher.Invoke(new Action(() =>
        {
          this.Close();
        }));
      }
      catch (System.Exception)
      {

      }
    }
  }
}
