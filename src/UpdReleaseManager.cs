using System;
using System.Windows.Forms;
using System.Threading;
using SecureResources;

namespace ZennoRix.Tools {
    /// <summary>
    /// Class permits to control the release of updates
    /// </summary>
    public class UpdReleaseManager {
        private DateTime releaseDate;
        private DateTime nextReminder;
        private TimeSpan postponeDelay;
        private int bypassCode;
        private UpdateForm updForm;

        /// <summary>
        /// Form Update
        /// </summary>
        public UpdateForm GetUpdForm {
            get { return updForm; }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="calling_ass">calling assembly where update can be searched</param>
        public UpdReleaseManager(System.Reflection.Assembly calling_ass) {
            releaseDate = new DateTime(2017, 1, 12);
            bypassCode = 606224633;
            postponeDelay = new TimeSpan(3, 0, 0, 0);
            nextReminder = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            updForm = new UpdateForm(calling_ass);
        }

        /// <summary>
        /// the main controller of releases
        /// </summary>
        /// <param name="a_currDT">current date and time</param>
        /// <param name="remTime">stored reminder time, in seconds since 1970</param>
        /// <returns>the next reminder time, in seconds since 1970</returns>
        public int UpdReleaseNeeded(DateTime a_currDT, int remTime) {
            // A stored value equal to bypassCode is returned unchanged, so this caller is never
            // prompted again.
            if (remTime == bypassCode) {
                return remTime;
            }

            if (a_currDT >= releaseDate) {
                if (remTime > 0) {
                    // The stored reminder is in seconds since the Unix epoch.
                    nextReminder = new DateTime(1970, 1, 1, 0, 0, 0, 0).AddSeconds(remTime);
                    // A stored reminder more than postponeDelay (3 days) past the current clock is
                    // discarded and treated as due now. The check uses DateTime.Now, not a_currDT.
                    if (nextReminder > DateTime.Now.Add(postponeDelay)) {
                        nextReminder = a_currDT;
                    }
                } else {
                    // Zero or negative stored value means no reminder yet, so prompt immediately.
                    nextReminder = a_currDT;
                }

                if (a_currDT >= nextReminder) {
                    if (MessageBox.Show(updForm.GetRM.GetString(GetStringById(24),
                                        Thread.CurrentThread.CurrentCulture),
                                        updForm.GetRM.GetString(GetStringById(66),
                                        Thread.CurrentThread.CurrentCulture),
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation)
                        == DialogResult.Yes) {
                        // After Yes, the method falls through and returns nextReminder unchanged,
                        // so the prompt can repeat on the next check.
                        ShowUpdForm();
                    } else {
                        // Declining postpones from the due time, not from now, unless that is still
                        // past (due more than three days ago): then it postpones from now.
                        if (nextReminder.Add(postponeDelay) <= a_currDT) {
                            nextReminder = a_currDT;
                        }
                        return ToUnixTime(nextReminder.Add(postponeDelay));
                    }
                }
            }

            // Before releaseDate nothing assigns nextReminder in this call, so this returns the
            // value kept from the previous call on this instance, or 0 (none yet) on a new one.
            return ToUnixTime(nextReminder);
        }

        private void ShowUpdForm() {
            updForm.Show();
        }

        private int ToUnixTime(DateTime time) {
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Truncates toward negative infinity. The int result only covers dates up to early
            // 2038.
            return (int)Math.Floor((time - epoch).TotalSeconds);
        }

        private static string GetStringById(int id) {
            return (string)ResourceVault.LoadEmbeddedString(id);
        }
    }
}
