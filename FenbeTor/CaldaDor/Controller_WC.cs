/*
 * Routes messages from the embedded web reader to native managers, and pushes native state back to
 * it. OnBridgeMessage matches the message type against fixed names, and for most types builds a
 * dictionary from the message with ReqParser before calling the matching singleton manager. The
 * three delete types pass the raw payload string instead. UpdateReaderInBackground and
 * UpdateContent go the other way: they take state snapshots from CaldaDorMgr and send each one
 * through the bridge's FromNative, in a fixed order.
 */
using CefSharp;
using FenbeTor.Logic.RCLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace CaldaDor
{
    class ControllerWc
    {
        /// <summary>
        /// Compares type with string.Equals, which is ordinal and case-sensitive. A type that
        /// matches no branch is ignored without error, and a null type throws
        /// NullReferenceException before any branch runs.
        /// </summary>
        public static void OnBridgeMessage(string type, Dictionary<object, object> d)
        {
            if (type.Equals("UPDATE_USERPREF_STATE"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                CaldaDorMgr.Instance.OnUpdateUserPrefState(data);

            }
            else if (type.Equals("UPDATE_VIEW_STATE"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                CaldaDorMgr.Instance.OnUpdateViewState(data);

            }
            else if (type.Equals("UPDATE_CONTENT_STATE"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                CaldaDorMgr.Instance.OnUpdateContentState(data);

            }
            else if (type.Equals("FETCH_ALL"))
            {
                PollMgr.Instance.ForceDeltaPolling();
            }
            else if (type.Equals("UPDATE_TAG"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                ActivityMgr.Instance.OnUpdateTagWC(data);
            }
            else if (type.Equals("UPDATE_BOOK"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                CaldaDorMgr.Instance.OnUpdateBook(data);
            }
            else if (type.Equals("UPDATE_CLOUD"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                CaldaDorMgr.Instance.OnUpdateCloud(data);
            }
            else if (type.Equals("CREATE_ANNOTATION"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                AnnotationsHolder.Instance.AddAnnotation(data);
            }
            else if (type.Equals("UPDATE_ANNOTATION"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                AnnotationsHolder.Instance.UpdateAnnotation(data);
            }
            else if (type.Equals("DELETE_ANNOTATION"))
            {
                // The direct index and cast mean a message without a "payload" key throws
                // KeyNotFoundException, and a payload that is not a string throws
                // InvalidCastException.
                string payload = (string)d["payload"];
                AnnotationsHolder.Instance.DeleteAnnotation(payload);
            }
            else if (type.Equals("CREATE_BOOKMARK"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                BookmarkMgr.Instance.AddBookmarkFromRC2(data);
            }
            else if (type.Equals("UPDATE_BOOKMARK"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                BookmarkMgr.Instance.UpdateBookmarkFromRC2(data);
            }
            else if (type.Equals("DELETE_BOOKMARK"))
            {
                string payload = (string)d["payload"];
                BookmarkMgr.Instance.DeleteBookmark(payload);
            }
            else if (type.Equals("CREATE_COMMENT"))
            {
                // Comment creation goes through CaldaDorMgr, while comment update and delete go
                // straight to CommentMgr.
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                CaldaDorMgr.Instance.OnAddComment(data);
            }
            else if (type.Equals("UPDATE_COMMENT"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                CommentMgr.Instance.UpdateCommentWC(data, true);
            }
            else if (type.Equals("DELETE_COMMENT"))
            {
                string payload = (string)d["payload"];
                // The false passed here differs from the true passed to UpdateCommentWC above.
                CommentMgr.Instance.DeleteComment(payload, false);
            }
            else if (type.Equals("CREATE_READSTAT"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                // Each value is unboxed as long and then narrowed to int, so it must arrive boxed
                // as a long; a boxed int throws InvalidCastException. For example, pageStart 12L
                // becomes 12. The narrowing is unchecked by default, so values outside the int
                // range wrap.
                StatisticsMgr.Instance.Add((int)(long)data["pageStart"], (int)(long)data["pageEnd"], null);
            }
            else if (type.Equals("SEND_INFO"))
            {
                Dictionary<string, object> data = new ReqParser().Rc2PayloadToDictionary(d);
                // Formats each entry as "key: value". For {a=1, b="x"}, the joined output is "a:
                // 1" and "b: x" on separate lines. A null value throws on ToString.
                var dataStrings = data.Select((KeyValuePair<string, object> kvp) => kvp.Key + ": " + kvp.Value.ToString());
                string output = String.Join(System.Environment.NewLine, dataStrings);
                // MessageBox.Show blocks the thread that handled the message until the user
                // dismisses the box.
                MessageBox.Show(output);
            }
        }

        /// <summary>
        /// Returns at once and leaves the work to a new thread. The eleven updates go out one after
        /// another, in the order written.
        /// </summary>
        public static void UpdateReaderInBackground(JSInterface.Bridge jsBridge)
        {
            new Thread((ThreadStart)(() =>
            {
                // Marks the thread as background so it does not keep the process alive at
                // shutdown.
                Thread.CurrentThread.IsBackground = true;

                jsBridge.FromNative(CaldaDorMgr.Instance.GetUserPrefStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetReaderStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetUserStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetKnownUsersStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetBookAnnotationsStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetCommentsStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetBookmarksStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetCloudStateUpdate(), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetConfigStateUpdate(), null);
                // Always passes false here, whereas UpdateContent passes its caller's forRcWebApp
                // flag.
                jsBridge.FromNative(CaldaDorMgr.Instance.GetBooksStateUpdate(false), null);
                jsBridge.FromNative(CaldaDorMgr.Instance.GetTagStateUpdate(), null);
            })).Start();
        }

        /// <summary>
        /// Runs on the caller's thread and sends nine updates, starting with the web-app state.
        /// This set differs from the background refresh: it adds web-app and content state and
        /// leaves out reader, annotation, comment and bookmark state.
        /// </summary>
        public static void UpdateContent(JSInterface.Bridge jsBridge, bool forRcWebApp)
        {
            jsBridge.FromNative(CaldaDorMgr.Instance.GetRcWebAppStateUpdate(), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetUserPrefStateUpdate(), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetContentStateUpdate(), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetBooksStateUpdate(forRcWebApp), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetCloudStateUpdate(), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetTagStateUpdate(), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetUserStateUpdate(), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetKnownUsersStateUpdate(), null);
            jsBridge.FromNative(CaldaDorMgr.Instance.GetConfigStateUpdate(), null);
        }

    }
}
