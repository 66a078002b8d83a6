/*
 * Temporary owned window that hosts a WebReaderView while the reader preloads. Loading the window
 * sets the shared preloading flag, announces the change and shows the view. When Messenger raises
 * ClosePreloadReaderWnd, the window clears the flag, announces the change again, detaches the view
 * and closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace CaldaDor
{
    /// <summary>
    /// PreloadReaderWnd.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PreloadReaderWnd : Window
    {
        /// <summary>
        /// Used by OnClosePreloadWnd so that its work runs through Dispatcher.Invoke, which blocks
        /// whoever raised the event until the close is done.
        /// </summary>
        System.Windows.Threading.Dispatcher dispatcher;
        WebReaderView webReaderView;
        public PreloadReaderWnd(System.Windows.Threading.Dispatcher dispatcher, Window owner, WebReaderView webReaderView)
        {
            InitializeComponent();
            this.dispatcher = dispatcher;
            this.Owner = owner;
            this.webReaderView = webReaderView;
            // Subscribes to a static event, so the event keeps a reference to this window.
            FenbeTor.Logic.RCLibrary.Messenger.ClosePreloadReaderWnd += OnClosePreloadWnd;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FenbeTor.Logic.RCLibrary.StateWatcher.isReaderPreloading = true;
            FenbeTor.Logic.RCLibrary.Messenger.SendReaderPreloadChanged?.Invoke();
            // The view is attached only after the flag is set and the change is announced.
            this.Content = webReaderView;
        }
        private void OnClosePreloadWnd()
        {
            dispatcher.Invoke(() =>
            {
                FenbeTor.Logic.RCLibrary.StateWatcher.isReaderPreloading = false;
                FenbeTor.Logic.RCLibrary.Messenger.SendReaderPreloadChanged?.Invoke();
                // Detaches the view from this window before the window closes.
                this.Content = null;
                this.Close();
            });
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
