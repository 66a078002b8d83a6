/*
 * Implements IDialogs for one parent window. Before a splash screen is shown or a URL request is
 * handled, it closes every window the parent owns. URLs open either through the shell or, when the
 * shell is not tried or fails, in the application's own browser view. OpenUrlInternal first tries
 * the system's default handler and retries once with iexplore.exe when the shell reports a Win32
 * error. A static table maps MessageDialogs values to text, title, buttons and icon; all but one
 * entry take their text from Localizer when the type is initialized.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using FenbeTor.Localization;
using FenbeTor.Presentation;
using FenbeTor.Presentation.Interfaces;

namespace FenbeTor.Views.Dialogs
{
    /// <summary>
    /// Holds the parent window, whose owned windows get closed and whose handle parents shell error
    /// dialogs, and the application used for the in-app browser fallback.
    /// </summary>
    internal class Dialogs : IDialogs
    {
        private readonly Window parent;
        private readonly FenbeTorApplication application;

        internal Dialogs(Window parent, FenbeTorApplication application)
        {
            this.parent = parent;
            this.application = application;
        }

        public bool GetUrlRequestedDialog(string url)
        {
            // Returns true after closing the owned dialogs; the url itself is not inspected.
            this.CloseAllDialogs();
            return true;
        }

        public void OpenUrl(string url, bool tryOpenInExternal)
        {
            this.CloseAllDialogs();
            // With tryOpenInExternal false the shell is skipped. With true, the in-app browser
            // view is used only if OpenUrlInternal reports failure. The URL is passed to the view
            // under the key "url".
            if (!tryOpenInExternal || !this.OpenUrlInternal(url, true))
            {
                this.application.GotoWebBrowserView(new Dictionary<string, string> { { "url", url } });
            }
        }

        public void ShowSplash(int duration = 0)
        {
            // Child windows are closed first so the splash does not appear under or among them.
            this.CloseAllDialogs();
            Splasher.ShowSplash(duration);
        }

        public void CloseSplash()
        {
            Splasher.CloseSplash();
        }

        public bool AskForAccountJoining()
        {
            // Always declines.
            return false;
        }

        
        public void CloseAllDialogs()
        {
            // Every window owned by the parent is closed, whatever its type.
            foreach (Window window in this.parent.OwnedWindows)
            {
                window.Close();
            }
        }

        private void PrepareWindow(Window window, bool r2lSupport = true)
        {
            // Owner is set only after the parent has loaded, because WPF rejects an owner window
            // that has not yet been shown.
            if (this.parent.IsLoaded)
            {
                window.Owner = this.parent;
            }

            // Right-to-left layout is used only when r2lSupport is true and the current UI culture
            // reads right to left; otherwise the layout is left-to-right.
            window.FlowDirection = r2lSupport && CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight;
        }

        private bool OpenUrlInternal(string url, bool useDefault)
        {
            bool isOpened = false;
            // ErrorDialog with the parent's handle lets the shell show its own error box over this
            // window when it cannot start the target. UseShellExecute lets a bare URL resolve to
            // the default handler.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                ErrorDialog = true,
                ErrorDialogParentHandle = new WindowInteropHelper(this.parent).Handle,
                UseShellExecute = true
            };

            if (useDefault)
            {
                processStartInfo.FileName = url;
            }
            else
            {
                // Fallback attempt: launches iexplore.exe with the URL as its argument.
                processStartInfo.FileName = "iexplore.exe";
                processStartInfo.Arguments = url;
            }

            try
            {
                Process.Start(processStartInfo);
                isOpened = true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Only the default attempt retries, so recursion goes at most one level deep. A
                // failed iexplore attempt, or a FileNotFoundException from either attempt, returns
                // false.
                if (useDefault)
                {
                    isOpened = this.OpenUrlInternal(url, false);
                }
            }
            catch (FileNotFoundException)
            {
            }

            // True only if Process.Start returned without throwing in one of the attempts.
            return isOpened;
        }

        /// <summary>
        /// A structure that represents MessageBox data.
        /// </summary>
        private struct DialogData
        {
            /// <summary>
            /// Gets the message of the message box.
            /// </summary>
            public string Message { get; internal set; }

            /// <summary>
            /// Gets the title of the message box.
            /// </summary>
            public string Title { get; internal set; }

            /// <summary>
            /// Gets the buttons of the message box.
            /// </summary>
            public MessageBoxButton Buttons { get; internal set; }

            /// <summary>
            /// Gets the icon of the message box.
            /// </summary>
            public MessageBoxImage Image { get; internal set; }
        }

        /// <summary>
        /// A list of all message dialogs with it's configuration.
        /// </summary>
        private static readonly IDictionary<MessageDialogs, DialogData> messageDialogData = new Dictionary<MessageDialogs, DialogData>
        {
            {
                MessageDialogs.PasswordFailed, new DialogData
                {
                    Message = Localizer.GetTranslation("wrong_password"),
                    Title = Localizer.GetTranslation("app_name"),
                    Buttons = MessageBoxButton.OK,
                    Image = MessageBoxImage.Stop
                }
            },
            {
                MessageDialogs.BookTypeWrong, new DialogData
                {
                    Message = Localizer.GetTranslation("ADEPT_DOCUMENT_TYPE_UNKNOWN"),
                    Title = Localizer.GetTranslation("app_name"),
                    Buttons = MessageBoxButton.OK,
                    Image = MessageBoxImage.Stop
                }
            },
            {
                MessageDialogs.AskBookOpen, new DialogData
                {
                    Message = Localizer.GetTranslation("book_add_query"),
                    Title = Localizer.GetTranslation("app_name"),
                    Buttons = MessageBoxButton.YesNo,
                    Image = MessageBoxImage.Question
                }
            },
            {
                MessageDialogs.NeedActivation, new DialogData
                {
                    Message = "You are required to Activate your account on this device before you can download and read your eBooks.\nWould you like to do that now?",
                    Title = "Activation",
                    Buttons = MessageBoxButton.YesNo,
                    Image = MessageBoxImage.Exclamation
                }
            },
            {
                MessageDialogs.InternetProblem, new DialogData
                {
                    Message = Localizer.GetTranslation("INTERNET_ERROR"),
                    Title = Localizer.GetTranslation("app_name"),
                    Buttons = MessageBoxButton.OK,
                    Image = MessageBoxImage.Stop
                }
            }
        };
    }
}
