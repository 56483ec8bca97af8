using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using log4net;

namespace Bridelor
{
    /// <summary>
    /// Rather than have specific information and support for each process, create basic info
    /// for all background processes
    /// </summary>
    public class BG_Info
    {
        static ILog logger = LogManager.GetLogger("Debug");

        // Most of these fields are set up when the background process is SETUP
        public string Name { get; private set; }		                                                ///< key for thread, debugging
        string MessageKey;
        ParameterizedThreadStart WorkerMethod;                                                  ///< static if starting with no params
        OneParamDelegate PostWorkerMethod;                                              ///< static method

        // This is usually currently running some process in BG.cs, so it can't be static
        TwoParamDelegate CompleteDelegate;                                              ///< static/instance if starting with parameter

        // These are dynamic fields that change each time the background process is run
        public bool IsBusy { get; private set; }                                               ///< Reentry check
        public object WorkerParams { get; private set; }                                       ///< Taken at worker thread start
        public Thread WorkerThread { get; private set; }                                        ///< For aborts
        object PassThrough;             ///< taken at BG "Start"
        public object Result;            ///< put result here for when you return from end

        public BG_Info(string Name, string MessageKey,
            ParameterizedThreadStart WorkerMethod, OneParamDelegate PostWorkerMethod)
        {
            this.Name = Name;
            this.MessageKey = MessageKey;
            this.WorkerMethod = WorkerMethod;
            this.PostWorkerMethod = PostWorkerMethod;
        }

        /// <summary>
        /// Must run on the UI thread; the catch uses Application.Current.Dispatcher and Obscure is
        /// started here.
        /// </summary>
        public void _Start(object Parameters, object PassThrough, TwoParamDelegate CompleteDelegate)
        {
            IsBusy = true;
            Result = null;

            WorkerParams = Parameters;
            this.PassThrough = PassThrough;
            this.CompleteDelegate = CompleteDelegate;

            // Every Begin is matched by an End, either in _Complete or in the catch below.
            Obscure.Begin(OBID.BG_TASK);
            if (MessageKey != null) Obscure.SetMessage(OBID.BG_TASK, UILocalization.GetString(MessageKey));

            try
            {
                Utils.WriteToConsole("(Running '" + Name + "' in background)");
                WorkerThread = new Thread(WorkerMethod);
                WorkerThread.Name = Name;
                // Background threads do not keep the process alive when the application exits.
                WorkerThread.IsBackground = true;
                // The worker receives this BG_Info and must send it back through
                // BG.WorkerComplete.
                WorkerThread.Start(this);
            }
            catch (Exception ex)
            {
                IsBusy = false;
                Obscure.End(OBID.BG_TASK);
                logger.Error("Exception starting " + Name + "thread:\n" + Utils.ExceptionString(ex, ""));
                if (this.CompleteDelegate != null)
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        this.CompleteDelegate, new object[]{PassThrough, null});
            }

        }
        public void _Complete()
        {
            Utils.WriteToConsole("(Background thread '" + Name + "' completed)");
            // Release locks
            Obscure.End(OBID.BG_TASK);
            // Do not need lock to do post process
            if (this.PostWorkerMethod != null) this.PostWorkerMethod(this);		// no need for result

            // Cleared before the complete delegate is called, so that delegate may start the same
            // process again.
            IsBusy = false;                // Can mix async return processing with static tasks

            if (this.CompleteDelegate != null) this.CompleteDelegate(PassThrough, Result);
        }

    }
}
