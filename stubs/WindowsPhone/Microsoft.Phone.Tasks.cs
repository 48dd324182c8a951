// Stand-in for the Windows Phone platform: Microsoft.Phone.Tasks (launchers and choosers that record what was asked).
//
// Host API: Launchers.Log (List<string>) holds one line per launcher shown (also printed as
// "Launcher: ..."). PhotoChooserTask.NextPhotoFile is the file the "user" picks (null = cancel);
// Completed comes through the dispatcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Threading;

namespace Microsoft.Phone.Tasks
{
    public static class Launchers
    {
        private static readonly List<string> log = new List<string>();

        public static List<string> Log
        {
            get { return log; }
        }

        internal static void Record(string text)
        {
            lock (log)
            {
                log.Add(text);
            }
            Console.WriteLine("Launcher: " + text);
        }
    }

    public enum TaskResult
    {
        OK = 1,
        Cancel = 2
    }

    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs(TaskResult taskResult)
        {
            this.TaskResult = taskResult;
        }

        public TaskResult TaskResult { get; set; }
    }

    public abstract class ChooserBase<TTaskEventArgs> where TTaskEventArgs : TaskEventArgs
    {
        public event EventHandler<TTaskEventArgs> Completed;

        public virtual void Show()
        {
        }

        protected void RaiseCompleted(TTaskEventArgs e)
        {
            Dispatcher.Current.BeginInvoke(delegate
            {
                if (this.Completed != null)
                {
                    this.Completed(this, e);
                }
            });
        }
    }

    public class PhotoResult : TaskEventArgs
    {
        public PhotoResult(TaskResult taskResult)
            : base(taskResult)
        {
        }

        public Stream ChosenPhoto { get; set; }
    }

    public sealed class PhotoChooserTask : ChooserBase<PhotoResult>
    {
        // The photo the next Show() hands back; null means the user cancels.
        public static string NextPhotoFile { get; set; }

        public bool ShowCamera { get; set; }

        public override void Show()
        {
            string file = NextPhotoFile;
            Launchers.Record("PhotoChooserTask" + (this.ShowCamera ? " (camera)" : string.Empty) + ": " + (file ?? "cancelled"));
            PhotoResult r;
            if (file == null)
            {
                r = new PhotoResult(TaskResult.Cancel);
            }
            else
            {
                r = new PhotoResult(TaskResult.OK);
                r.ChosenPhoto = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            this.RaiseCompleted(r);
        }
    }

    public sealed class PhoneCallTask
    {
        public string PhoneNumber { get; set; }

        public string DisplayName { get; set; }

        public void Show()
        {
            // Only recorded in this stub; on the phone, Show asks the user to confirm and then
            // dials the number.
            Launchers.Record("PhoneCallTask " + this.PhoneNumber + " " + this.DisplayName);
        }
    }

    public sealed class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            // Only recorded in this stub; on the phone, Show opens the Store page for the given
            // content.
            Launchers.Record("MarketplaceDetailTask " + this.ContentIdentifier);
        }
    }
}
