using System;
using System.Windows.Forms;
using ZennoRix.Tools;

namespace UpdateCheck {
    /// <summary>
    /// Does the caller's part of the update jobs: asks whether an update is due and runs the window
    /// </summary>
    public static class Program {
        /// <param name="args">the stored reminder time, in seconds since 1970 (0: none yet)</param>
        public static void Main(string[] args) {
            UpdReleaseManager manager = new UpdReleaseManager(typeof(Program).Assembly);
            UpdateForm.OnMachCloseRequest += (o, e) => Console.WriteLine("Close request: the caller would close now.");

            int nextReminder = manager.UpdReleaseNeeded(DateTime.Now, args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine("Next reminder: " + nextReminder);

            if (manager.GetUpdForm.Visible) {
                Application.Run(manager.GetUpdForm);
            }
        }
    }
}
