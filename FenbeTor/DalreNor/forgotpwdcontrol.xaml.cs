/*
 * Completes a password reset for the account in loginStr: it checks the temporary, new and
 * confirmation fields, sends the reset and then a token request with the new password, logs the
 * outcome, and on success collapses itself and calls loginView.PerformLogin. Both loginStr and
 * loginView must be set by the owner before the buttons or touch handler run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using RCLibrary = FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
  /// <summary>
  /// Interaction logic for ForgotPwdControl.xaml
  /// </summary>
  public partial class ForgotPwdControl : UserControl
  {

    public string loginStr;
    public LoginView loginView;

    public ForgotPwdControl()
    {
      this.InitializeComponent();
    }

    private void loginBtn_Click(object sender, RoutedEventArgs e)
    {
      string tmpPwd = tmpPwdField.Password;
      string newPwd = newPwdField.Password;

      // Missing fields stop the handler before any request is sent; the confirmation check that
      // follows is an exact, case-sensitive comparison.
      if (tmpPwd == null || tmpPwd == "" || newPwd == null || newPwd == "")
      {
        (new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_ALL_FIELDS_FILLED, FenbeTor.Resources.Resources.STR_OK, null, null, 
          true)).ShowDialog();
        
        return;
      }

      if (!newPwd.Equals(confirmField.Password))
      {
        (new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_WRONG_CONFIRMATION, FenbeTor.Resources.Resources.STR_OK, null, null, 
          true)).ShowDialog();
        
        return;
      }

      // The requests return their results directly, so the handler blocks until they finish; the
      // wait cursor and the disabled button cover that time and are reset afterwards.
      Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

      loginBtn.IsEnabled = false;
      new RCLibrary.URLRequest().EnableRequests();
      var result = new RCLibrary.URLRequest().ResetPwd(loginStr, tmpPwd, newPwd);

      // Login attempt to open ws for the user
      new RCLibrary.URLRequest().GetToken(loginStr, newPwd, null);

      loginBtn.IsEnabled = true;
      Mouse.OverrideCursor = null; 
      string err;

      string res = "Success";
      string msg = "";
      // On failure the error text is shown, "Failure" and "err=" plus the error are logged, and
      // the control stays open for another try; on success "Success" is logged with an empty
      // message.
      if (!RCLibrary.ReqParser.IsResponceOk(result, out err))
      {
        res = "Failure";
        msg = "err=" + err;

        new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_FAIL_OPERATION + " " + err, FenbeTor.Resources.Resources.STR_OK, null, null, 
          true).ShowDialog();
        
        RCLibrary.ActivityLogMgr.Instance.AddActivity("PasswordChangeWithTempPassword", msg, res, false, null, null);
        return;
      }

      RCLibrary.ActivityLogMgr.Instance.AddActivity("PasswordChangeWithTempPassword", msg, res, false, null, null);

      // The control is hidden before the login starts, so it is gone when PerformLogin runs.
      this.Visibility = Visibility.Collapsed;

      loginView.PerformLogin(loginStr, newPwd);
    }

    private void cancelBtn_Click(object sender, RoutedEventArgs e)
    {
      this.Visibility = Visibility.Collapsed;
    }

    private void tmpPwdField_TouchUp(object sender, TouchEventArgs e)
    {
      RCLibrary.Utility.ShowTouchKeyboard();
      loginView.PutForgotPwdCtrlToTop();
    }
  }
}
