using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenbeTor.Logic.RCLibrary;
using FenbeTor.Presentation;

namespace FenbeTor.Views.Dialogs
{
  /// <summary>
  /// Interaction logic for TestingPlaygroundWnd.xaml
  /// This window is intentionally left in the production build so that it may be used by testers to
  /// individually test various pieces of RCLibrary functionality
  /// </summary>
  public partial class TestingPlaygroundWnd : Window
  {
    public TestingPlaygroundWnd()
    {
      InitializeComponent();

      Messenger.SendUpdateTags += OnUpdateTags;
      Messenger.SendDebugInfo += OnDebugInfo;
    }

    /// <summary>
    /// Output is appended through the dispatcher because outputBox may only be touched on the UI
    /// thread.
    /// </summary>
    void OnDebugInfo(string s)
    {
      FenbeTorApplication.dispatcher.Invoke(new Action(() =>
      {
        outputBox.Text += "\n--- ON DEBUG INFO ---\n";
        outputBox.Text += s + "\n";
      }));
    }

    /// <summary>
    /// One shared instance, so every call draws from the same sequence.
    /// </summary>
    private static Random random = new Random();  // random number generator to use for creating a random tag name
    /// <summary>
    /// Picks each character from 36 symbols (A–Z, 0–9); RandomString(9) gives e.g. "K3Z9Q0B1M".
    /// </summary>
    public static string RandomString(int length)
    {
      return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
        .Select(s => s[random.Next(s.Length)]).ToArray());
    }

    private void createTag_Click(object sender, RoutedEventArgs e)
    {
      RCTag tag = new RCTag();
      tag.id = RandomString(9);
      tag.name = tagName.Text;
      tag.type = "";
      tag.version = "2";
      tag.bookIds = new List<string>();
      // Create, update, delete and list all use this same book id, so a created tag shows up in
      // the others.
      tag.bookIds.Add("588156f4ed505f276fc9a00f");

      ActivityMgr.Instance.AddTag(tag);
    }

    private void updateTag_Click(object sender, RoutedEventArgs e)
    {
      // retrieve 1st tag object for specific book
      List<RCTag> tags = ActivityMgr.Instance.GetTagsForBook("588156f4ed505f276fc9a00f");
      // Null or empty results do nothing; only the first tag returned for the book is changed.
      if (tags != null && tags.Count > 0)
      {
        RCTag tag = tags[0];
        tag.name = tagName.Text;
        ActivityMgr.Instance.UpdateTag(tag);
      }
    }

    private void deleteTag_Click(object sender, RoutedEventArgs e)
    {
      // retrieve 1st tag object for specific book
      List<RCTag> tags = ActivityMgr.Instance.GetTagsForBook("588156f4ed505f276fc9a00f");
      if (tags != null && tags.Count > 0)
      {
        RCTag tag = tags[0];
        ActivityMgr.Instance.DeleteTag(tag.id);
      }
    }

    private void refresh_Click(object sender, RoutedEventArgs e)
    {
      // to test out effect of any change just made can force a delta update and see change in GetTagsForBook at UpdateTags callback
      PollMgr.Instance.ForceDeltaPolling();
    }

    private void allTags_Click(object sender, RoutedEventArgs e)
    {
      // Lists the current tags straight away, without waiting for a poll.
      OnUpdateTags();
    }

    private void OnUpdateTags()
    {
      FenbeTorApplication.dispatcher.Invoke(new Action(() =>
      {
        outputBox.Text += "\n--- ON UPDATE ---\n";
        List<RCTag> tags = ActivityMgr.Instance.GetTagsForBook("588156f4ed505f276fc9a00f");
        // A null list prints only the header.
        if (tags != null)

          foreach (RCTag tag in tags)
          {
            outputBox.Text += tag.name + "\n";
          }
      }));
    }

    private void clear_Click(object sender, RoutedEventArgs e)
    {
      outputBox.Text = "";
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // Unsubscribing means Messenger no longer calls into this window after it closes.
      Messenger.SendUpdateTags -= OnUpdateTags;
      Messenger.SendDebugInfo -= OnDebugInfo;
    }
  }
}
