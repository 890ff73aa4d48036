using System;
using System.Windows.Forms;

namespace ColorWatcher
{
    /// <summary>
    /// A Monitor prcoess to track Torvivan bluetoot color reader pin and run colorKing app
    /// </summary>    
    class ProcessIcon : IDisposable
    {

        private NotifyIcon ni;
        private ColorService colorService;

        public ProcessIcon()
        {
            // No Icon or Visible is set here, so nothing appears in the notification area.
            ni = new NotifyIcon();
        }
                
        public void StartMonitor()
        {
            colorService = new ColorService();
            colorService.StartAppWatcher();
        }

        /// <summary>
        /// Only the tray icon is released; the service's static timers are left as they are.
        /// </summary>
        public void Dispose()
        {
            ni.Dispose();
        }
    }
}
