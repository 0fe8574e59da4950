/*
 * Exposes the application's countdown timer to the binding system as one global binding class that
 * is also its own single instance. Target points drive the timer: start, stop, pause, two on/off
 * toggles and the total period. Source points report its state and times, and raise an expiry
 * event. The constructor subscribes to the timer's StateChanged and TimesChanged events. Those
 * handlers compare against cached previous values and fire change notifications only for points
 * whose value moved, then invoke the expiry listeners collected through IBindableEventSource when
 * the state becomes Expired.
 */
using System;

using System.Collections.Generic;

namespace Obvolio.Bindable
{
	public class CountdownTimer : IBindingClass, IBindableValue, IBindableEventSource, IBindableValueChangeSource
	{
		public static string ClassName = "global.countdownTimer";

		ObvolioApp _application;

		public CountdownTimer(ObvolioApp owner)
		{
			_application = owner;

			// These two subscriptions are the path by which change notifications and expiry events
			// reach bindings; the previous-value caches below are updated only inside their
			// handlers.
			_application.CountdownTimer.StateChanged += OnStateChanged;
			_application.CountdownTimer.TimesChanged += OnTimesChanged;
		}

		/// <summary>
		/// Starts at the default value of CountdownTimerState, so a first StateChanged that reports
		/// that same state fires nothing.
		/// </summary>
		private CountdownTimerState _previousState;

		/// <summary>
		/// Values are implicit, counting from zero in declaration order, and are cast to long as
		/// binding-point ids, so reordering members changes the id every point carries.
		/// </summary>
		public enum ID
		{
			Start,
			Stop,
			Pause,

			StartStop,
			StartPause,

			IsExpired,
			IsRunning,
			IsPaused,
			IsStopped,

			OnExpired,
			State,
			SecondsTotal,
			SecondsRemaining,
		}

		private BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();


		#region IBindingClass
		string IBindingClass.Name
		{
			get { return ClassName; }
		}

		string IBindingClass.DisplayName
		{
			get { return DisplayName; }
		}

		IEnumerable<string> IBindingClass.AliasNames
		{
			get
			{
				yield break;
			}
		}

		bool IBindingClass.IsSource
		{
			// The class offers source points only when the edition has the ScriptingEvents
			// feature, but it is always a target.
			get { return Edition.Has(Feature.ScriptingEvents); }
		}

		bool IBindingClass.IsTarget
		{
			get { return true; }
		}

		/// <summary>
		/// With zero indices the class behaves as a singleton: CreateInstance ignores its argument
		/// and returns this same object.
		/// </summary>
		int IBindingClass.GetIndexCount()
		{
			return 0;
		}

		string IBindingClass.GetIndexDisplayName(int index)
		{
			throw new NotImplementedException();
		}

		IEnumerable<object> IBindingClass.GetIndexValues(int index, object[] currentValues)
		{
			throw new NotImplementedException();
		}

		string IBindingClass.FormatIndex(int index, object indexValue, bool parsable)
		{
			throw new NotImplementedException();
		}

		object IBindingClass.ParseIndex(int index, string indexValue)
		{
			throw new InvalidOperationException();
		}

		IBindable IBindingClass.CreateInstance(object[] indicies)
		{
			return this;
		}

		#endregion

		#region IBindable
		IBindingClass IBindable.Class
		{
			get { return this; }
		}

		public string DisplayName
		{
			get { return Translation.T("Countdown Timer"); }
		}

		public string GetBindingPointPickerTitle(bool target)
		{
			return "???";
		}

