using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Bridelor
{
	/// <summary>
	/// Program state (debug level, access level, platform), the periodic timer and delayed actions.
	/// </summary>
	public static partial class Utils
	{
		public const int PERIODIC_TIMER_SECONDS = 5;

		public delegate void PeriodicEventHandler();

		/// <summary>
		/// Raised on the UI thread every PERIODIC_TIMER_SECONDS once StartPeriodicTimer has run.
		/// </summary>
		public static event PeriodicEventHandler PeriodicEventHandlers;

		private static bool PeriodicTimerStarted = false;
		private static int LastDebugID = 0;

		public static Random Rand = new Random();

		#region State

		public static bool AtDebugLevel1 { get { return Globals.DebugLevel >= 1; } }
		public static bool AtDebugLevel2 { get { return Globals.DebugLevel >= 2; } }

		/// <summary>
		/// True when the debug settings' special letters hold Flag (e.g. "b" for backfill).
		/// </summary>
		public static bool SpecialDebug(string Flag)
		{
			return !string.IsNullOrEmpty(Globals.DebugSpecial) && Globals.DebugSpecial.Contains(Flag);
		}

		public static int NextDebugID()
		{
			return Interlocked.Increment(ref LastDebugID);
		}

		public static bool HasServiceAccess { get { return Globals.AccessLevel >= AccessLevels.Service; } }
		public static bool NoServiceAccess { get { return !HasServiceAccess; } }
		public static bool HasBetaAccess { get { return Globals.AccessLevel >= AccessLevels.Beta; } }

		public static bool IsD100 { get { return Globals.PLATFORM == "D100"; } }

		/// <summary>
		/// True for the dispensing program (not another program built from the same code).
		/// </summary>
		public static bool IsDispenser { get { return Globals.ThisAppAbbreviation == "dispenser"; } }

		#endregion

		#region Actions and timers

		/// <summary>
		/// True when a loop run has just reached ActionState (it was another state before).
		/// </summary>
		public static bool InitLoopAction<T>(T State, T PrevState, T ActionState)
		{
			return Globals.LoopRun &&
				EqualityComparer<T>.Default.Equals(State, ActionState) &&
				!EqualityComparer<T>.Default.Equals(PrevState, ActionState);
		}

		/// <summary>
		/// Runs Action on the UI thread after DelayMs; with StopWithLoop not when the loop run has ended by then.
		/// </summary>
		public static void DoActionWhenSafe(Action Action, int DelayMs, bool StopWithLoop = true)
		{
			Dispatcher dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
			var timer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
			{
				Interval = TimeSpan.FromMilliseconds(Math.Max(DelayMs, 0))
			};

			timer.Tick += (sender, e) =>
			{
				timer.Stop();
				if (!StopWithLoop || Globals.LoopRun)
				{
					Action();
				}
			};
			timer.Start();
		}

		/// <summary>
		/// Starts raising PeriodicEventHandlers (once; later calls do nothing).
		/// </summary>
		public static void StartPeriodicTimer()
		{
			if (PeriodicTimerStarted)
			{
				return;
			}
			PeriodicTimerStarted = true;

			var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(PERIODIC_TIMER_SECONDS) };

			timer.Tick += PeriodicTimer_Tick;
			timer.Start();
		}

		private static void PeriodicTimer_Tick(object sender, EventArgs e)
		{
			PeriodicEventHandlers?.Invoke();
		}

		/// <summary>
		/// For a new protocol on a plate type that shakes by default: its plates shake.
		/// </summary>
		public static void EnableShakeCheckAndDo(Protocol Protocol, WellPlate PlateType)
		{
			if (Protocol == null || PlateType == null || !PlateType.EnableShake)
			{
				return;
			}
			foreach (Plate plate in Protocol.PlateList)
			{
				plate.DontShake = false;
			}
		}

		#endregion
	}
}
