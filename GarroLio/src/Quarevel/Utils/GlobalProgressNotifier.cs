/*
 * Combines the progress of several concurrent tasks into one progress value shown on the
 * application window's taskbar button on Windows 7 or later. Callers identify a task by any
 * object, matched by reference and held only weakly. SetTaskProgress creates or updates a task's
 * counts, TaskFinished marks it done, and both then call UpdateGUI outside the lock. UpdateGUI
 * moves itself onto the form's thread. It shows the summed proportion, or clears every task and
 * hides the bar once none is still running. ApplicationForm must be set first; until then, updates
 * are recorded but nothing is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GarroLio;

namespace Quarevel.Utils
{
    public class GlobalProgressNotifier
    {
        /// <summary>
        /// Guards the progressors list, which is touched from calling threads and from the form's
        /// thread.
        /// </summary>
        private object syncLock = new object();

        private class Progressor
        {
            /// <summary>
            /// Weak, so tracking a task does not keep its key object alive.
            /// </summary>
            public WeakReference Key;
            public int CurrProgress;
            public int MaxProgress;
            /// <summary>
            /// Null while running; set to the success flag by TaskFinished.
            /// </summary>
            public bool? CompletionStatus;
        }

        private IList<Progressor> progressors = new List<Progressor>();

        public static GlobalProgressNotifier Instance
        {
            get
            {
                // Created on first access; the public constructor still allows separate instances.
                if (instance == null)
                {
                    instance = new GlobalProgressNotifier();
                }
                return instance;
            }
        }

        public GlobalProgressNotifier()
        {
        }

        private static GlobalProgressNotifier instance;

        private Form applicationForm = null;
        private IntPtr applicationHWND;

        public Form ApplicationForm
        {
            get
            {
                return applicationForm;
            }

            // value must not be null. Reading Handle forces the window handle, and the taskbar
            // object is created only once.
            set
            {
                applicationForm = value;
                applicationHWND = value.Handle;
                if (taskBar == null)
                {
                    taskBar = Windows7TaskbarUtils.MakeTaskBarListObject();
                }
            }
        }


        private Windows7TaskbarUtils.ITaskbarList3 taskBar;


        public void SetTaskProgress(object key, int amount, int max)
        {
            Progressor progTemp;
            lock (syncLock)
            {
                progTemp = ProgressorFor(key);
                if (progTemp == null)
                {
                    progTemp = RegisterProgressor(key);
                }
                progTemp.CurrProgress = amount;
                progTemp.MaxProgress = max;
            }
            // Called after the lock is released, because UpdateGUI may block in Invoke while the
            // form's thread takes syncLock itself.
            UpdateGUI();
        }

        public void TaskFinished(object key, bool success)
        {
            Progressor progTemp;
            lock (syncLock)
            {
                progTemp = ProgressorFor(key);
                if (progTemp != null)
                {
                    progTemp.CompletionStatus = success;
                    // Filling the task to its maximum makes it count as whole in TotalProportion.
                    progTemp.CurrProgress = progTemp.MaxProgress;
                }
            }
            // An unknown key changes nothing and triggers no redraw.
            if (progTemp != null)
            {
                UpdateGUI();
            }
        }

        private bool ProgressorExists(object key)
        {
            foreach (Progressor prog in progressors)
            {
                if (object.ReferenceEquals(prog.Key.Target, key))
                {
                    return true;
                }
            }
            return false;
        }

        private Progressor ProgressorFor(object key)
        {
            foreach (Progressor prog in progressors)
            {
                object item = prog.Key.Target;
                if (object.ReferenceEquals(item, key))
                {
                    return prog;
                }
            }
            return null;
        }

        private Progressor RegisterProgressor(object key)
        {
            // Keys are compared by reference, so two equal but distinct objects are separate
            // tasks.
            if (ProgressorExists(key))
            {
                throw new Exception(
                    "Attempt to register progressor with duplicate key in GlobalPRogressNotifier");
            }

            Progressor prog = new Progressor();
            prog.Key = new WeakReference(key);
            prog.CurrProgress = 0;
            // A new task with 0 of 0 counts as complete until a maximum is set.
            prog.MaxProgress = 0;

            progressors.Add(prog);

            return prog;
        }

        private float TotalProportion
        {
            get
            {
                // Sums use long so that many large int counts cannot overflow. Example: tasks at
                // 5/10 and 30/30 give 35/40 = 0.875.
                long numerator = 0;
                long denominator = 0;
                foreach (Progressor prog in progressors)
                {
                    denominator += prog.MaxProgress;
                    numerator += prog.CurrProgress;
                }
                // With no tasks, or all maxima zero, the proportion is 0 rather than a division by
                // zero.
                if (denominator == 0)
                {
                    return 0f;
                }
                else
                {
                    return (float)numerator / (float)denominator;
                }
            }
        }

        private bool AllTasksComplete
        {
            get
            {
                foreach (Progressor prog in progressors)
                {
                    // A task is still running only if it has no completion status and has not
                    // reached its maximum. An empty list counts as all complete.
                    if (!prog.CompletionStatus.HasValue && prog.CurrProgress < prog.MaxProgress)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        private void UpdateGUI()
        {
            if (ApplicationForm == null)
            {
                return;
            }

            // Re-runs this method synchronously on the form's thread and returns, so the code
            // below only runs on that thread.
            if (ApplicationForm.InvokeRequired)
            {
                ApplicationForm.Invoke((MethodInvoker)(() => UpdateGUI()));
                return;
            }

            float newValue;
            lock (syncLock)
            {
                if (AllTasksComplete)
                {
                    // Clearing the finished tasks lets the next batch start its proportion from
                    // zero.
                    progressors.Clear();
                    if (RegistryAccess.IsWindows7OrGreater && taskBar != null)
                    {
                        taskBar.SetProgressState(applicationHWND, Windows7TaskbarUtils.ETBProgressState.None);
                    }
                }
                else
                {
                    newValue = TotalProportion;
                    if (RegistryAccess.IsWindows7OrGreater && taskBar != null)
                    {
                        taskBar.SetProgressState(applicationHWND, Windows7TaskbarUtils.ETBProgressState.Normal);
                        // The taskbar takes a whole-number value, so the proportion is scaled to
                        // thousandths: 0.875 becomes 875 of 1000.
                        taskBar.SetProgressValue(applicationHWND, (ulong)(newValue * 1000), 1000);
                    }
                }
            }
        }
    }
}
