/*
 * A help dialog with four actions picked by radio buttons: advanced setup (the default), starting
 * an external book-list program, clearing the cache with an application restart, or reporting a
 * problem. OK first stores the extended-logging checkbox as a setting and then runs the selected
 * action. The window then closes unless a problem report returned false because its description
 * was empty. Clearing the cache works in two steps: the dialog asks the services to stop, and the
 * handler subscribed in the constructor deletes the cache and restarts the application once the
 * messenger reports that all services have stopped.
 */
using FenbeTor.Logic.RCLibrary;
using System;
using System.Windows;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;
using FenbeTor.Presentation;
using FenbeTor.Views;
using RCLibrary = FenbeTor.Logic.RCLibrary;

namespace DalreNor
{
    public partial class HelpWnd : Window
    {
        /// <summary>
        /// AdvancedSetup has no case in the OK switch, so choosing it only saves the logging
        /// setting.
        /// </summary>
        enum Action
        {
            AdvancedSetup = 0,
            OpenListBooks,
            ClearCache,
            ReportError,
        }
        
        private Action action = Action.AdvancedSetup; //default value

        public HelpWnd()
        {
            InitializeComponent();
            Owner = MainWindow._self;

            RCLibrary.Messenger.ReportAllServicesStopped += OnAllServicesStopped;
            // The subscription is kept after closing when ClearCache was chosen.
            // OnAllServicesStopped must still run after this window is gone, because stopping the
            // services finishes later.
            Closed += (s, e) => { if (action != Action.ClearCache) RCLibrary.Messenger.ReportAllServicesStopped -= OnAllServicesStopped; };
        }

        //-----------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            rb_advancedSetup.IsChecked = true;

            // The stored setting must be the text true or false; bool.Parse throws on null or on
            // any other text.
            cbEnableExtendedLog.IsChecked = bool.Parse(CacheHolder.Instance.GetValue("EnableExtendedLogging")) == true ? true : false;
        }

        //-----------------------------------------------------------------
        private void rb_bookList_Checked(object sender, RoutedEventArgs e)
        {
            // The description box is enabled only for the report action.
            descr.IsEnabled = false;
            action = Action.OpenListBooks;
        }

        //-----------------------------------------------------------------
        private void rb_reportProblem_Checked(object sender, RoutedEventArgs e)
        {
            descr.IsEnabled = true;
            action = Action.ReportError;
        }

        //-----------------------------------------------------------------
        private void rb_ClearCache_Checked(object sender, RoutedEventArgs e)
        {
            descr.IsEnabled = false;
            action = Action.ClearCache;
        }
        
        private void rb_advancedSetup_Checked(object sender, RoutedEventArgs e)
        {
            descr.IsEnabled = false;
            action = Action.AdvancedSetup;
        }

        //-----------------------------------------------------------------
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Stays true for every action except a report that returns false.
            bool result = true;

            string debug = "false";
            if (cbEnableExtendedLog.IsChecked == true)
            {
                debug = "true";
            }

            // Saved before the action runs, so the setting persists even when the report check
            // keeps the window open.
            CacheHolder.Instance.SetValue("EnableExtendedLogging", debug, "Settings");

