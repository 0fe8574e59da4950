/*
 * Lays out a 3-by-4 grid of keypad buttons plus a full-width Enter button and reports each press
 * through KeyPressed as a synthesized Key. Each KeyButton finds its enclosing NumberPadView and
 * calls OnKeyPressed when it enters the pushed state. Single-character labels become Character
 * events, while Enter becomes a Return key-down.
 */
using SkiaSharp;
using System;
using Topten.GuiKit;
using Topten.GuiKit.Animation;
using Topten.GuiKit.Input;
using Topten.GuiKit.Transition;
using Topten.GuiKit.Primitives;

namespace Obvolio
{
	public class NumberPadView : LinearLayout
	{
		public Action<Key> KeyPressed;

		float KeyWidth;
		float KeyHeight;

		public NumberPadView() : base(Orientation.Vertical)
		{
			KeyWidth = 60;
			KeyHeight = 50;

			// Three keys plus 24 for the spacing and padding: two gaps of 6 plus 6 padding each
			// side, e.g. 60 * 3 + 24 = 204.
			Width = KeyWidth * 3 + 24;
			Height = -2;
			Padding = new EdgeInsets(6);
			Spacing = 6;
			
			InitSubViews = new View[]
			{
				MakeHorizontalGroup( "1", "2", "3" ),
				MakeHorizontalGroup( "4", "5", "6" ),
				MakeHorizontalGroup( "7", "8", "9" ),
				MakeHorizontalGroup( ".", "0", "/" ),
				new KeyButton("Enter") { Height = KeyHeight }
			};
        }

        protected virtual void OnKeyPressed(Key key)
        {
			KeyPressed?.Invoke(key);
        }

        class KeyButton : Button
		{
			public KeyButton(string caption) : base(caption)
			{
				Width = -1;
				Height = -1;
				Gravity = Gravity.CentreLeft | Gravity.CentreRight;
				// Clicking a key does not take focus.
				TakesFocus = false;
				TakesFocusOnClick = false;

				ThemeClass = "NumberPadButton";
			}

			protected override void OnControlStateChanged(ControlState oldState)
			{
				// Fires on the change into Pushed, so a key is sent on press rather than on
				// release, and only once per press.
				if ( !oldState.HasFlag(ControlState.Pushed) && ControlState.HasFlag(ControlState.Pushed) )
				{
					var p = SuperviewOfType<NumberPadView>();
					if ( Text.Length == 1)
					{
						var k = new Key();
						k.EventKind = KeyEventKind.Character;
						k.Characters = Text;
						p.OnKeyPressed(k);
					}
					else if (Text == Translation.T("Enter"))
					{
						var k = new Key();
						k.EventKind = KeyEventKind.Down;
						k.KeyCode = KeyCode.Return;
						p.OnKeyPressed(k);
					}
				}

				base.OnControlStateChanged(oldState);
			}
		}

		View MakeHorizontalGroup(string a, string b, string c)
		{
			var l = new LinearLayout(Orientation.Horizontal);
			l.Spacing = 6;
			l.Height = KeyHeight;
			l.InitSubViews = new View[]
			{
				new KeyButton(a),
				new KeyButton(b),
				new KeyButton(c),
			};
			return l;
		}
    }
}