		/// <summary>
		/// The targets flag decides the list: when it is true only target points are yielded and
		/// sources is ignored; otherwise the source points are yielded. SecondsTotal appears in
		/// both lists, so it can be both written and watched.
		/// </summary>
		public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
		{
			if (targets)
			{
				yield return new BindingPoint((long)ID.Start, "start", Translation.T("Start or Resume"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.Stop, "stop", Translation.T("Stop"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.Pause, "pause", Translation.T("Pause"), BindingPointKind.Trigger);

				yield return new BindingPoint((long)ID.StartPause, "startPause", Translation.T("Start/Pause"), BindingPointKind.Toggle);
				yield return new BindingPoint((long)ID.StartStop, "startStop", Translation.T("Start/Stop"), BindingPointKind.Toggle);

				yield return new BindingPoint((long)ID.SecondsTotal, "secondsTotal", Translation.T("Seconds Total"), BindingPointKind.Ranged);
			}
			else
			{
				yield return new BindingPoint((long)ID.IsStopped, "isStopped", Translation.T("Is Stopped"), BindingPointKind.Toggle);
				yield return new BindingPoint((long)ID.IsRunning, "isRunning", Translation.T("Is Running"), BindingPointKind.Toggle);
				yield return new BindingPoint((long)ID.IsPaused, "isPaused", Translation.T("Is Paused"), BindingPointKind.Toggle);
				yield return new BindingPoint((long)ID.IsExpired, "isExpired", Translation.T("Is Expired"), BindingPointKind.Toggle);

				yield return new BindingPoint((long)ID.OnExpired, "onExpired", Translation.T("On Expired"), BindingPointKind.Trigger) { IsEvent = true };

				yield return new BindingPoint((long)ID.State, "state", Translation.T("State"), BindingPointKind.Ranged);
				yield return new BindingPoint((long)ID.SecondsTotal, "secondsTotal", Translation.T("Seconds Total"), BindingPointKind.Ranged);
				yield return new BindingPoint((long)ID.SecondsRemaining, "secondsRemaining", Translation.T("Seconds Remaining"), BindingPointKind.Ranged);
			}
		}

		#endregion

		#region IBindableValue
		public IEnumerable<string> AliasNames
		{
			get { yield break; }
		}

		/// <summary>
		/// Trigger points call the timer method whatever the value. The two toggles treat value
		/// &gt; 0.5 as on: 1.0 starts the timer, while 0.5 or 0 pauses it (StartPause) or stops it
		/// (StartStop). SecondsTotal truncates the float, so 90.7 sets a period of 90. Ids without
		/// a case are ignored.
		/// </summary>
		public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
		{
			var timer = _application.CountdownTimer;
			switch ((ID)bindingPoint)
			{
				case ID.Start:
				{
					timer.Start();
					break;
				}
				
				case ID.Stop:
				{
					timer.Stop();
					break;
				}

				case ID.Pause:
				{
					timer.Pause();
					break;
				}

				case ID.StartPause:
				{
					if (value > 0.5f)
						timer.Start();
					else
						timer.Pause();
					break;
				}

				case ID.StartStop:
				{
					if (value > 0.5f)
						timer.Start();
					else
						timer.Stop();
					break;
				}

				case ID.SecondsTotal:
				{
					timer.Period = (int)value;
					break;
				}
			}
		}

		public float GetBindableValue(long bindingPoint)
		{
			var timer = _application.CountdownTimer;
			// StartStop, StartPause and IsRunning all read 1 only while Running, so StartPause
			// reads 0 both when paused and when stopped. State returns the enum's numeric value.
			// Trigger-only ids such as Start or OnExpired fall to default and throw.
			switch ((ID)(uint)bindingPoint)
			{
				case ID.StartStop:
				case ID.StartPause:
				case ID.IsRunning:
					return timer.State == CountdownTimerState.Running ? 1 : 0;

				case ID.IsPaused:
					return timer.State == CountdownTimerState.Paused ? 1 : 0;

				case ID.IsStopped:
					return timer.State == CountdownTimerState.Stopped ? 1 : 0;

				case ID.IsExpired:
					return timer.State == CountdownTimerState.Expired ? 1 : 0;

				case ID.State:
					return (float)timer.State;

				case ID.SecondsRemaining:
					return timer.PeriodRemaining;

				case ID.SecondsTotal:
					return timer.Period;

				default:
					throw new NotImplementedException("CountdownTimer::GetBindableValue");
			}
		}

		/// <summary>
		/// State is reported over 0 to 3, and both times over 1 to 43200 seconds, which is 12
		/// hours. Any other id throws.
		/// </summary>
		public VariableRange GetBindableRange(long bindingPoint)
		{
			switch ((ID)bindingPoint)
			{
				case ID.State:
					return new VariableRange(0, 3);

				case ID.SecondsTotal:
				case ID.SecondsRemaining:
					return new VariableRange(1, 43200);
			}

			throw new NotImplementedException("CountdownTimer::GetRange()");
		}

		#endregion

		public BindingValueChangeSource ValueChangeSource
		{
			get { return _valueChangeSource; }
		}

		/// <summary>
		/// -1 differs from any non-negative time, so the first OnTimesChanged after construction
		/// fires both notifications.
		/// </summary>
		private int _previousTotal = -1;
		private int _previousRemaining = -1;

		public object GetBindableObjectValue(long bindingPoint)
		{
			throw new NotImplementedException("CountdownTimer::GetBindableObjectValue()");
		}

		/// <summary>
		/// On a real transition the Is* flag is fired for both the old and the new state, then
		/// State. For example, Running to Paused fires IsRunning, IsPaused and State.
		/// _previousState is updated before the expiry listeners run, so a listener that changes
		/// the timer and triggers this handler again is compared against the new state.
		/// </summary>
		void OnStateChanged()
		{
			var curState = _application.CountdownTimer.State;

			// Fire changes
			if (curState != _previousState)
			{
				if (_previousState == CountdownTimerState.Stopped || curState == CountdownTimerState.Stopped)
					_valueChangeSource.Fire((long) ID.IsStopped);

				if (_previousState == CountdownTimerState.Running || curState == CountdownTimerState.Running)
					_valueChangeSource.Fire((long) ID.IsRunning);

				if (_previousState == CountdownTimerState.Paused || curState == CountdownTimerState.Paused)
					_valueChangeSource.Fire((long) ID.IsPaused);

				if (_previousState == CountdownTimerState.Expired || curState == CountdownTimerState.Expired)
					_valueChangeSource.Fire((long) ID.IsExpired);
				
				_valueChangeSource.Fire((long)ID.State);
				

				_previousState = curState;

				// Fire on expiry notification
				if (curState == CountdownTimerState.Expired)
				{
					foreach (var l in _onExpiredListeners)
					{
						l.OnInvokeBinding();
					}
				}
			}
		}

		/// <summary>
		/// Each time is compared with its own cache and fired separately. A tick from 30 to 29
		/// remaining seconds fires only SecondsRemaining.
		/// </summary>
		void OnTimesChanged()
		{
			var curSecondsRemaining = _application.CountdownTimer.PeriodRemaining;
			var curTotal = _application.CountdownTimer.Period;

			if (curTotal != _previousTotal)
			{
				_previousTotal = curTotal;
				_valueChangeSource.Fire((long)ID.SecondsTotal);
			}

			if (curSecondsRemaining != _previousRemaining)
			{
				_previousRemaining = curSecondsRemaining;
				_valueChangeSource.Fire((long)ID.SecondsRemaining);
			}
		}

		/// <summary>
		/// Only OnExpired registrations are kept here; Register ignores every other binding point.
		/// </summary>
		List<IBindableEventListener> _onExpiredListeners = new List<IBindableEventListener>();

		void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
		{
			if ((ID)bindingPoint == ID.OnExpired)
			{
				_onExpiredListeners.Add(listener);
			}
		}

		void IBindableEventSource.Revoke(IBindableEventListener listener)
		{
			// List.Remove drops only the first matching entry, so a listener registered twice
			// stays registered once.
			_onExpiredListeners.Remove(listener);
		}

	}
}
