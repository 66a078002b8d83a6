/*
 * Keeps a static map from book id to the process id of a CefSharp browser subprocess. It fills the
 * map when a JavaScript context is created for a browser whose Tag holds the book id. A process id
 * is recorded for one book at most, and 0 means no process is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CefSharp;
using CefSharp.WinForms;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Microsoft.VisualBasic;
namespace DalreNor
{
    public class RenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        private static Dictionary<string, int> cefProc = new Dictionary<string, int>();

        public static int GetPidByBookId(string bookId)
        {
            int pid = 0;
            // TryGetValue sets pid to 0 when the id is absent, which is the "unknown" value
            // callers see.
            cefProc.TryGetValue(bookId, out pid);

            return pid;
        }

        public static void RemoveRecord(string bookId)
        {
            cefProc.Remove(bookId);
            PrintDebug();
        }

        public static void AddRecord(string bookId, int pid)
        {
            // A pid already assigned to any book is never reassigned, so one subprocess is never
            // recorded for two books.
            if ((cefProc != null) && cefProc.Values.Contains(pid))
                return;

            // New ids are added, and an id already present gets the new pid.
            if ((cefProc != null) && !cefProc.Keys.Contains(bookId))
            {
                cefProc.Add(bookId, pid);
            }

            if ((cefProc != null) && cefProc.Keys.Contains(bookId))
            {
                cefProc[bookId] = pid;
            }
            PrintDebug();
        }

        private static void PrintDebug()
        {
        }

        public void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
                ChromiumWebBrowser control = browserControl as ChromiumWebBrowser;
                // The candidates are running processes with this name whose ids are not yet in the
                // map.
                Process[] newProcesses = Process.GetProcessesByName("CefSharp.BrowserSubprocess").Where(p => !cefProc.Values.Contains(p.Id)).ToArray();

                // a book gets its subprocess once, and only when one alone is new: of several, any could be another book's or a helper
                if (newProcesses.Length != 1 || GetPidByBookId(control.Tag as string) != 0)
                    return;

                foreach (Process p in newProcesses)
                {
                    AddRecord(control.Tag as string, p.Id);
                }
        }

        public void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
        {
        }

        public void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException exception)
        {
        }
    }
}
