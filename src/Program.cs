using System;
using System.Windows.Forms;
using System.Threading;

namespace ColorWatcher
{
    /// <summary>
    /// Provide wraper for colorService which listen color reader pen connection status 
    /// and push to colorKing app the reqired informtion
    /// </summary>    

    static class Program
    {
        /// <summary>
        /// Static so the named mutex stays referenced, and held, for the whole process lifetime.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(true);

            
            bool mutexCreated;
            // Owned from creation. createdNew is false when another instance already holds the
            // name, and Main then returns without starting.
            _mutex = new System.Threading.Mutex(initiallyOwned: true, name: "ColorWatcher", createdNew: out mutexCreated);

            //Initialize a single instance of the colorService
            if (mutexCreated)
            {
                using (var processIcon = new ProcessIcon())
                {
                    processIcon.StartMonitor();
                    // A message loop with no form keeps the process alive while the timers do the
                    // work.
                    Application.Run();
                }
            }            
        }
    }
}
