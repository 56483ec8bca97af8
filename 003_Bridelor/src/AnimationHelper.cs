using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Bridelor
{
	/// <summary>
	/// Tracks animations by ID so that their completion handler runs once: when the animation
	/// completes, not after it was cancelled, and (through the periodic timer) at the latest when
	/// its time has run out, should its Completed event never come.
	/// </summary>
	public static class AnimationHelper
	{
		public delegate void AnimationCompleteHandler(int ID);

		private class Animation
		{
			public string Name;
			public AnimationCompleteHandler OnComplete;
			public bool Active;
			public DateTime Deadline;
			/// <summary>
			/// Begun by name: forgotten once it has completed or been cancelled.
			/// </summary>
			public bool OneShot;
		}

		private const int TIMER_MS = 250;

		private static Dictionary<int, Animation> Animations = new Dictionary<int, Animation>();
		private static int LastID = 0;
		private static DispatcherTimer Timer = null;

		/// <summary>
		/// Registers an animation that can be begun many times; returns its ID.
		/// </summary>
		public static int RegisterAnimation(string Name, AnimationCompleteHandler OnComplete)
		{
			int id = ++LastID;

			Animations[id] = new Animation { Name = Name, OnComplete = OnComplete };
			return id;
		}

		/// <summary>
		/// Marks the animation as running; it completes by itself after TimeoutSeconds.
		/// </summary>
		public static void Begin(int ID, double TimeoutSeconds)
		{
			if (Animations.TryGetValue(ID, out Animation a))
			{
				a.Active = true;
				a.Deadline = DateTime.Now.AddSeconds(TimeoutSeconds);
			}
		}

		/// <summary>
		/// Registers and begins a one-time animation; returns its ID.
		/// </summary>
		public static int Begin(string Name, AnimationCompleteHandler OnComplete, double TimeoutSeconds)
		{
			int id = RegisterAnimation(Name, OnComplete);

			Animations[id].OneShot = true;
			Begin(id, TimeoutSeconds);
			return id;
		}

		/// <summary>
		/// Runs the completion handler if the animation is running.
		/// </summary>
		public static void Complete(int ID)
		{
			if (!Animations.TryGetValue(ID, out Animation a) || !a.Active)
			{
				return;
			}
			End(ID, a);
			a.OnComplete?.Invoke(ID);
		}

		/// <summary>
		/// Stops the animation without running its completion handler.
		/// </summary>
		public static void Cancel(int ID)
		{
			if (Animations.TryGetValue(ID, out Animation a))
			{
				End(ID, a);
			}
		}

		public static bool IsActive(int ID)
		{
			return Animations.TryGetValue(ID, out Animation a) && a.Active;
		}

		private static void End(int ID, Animation a)
		{
			a.Active = false;
			if (a.OneShot)
			{
				Animations.Remove(ID);
			}
		}

		/// <summary>
		/// Starts the timer that completes animations whose time has run out (once).
		/// </summary>
		public static void StartPeriodicTimer()
		{
			if (Timer != null)
			{
				return;
			}
			Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TIMER_MS) };
			Timer.Tick += Timer_Tick;
			Timer.Start();
		}

		private static void Timer_Tick(object sender, EventArgs e)
		{
			DateTime now = DateTime.Now;
			List<int> overdue = Animations.Where(kv => kv.Value.Active && kv.Value.Deadline <= now).Select(kv => kv.Key).ToList();

			foreach (int id in overdue)
			{
				// A completion handler run before may have cancelled this one.
				if (Animations.TryGetValue(id, out Animation a) && a.Active)
				{
					Utils.WriteToConsole("Animation '" + a.Name + "' timed out");
					Complete(id);
				}
			}
		}
	}
}
