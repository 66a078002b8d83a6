/*
 * Holds one splash window, assigned through Splash, and shows or closes it. A positive duration
 * passed to ShowSplash, in milliseconds, starts a dispatcher timer that closes the splash once.
 */
namespace FenbeTor.Views
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Shows the splash window while the application starts.
    /// </summary>
    public static class Splasher
    {
        private static Window splash;

        public static Window Splash
        {
            get { return splash; }
            set { splash = value; }
        }

        public static void ShowSplash(int duration = 0)
        {
            // Nothing happens until Splash has been set.
            if (splash == null)
            {
                return;
            }

            splash.Show();
            EventPump.DoEvents();

            if (duration > 0)
            {
                DispatcherTimer timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(duration);
                // Stopping the timer makes it fire once; CloseSplash returns early if the splash
                // is already closed.
                timer.Tick += (s, e) => { timer.Stop(); CloseSplash(); };
                timer.Start();
            }
        }

        public static void CloseSplash()
        {
            if (splash == null)
            {
                return;
            }

            splash.Close();
            // Clearing the field makes later calls do nothing until a new window is assigned to
            // Splash.
            splash = null;
        }
    }
}
