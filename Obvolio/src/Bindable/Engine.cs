/*
 * Exposes engine-wide actions and notifications as the single "global.engine" binding class. Its
 * targets restart the engine, or fire all-sounds-off and reset-all through the application. The
 * constructor rebroadcasts the application's AllSoundsOff and ResetAll events as triggers on this
 * class. It also rebuilds a packed key-range byte array whenever key ranges change, and fires a
 * change only when those bytes differ. Each StringExpression registration creates a StringWatcher.
 * The watcher tokenizes the registration name as an expression with the environment's variable
 * resolver and pushes every resolved string to its listener. Revoke stops and removes all watchers
 * for a listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvolio.Racks;

namespace Obvolio.Bindable
{
	public class Engine : IBindingClass, IBindableValue, IBindableObjectValue, IBindableEventSource, IBindableValueChangeSource
	{
		public static string ClassName = "global.engine";

		ObvolioApp _application;


		public Engine(ObvolioApp owner)
		{
			_application = owner;
			// Source bindings on allSoundsOff and resetAll are driven by these broadcasts, keyed
			// by ClassName and the ID's integer value.
			_application.AllSoundsOff += () => _application.BroadcastTrigger(ClassName, (int)ID.AllSoundsOff, false);
			_application.ResetAll += () => _application.BroadcastTrigger(ClassName, (int)ID.ResetAll, false);
			_application.KeyRangesChanged += OnKeyRangesChanged;
		}

		/// <summary>
		/// Explicit values fix each id's number, so the members can be reordered without changing
		/// the ids stored on binding points.
		/// </summary>
		public enum ID
		{
			RestartEngineQuick	= 0,
			RestartEngineFull	= 1,
			AllSoundsOff		= 2,
			ResetAll			= 3,
			KeyRangeData		= 4,
			StringExpression	= 5,
			EngineStart			= 6,
			EngineStop			= 7,
			ApplicationStart	= 8,
			ApplicationStop		= 9,
		}

		private BindingValueChangeSource _valueChangeSource = new BindingValueChangeSource();
		private List<StringWatcher> _stringWatchers = new List<StringWatcher>();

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
			get { return Edition.Has(Feature.ScriptingEvents); }
		}

		bool IBindingClass.IsTarget
		{
			get { return true; }
		}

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
			get { return Translation.T("Engine"); }
		}

		public string GetBindingPointPickerTitle(bool target)
		{
			return Translation.T("Target");
		}

		/// <summary>
		/// As in the countdown timer, a true targets flag yields only target points. Quick and full
		/// restart are two separate points that SetBindableValue maps to the same call.
		/// </summary>
		public IEnumerable<BindingPoint> GetBindingPoints(bool sources, bool targets)
		{
			if (targets)
			{
				yield return new BindingPoint((long)ID.RestartEngineQuick, "restartEngineQuick", Translation.T("Restart Engine (Obsolete)"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.RestartEngineFull, "restartEngine", Translation.T("Restart Engine"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.AllSoundsOff, "allSoundsOff", Translation.T("All Sounds Off"), BindingPointKind.Trigger);
				yield return new BindingPoint((long)ID.ResetAll, "resetAll", Translation.T("Reset All"), BindingPointKind.Trigger);
			}
			else
			{
				yield return new BindingPoint((long)ID.AllSoundsOff, "allSoundsOff", Translation.T("On All Sounds Off"), BindingPointKind.Trigger) { IsTrigger = true };
				yield return new BindingPoint((long)ID.ResetAll, "resetAll", Translation.T("On Reset All"), BindingPointKind.Trigger) { IsTrigger = true };

				yield return new BindingPoint((long)ID.KeyRangeData, "keyRangeData", Translation.T("Key Range Data"), BindingPointKind.Object);

				yield return new BindingPoint((long)ID.StringExpression, "stringExpression", Translation.T("String Expression"), BindingPointKind.Object) { ParameterKind = BindingPointParameterKind.Text, IsEvent = true };

				yield return new BindingPoint((long)ID.ApplicationStart, "applicationStart", Translation.T("Application Start"), BindingPointKind.Trigger) { IsTrigger = true };
				yield return new BindingPoint((long)ID.ApplicationStop, "applicationStop", Translation.T("Application Stop"), BindingPointKind.Trigger) { IsTrigger = true };
				yield return new BindingPoint((long)ID.EngineStart, "engineStart", Translation.T("Engine Start"), BindingPointKind.Trigger) { IsTrigger = true };
				yield return new BindingPoint((long)ID.EngineStop, "engineStop", Translation.T("Engine Stop"), BindingPointKind.Trigger) { IsTrigger = true };
			}
		}

		#endregion

		#region IBindableValue
		public IEnumerable<string> AliasNames
		{
			get { yield break; }
		}

		/// <summary>
		/// Value, timeStamp and param are ignored; only the id selects the action, and ids without
		/// a case do nothing.
		/// </summary>
		public void SetBindableValue(long bindingPoint, float value, uint timeStamp, int param)
		{
			switch ((ID)bindingPoint)
			{
				case ID.RestartEngineQuick:
				case ID.RestartEngineFull:
				{
					_application.RestartEngine();
					break;
				}

				case ID.AllSoundsOff:
				{
					_application.FireAllSoundsOff();
					break;
				}
				
				case ID.ResetAll:
				{
					_application.FireResetAll();
					break;
				}
			}
		}

		/// <summary>
		/// Every Engine point is a trigger or an object, so float reads and ranges throw for any
		/// id.
		/// </summary>
		public float GetBindableValue(long bindingPoint)
		{
			throw new NotImplementedException("Engine::GetValue");
		}

		public VariableRange GetBindableRange(long bindingPoint)
		{
			throw new NotImplementedException("Engine::GetRange()");
		}

		#endregion


		public BindingValueChangeSource ValueChangeSource
		{
			get { return _valueChangeSource; }
		}

		/// <summary>
		/// Three bytes per route; stays null until the first OnKeyRangesChanged, and
		/// GetBindableObjectValue returns it as it is, null included.
		/// </summary>
		byte[] _keyRangeData;

		public object GetBindableObjectValue(long bindingPoint)
		{
			switch ((ID)bindingPoint)
			{
				case ID.KeyRangeData:
				{
					return _keyRangeData;
				}

				case ID.StringExpression:
				{
					// StringExpression keeps no stored value; its live text reaches listeners
					// through StringWatcher, not through this read.
					return "";
				}
			}
			throw new NotImplementedException("State::GetBindableObjectValue()");
		}

		/// <summary>
		/// Packs each route as three bytes: colour, minimum key and maximum key, so two routes give
		/// six bytes. An Automatic colour is replaced by the colour of the target object, found
		/// through the route's Owner.Owner. If no object is found, 0 is used instead. The (byte)
		/// casts keep only the low 8 bits of each value.
		/// </summary>
		private void OnKeyRangesChanged(List<MidiRoute> routes)
		{
			List<byte> data=new List<byte>();
			foreach (var r in routes)
			{
				if (r.KeyRangeColor == BasicColor.Automatic)
				{
					// Lookup object
					var o = r.Owner.Owner.FindObject(r.TargetKind, r.TargetName);
					if (o != null)
					{
						data.Add(((byte)o.Color));
					}
					else
					{
						data.Add(0);
					}
				}
				else
				{
					data.Add((byte)r.KeyRangeColor);
				}

				data.Add((byte)r.KeyRangeMin);
				data.Add((byte)r.KeyRangeMax);
			}

			// The old array is kept only for comparison. On the first call, null against a new
			// array (even an empty one) compares unequal, so a change always fires once.
			byte[] oldKeyRangeData = _keyRangeData;
			_keyRangeData = data.ToArray();

			if (!AreEqual(_keyRangeData, oldKeyRangeData))
				_valueChangeSource.Fire((long)ID.KeyRangeData);

		}

		/// <summary>
		/// Two nulls count as equal and one null as unequal; otherwise the arrays must match in
		/// length and in every element.
		/// </summary>
		private bool AreEqual(byte[] a, byte[] b)
		{
			if (a == null && b == null)
				return true;

			if (a == null || b == null)
				return false;

			if (a.Length != b.Length)
				return false;
			
			for (int i=0; i<a.Length; i++)
			{
				if (a[i] != b[i])
					return false;
			}

			return true;
		}

		class StringWatcher
		{
			public IBindableEventListener Listener;
			Engine _owner;
			string _expression;
			object _tokens;

			public StringWatcher(Engine owner, string expression, IBindableEventListener listener)
			{
				_owner = owner;
				Listener = listener;
				_expression = expression;
			}

			/// <summary>
			/// Tokenizes the expression once and registers a callback that re-resolves the tokens
			/// and pushes the result on each change. It then pushes the current value at once, so
			/// the listener has text before any change occurs.
			/// </summary>
			public void StartListening()
			{
				var resolver = ObvolioApp.Instance.Environment.VariableResolver;
				_tokens = resolver.TokenizeString(_expression);
				resolver.StartMonitoring(_tokens, () =>
				{
					var value = resolver.ResolveTokenizedString(_tokens);
					Listener.OnInvokeBinding(value);
				});
				Listener.OnInvokeBinding(resolver.ResolveTokenizedString(_tokens));
			}

			/// <summary>
			/// Passes the same token object that StartListening gave to StartMonitoring, so it must
			/// follow StartListening.
			/// </summary>
			public void StopListening()
			{
				ObvolioApp.Instance.Environment.VariableResolver.StopMonitoring(_tokens);
			}
		}


		/// <summary>
		/// The name argument is used as the expression text. Every call creates a new watcher, even
		/// for a listener already registered, and ids other than StringExpression are ignored.
		/// </summary>
		void IBindableEventSource.Register(long bindingPoint, int sourceController, string name, IBindableEventListener listener)
		{
			if ((ID)bindingPoint == ID.StringExpression)
			{
				var watcher = new StringWatcher(this, name, listener);
				_stringWatchers.Add(watcher);
				watcher.StartListening();
			}
		}

		void IBindableEventSource.Revoke(IBindableEventListener listener)
		{
			// Walks backwards so RemoveAt does not shift unvisited entries. Every watcher for the
			// listener is stopped before it is removed.
			for (int i=_stringWatchers.Count-1; i>=0; i--)
			{
				var watcher = _stringWatchers[i];
				if (watcher.Listener==listener)
				{
					watcher.StopListening();
					_stringWatchers.RemoveAt(i);
				}
			}
		}
	}
}
