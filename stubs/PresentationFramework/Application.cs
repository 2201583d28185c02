// Stand-in for the host part of WPF's Application, for running FollowerCore under Mono, which has no WPF.
// Not WPF: no dispatcher, no windows; only what FollowerLog and its host use.
using System;

namespace System.Windows
{
    /// <summary>
    /// Handler of the application's Exit event
    /// </summary>
    public delegate void ExitEventHandler(object sender, ExitEventArgs e);

    /// <summary>
    /// Arguments of the application's Exit event
    /// </summary>
    public class ExitEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The host application: the last one made is Current, Shutdown() raises Exit
    /// </summary>
    public class Application
    {
        public Application()
        {
            // A second instance replaces Current; WPF throws instead.
            Current = this;
        }

        public static Application Current { get; private set; }

        public event ExitEventHandler Exit;

        public void Shutdown()
        {
            if (Exit != null)
            {
                Exit(this, new ExitEventArgs());
            }
        }
    }
}
