using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using System.Diagnostics;
using log4net;

namespace Bridelor
{
    /// <summary>
    /// A list of background processes that might be run at various times
    /// </summary>
    public enum BG_UpdateProcess
    {
        /// <summary>
        /// Values index ProcessInfo, so each must stay below that array's length of 2.
        /// </summary>
        UpdateCheck = 0,        ///< check for a new version on startup
        LangUpdateCheck = 1,
    }

    public static class BG
    {
        static ILog logger = LogManager.GetLogger("Debug");

        // This is a static array of all of the background processes that 
        // are able to run
        static BG_Info[] ProcessInfo = new BG_Info[2];

        /// <summary>
        /// Setup a background process using all the parameters
        /// 
        /// (Specific processes embed the proper values for all of these
        /// parameters in a function specific for that process
        /// -- followed by the Begin call; function in that class)
        /// </summary>
        /// <param name="Process"></param>
        /// <param name="Name"> String tag for thread</param>
        /// <param name="MessageKey"> Use this to display a message during run time</param>
        /// <param name="WorkerMethod"></param>
        /// <param name="PostWorkerMethod"></param>
        public static void Setup(BG_Process Process, string Name, string MessageKey,
                                 ParameterizedThreadStart WorkerMethod, OneParamDelegate PostWorkerMethod)
        {
            Event.LogEvent("SOFTWARE", "THREAD", "SETUP", Name);
            // A second Setup for the same process replaces its earlier info.
            ProcessInfo[(int)Process] = new BG_Info(Name, MessageKey, WorkerMethod, PostWorkerMethod);
        }

        /// <summary>
        /// Start a background thread
        /// </summary>
        /// <param name="Parameters"> Optional parameters for thread to use</param>
        /// <param name="PassThrough"> Code needed by the complete handler</param>
        /// <param name="CompleteDelegate"></param>
        public static void Start(BG_Process Process, object Parameters, object PassThrough,
                                 TwoParamDelegate CompleteDelegate)
        {
            BG_Info info = ProcessInfo[(int)Process];
            if (info != null) Event.LogEvent("SOFTWARE", "THREAD", "START", info.Name);
            // This should NEVER happen
            if (info == null || info.IsBusy)
            {
                if (CompleteDelegate != null)
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                            CompleteDelegate, new object[]{PassThrough, null});
                return;
            }

            // The IsBusy check and _Start must both run on the UI thread; nothing locks between
            // them.
            info._Start(Parameters, PassThrough, CompleteDelegate);
        }

        // This is the callback that the worker thread will call when it is done
        public static void WorkerComplete(Object info)
        {
            // Called through the dispatcher, so _Complete runs on the UI thread.
            BG_Info biInfo = info as BG_Info;
            Event.LogEvent("SOFTWARE", "THREAD", "END", biInfo.Name);
            biInfo._Complete();
        }

        // Model worker thread
        private static void EXAMPLE_WorkerThread(Object info)
        {
            BG_Info biInfo = info as BG_Info;
            try
            {

            }
            finally
            {			// Regardless of methods above having error or not, call to finish - watch out for closings
                // Application.Current is null during shutdown, and then completion is skipped.
                if (Application.Current != null)
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                            new OneParamDelegate(WorkerComplete), biInfo);
            }
        }

        // Model post process
        private static void EXAMPLE_PostWorkerMethod(Object info)
        {
        }

        public static void KillAll()
        {
            for (int i = 0; i < ProcessInfo.Length; i++)
            {
                BG_Info info = ProcessInfo[i];
                if (info != null)
                {
                    Thread worker = info.WorkerThread;
                    if (worker != null && worker.IsAlive)
                    {
                        logger.Debug(Utils.WriteToConsole("Killing background process '" + info.Name + "'"));
                        // Thread.Abort raises ThreadAbortException in the worker, so only finally
                        // blocks run after this point.
                        worker.Abort();
                    }
                }
            }
        }
    }
}
