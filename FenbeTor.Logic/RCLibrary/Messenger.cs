/*
 * Static delegate fields that form an application-wide message hub: one part of the program
 * assigns or combines a handler, another invokes the field to notify it. Invoking a field with no
 * handler throws NullReferenceException, so a caller must check for null first wherever a
 * subscriber may be missing. The delegate types fix each message's arguments: none, one or two
 * strings, a bookmark's four strings and a double, a book to open, or a service name, operation
 * and info dictionary.
 */
using System.Collections.Generic;
using System.Windows;

namespace FenbeTor.Logic.RCLibrary
{
    public class Messenger
    {
        public delegate void VoidDelegate();
        public static VoidDelegate SendUpdateClouds;
        public static VoidDelegate StopAllProcessesOnExit;
        public static VoidDelegate DoLogout;
        public static VoidDelegate BringUpNetworkDialog;
        public static VoidDelegate SendNetworkChanged;
        public static VoidDelegate SendUpdatePages;
        public static VoidDelegate SendUpdateBookmarks;
        public static VoidDelegate SendUpdateAnnotations;
        public static VoidDelegate SendUpdateTags;
        public static VoidDelegate SendUpdateReaderState;
        public static VoidDelegate SendUpdateConfig;
        public static VoidDelegate SendProxyCredentialsChanged;
        public static VoidDelegate SendAppClosing;
        public static VoidDelegate SendReaderPreloadChanged;
        public static VoidDelegate ClosePreloadReaderWnd;
        public static VoidDelegate SendTokensUpdated;

        public delegate void StringDelegate(string s);
        public static StringDelegate SendCancelDownload;
        public static StringDelegate SendUnlockCover;
        public static StringDelegate SendOpenExternalUrl;
        public static StringDelegate SendDebugInfo;
        public delegate void StringDelegate2(string s1, string s2);
        public delegate void DelegateString4Double1(string s1, string s2, double d1, string s3, string s4);
        public static DelegateString4Double1 SendAddBookmarkRC;
        /// <summary>
        /// annotId is optional, so a book can be opened without a target annotation.
        /// </summary>
        public delegate void ReadBookDelegate(string cloudId, string bookId, string annotId = null);
        public static ReadBookDelegate SendReadBook;
        public delegate void ServiceRequestDelegate(string serviceName, string operation, Dictionary<string, object> info);
        /// <summary>
        /// When several handlers are combined, the caller receives only the last handler's
        /// dictionary.
        /// </summary>
        public delegate Dictionary<string, object> ServiceResponseDelegate(string serviceName, string operation);
        public static ServiceRequestDelegate SendServiceRequest;
        public static ServiceRequestDelegate DisplayServiceNotification;
        public static ServiceResponseDelegate SendServiceResponse;
        public static VoidDelegate ReportAllServicesStopped;
    }
}
