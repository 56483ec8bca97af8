/*
 * Delays an action until a set time has passed with no further Trigger calls, using a WPF
 * DispatcherTimer created on the UI thread. The first Trigger queues creation of the timer, and
 * triggers that arrive before it exists are dropped. Once it exists, each Trigger restarts it, and
 * a tick stops the timer and runs the action once.
 */
using System;
using System.Windows;

using log4net;

namespace Bridelor {
	public class Throttle {
		static log4net.ILog logger = log4net.LogManager.GetLogger("Debug");

		private string Name;
		private TimeSpan Delay;
		private Action AfterDelayCall;
		private EventHandler Handler;
		/// <summary>
		/// True while timer creation is queued, so repeated Triggers do not queue a second timer.
		/// </summary>
		private bool CreateInvoked = false;
		private System.Windows.Threading.DispatcherTimer DelayTimer;
		private System.Windows.Threading.DispatcherOperation CreateOperation;

		public Throttle(string Name, TimeSpan Delay, Action AfterDelayCall) {
			this.Name = Name;
			this.Delay = Delay;
			this.AfterDelayCall = AfterDelayCall;
		}

		/// <summary>
		/// Cancels any pending creation and detaches the timer, so a later Trigger starts over.
		/// </summary>
		public void DereferenceAndDisconnect() {
			if (CreateOperation != null) {
				CreateOperation.Abort();
				CreateOperation = null;
				CreateInvoked = false;
			}
			if (DelayTimer != null) {
				DelayTimer.Stop();
				DelayTimer.Tick -= Handler;
				DelayTimer = null;
				CreateInvoked = false;
			}
		}

		private void CreateTimerAndStart() {
			DelayTimer = new System.Windows.Threading.DispatcherTimer();
			Handler = new EventHandler(DelayTimerTick);
			DelayTimer.Tick += Handler;
			DelayTimer.Interval = Delay;
			DelayTimer.Start();
		}

		private void DelayTimerTick(object sender, EventArgs e) {
			DelayTimer.Stop();
			AfterDelayCall();
		}

		public void Trigger() {
			if (DelayTimer == null) {
				if (CreateInvoked)
					return;
				//
				// The System.Windows.Threading.DispatcherTimer must be created with the UI Thread as the Application context...
				//
				CreateOperation = Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action) CreateTimerAndStart);
				CreateInvoked = true;
				return;
			}
			DelayTimer.Stop();
			DelayTimer.Start();
		}
	}
}
