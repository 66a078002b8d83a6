using System;
using System.Collections.Generic;
using System.Windows.Threading;
using CefSharp;
using CefSharp.WinForms;

namespace CaldaDor.JSInterface
{
    /// <summary>
    /// Message sent by the web component: base64 of the UTF-8 JSON {"type": ..., "payload": ...}.
    /// </summary>
    public class MessageReceivedArgs : EventArgs
    {
        public MessageReceivedArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Object bound in the page as window.RC_NATIVE_BRIDGE; the page sends its messages with RC_NATIVE_BRIDGE.toNative(base64).
    /// </summary>
    public class NativeBridgeObject
    {
        private readonly Bridge bridge;

        internal NativeBridgeObject(Bridge bridge)
        {
            this.bridge = bridge;
        }

        public void ToNative(string message)
        {
            bridge.OnToNative(message);
        }
    }

    /// <summary>
    /// Both directions between the program and the web component hosted in the browser:
    /// native -> page: FromNative runs the window.RC_API_BRIDGE.fromNative(...) scripts, kept back while the page loads;
    /// page -> native: MessageRecieved, raised on the thread that created the bridge.
    /// </summary>
    public class Bridge
    {
        public const string NativeObjectName = "RC_NATIVE_BRIDGE";

        public event EventHandler<MessageReceivedArgs> MessageRecieved;

        private ChromiumWebBrowser browser;
        private Dispatcher dispatcher;
        /// <summary>
        /// The lock makes the loaded check and the queue append atomic against the flush in
        /// browser_LoadingStateChanged. Without it, a script could be queued just after the flush
        /// and sit there until the next load finishes.
        /// </summary>
        private object syncRoot = new Object();
        private bool isPageLoaded = false;
        private List<KeyValuePair<string, Action>> pendingScripts = new List<KeyValuePair<string, Action>>();

        public Bridge(ChromiumWebBrowser browser)
        {
            this.browser = browser;
            // Captures the dispatcher of the calling thread, so the bridge must be created on the
            // UI thread whose handlers should receive MessageRecieved.
            dispatcher = Dispatcher.CurrentDispatcher;
            browser.JavascriptObjectRepository.Register(NativeObjectName, new NativeBridgeObject(this), true, BindingOptions.DefaultBinder);
            browser.LoadingStateChanged += browser_LoadingStateChanged;
        }

        public void FromNative(string script, Action callback = null)
        {
            lock (syncRoot)
            {
                if (!isPageLoaded)
                {
                    pendingScripts.Add(new KeyValuePair<string, Action>(script, callback));
                    return;
                }
                browser.ExecuteScriptAsync(script);
            }
            // The callback runs once the script is handed to the browser, not once the script has
            // finished. It is called outside the lock.
            if (callback != null)
                callback();
        }

        internal void OnToNative(string message)
        {
            // BeginInvoke returns at once, so the page's call does not wait for the handlers. The
            // null check runs on the dispatcher thread, so handlers subscribed before dispatch
            // still see the message.
            dispatcher.BeginInvoke(new Action(() =>
            {
                if (MessageRecieved != null)
                    MessageRecieved(this, new MessageReceivedArgs(message));
            }));
        }

        private void browser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            List<KeyValuePair<string, Action>> scripts;
            lock (syncRoot)
            {
                // Every new navigation sets the flag back to false, so later FromNative calls
                // queue again until that load completes.
                isPageLoaded = !e.IsLoading;
                if (!isPageLoaded)
                    return;
                // The queue is swapped for a new list under the lock, so each script runs once and
                // in call order. Callbacks run after the lock is released.
                scripts = pendingScripts;
                pendingScripts = new List<KeyValuePair<string, Action>>();
                foreach (KeyValuePair<string, Action> s in scripts)
                    browser.ExecuteScriptAsync(s.Key);
            }
            foreach (KeyValuePair<string, Action> s in scripts)
            {
                if (s.Value != null)
                    s.Value();
            }
        }
    }
}