            switch (action)
            {
                case Action.OpenListBooks:
                    OpenListBooks();
                    break;

                case Action.ClearCache:
                    ClearCacheAndRestart();
                    break;

                case Action.ReportError:
                    result = ReportError();
                    break;
            }
            if (result)
                Close();
        }

        //-----------------------------------------------------------------
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        //-----------------------------------------------------------------
        private void OpenListBooks()
        {
            // The relative file name resolves against the process's current working directory,
            // both for the existence check and for the launch.
            if (System.IO.File.Exists("BookList.exe")) {
                System.Diagnostics.Process.Start("BookList.exe");
            }
            else {
                new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, "Could not find BookList.exe.", FenbeTor.Resources.Resources.STR_OK).ShowDialog();
            }
        }

        //-----------------------------------------------------------------
        private bool ReportError()
        {
            try
            {
                if (String.IsNullOrEmpty(descr.Text))
                {
                    new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, FenbeTor.Resources.Resources.STR_WRITE_PROBLEM, 
                        FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                    return false;
                }

                bool reportViaEmail = false; //different texts on the dialog box
                InfoMsgWindow infoSendNow = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, 
                    FenbeTor.Resources.Resources.STR_Q_SEND_REPORT_NOW, FenbeTor.Resources.Resources.STR_SEND_NOW, 
                    FenbeTor.Resources.Resources.STR_SEND_LATER, FenbeTor.Resources.Resources.STR_CANCEL);

                // When no login has succeeded yet, the three-button dialog is replaced by a
                // two-button one offering only email or cancel.
                if (URLRequest.loginResult.login == null) //we were not yet able to login -> report manually per email
                {
                    infoSendNow = new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ATTENTION, FenbeTor.Resources.Resources.STR_Q_REPORT_EMAIL, 
                        FenbeTor.Resources.Resources.STR_SEND_EMAIL, FenbeTor.Resources.Resources.STR_CANCEL);
                    reportViaEmail = true;
                }

                infoSendNow.ShowDialog();

                // In the three-button dialog, send now returns true and sends automatically,
                // cancel sets thirdSelected and does nothing, and send later falls through to the
                // email branch. In the email dialog, a true result emails and anything else does
                // nothing.
                if (infoSendNow.DialogResult == true && !reportViaEmail) //report automatically
                {
                    bool success = Utility.SendAutomaticErrorReport(descr.Text);
                    if (!success)
                    {
                        // A failed automatic send only shows a message; the method still returns
                        // true and the window closes.
                        new InfoMsgWindow(FenbeTor.Resources.Resources.STR_ERROR, FenbeTor.Resources.Resources.STR_COULDNT_SEND_REPORT, 
                            FenbeTor.Resources.Resources.STR_OK).ShowDialog();
                    }
                    
                }
                else if (infoSendNow.thirdSelected || (reportViaEmail && infoSendNow.DialogResult != true)) //dont send 
                {
                    Console.WriteLine("dont send");
                    //do nothing
                }
                else //report manually per email
                {
                    RCLibrary.Utility.SendManualErrorReport(descr.Text);
                }               
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method still returns true, so the window closes.
                RCLibrary.LogWriter.Instance.WriteToLog("Exception in HelpWnd.ReportError: " + ex.Message);
            }
            return true;
        }

        //-----------------------------------------------------------------
        private void descr_TouchUp(object sender, TouchEventArgs e)
        {
            Utility.ShowTouchKeyboard();
            // Aligns the dialog's top with the main window so the touch keyboard has room below.
            Top = MainWindow._self.Top;
        }

        //-----------------------------------------------------------------
        private void ClearCacheAndRestart()
        {
            ServicesMgr svcMgr = new ServicesMgr();
            // This call only starts the shutdown; the cache deletion and restart happen in
            // OnAllServicesStopped.
            svcMgr.StopAllRunningServices("reportAllServicesStopped");
            ServiceNotificationMgr.Instance.StopService();
        }

        //-----------------------------------------------------------------
        private void OnAllServicesStopped()
        {
            // Invoke runs the block synchronously on the application dispatcher thread, whatever
            // thread raised the event.
            FenbeTorApplication.dispatcher.Invoke((System.Action)(() => {
                ActionPerformer actionPerformer = new ActionPerformer();
                actionPerformer.DeleteCacheFiles(true);

                //restart application
                Process procCurrent = null;
                // Takes the first process in enumeration order that has either name or the current
                // id, so another running process with one of those names can be chosen before the
                // current one.
                foreach (Process proc in Process.GetProcesses()) {
                    if (proc.ProcessName.Equals("EVSATIX eBooks") || proc.ProcessName.Equals("DalreNor") || proc.Id == Process.GetCurrentProcess().Id) {
                        procCurrent = proc;
                        break;
                    }
                }

                if (procCurrent != null) {
                    // When no process matches, the cache is still deleted but no restart happens.
                    Utility.RestartApp(procCurrent);
                }
            }));
           
        }
    }
}
