/*
 * Draws a piano keyboard control over MIDI notes 0 to 127 and turns touches, pointer drags and
 * computer-keyboard keys into note press, release, aftertouch and sustain callbacks. Each draw
 * goes through UpdateMetrics, which rebuilds a cached bitmap of keys and labels whenever
 * _whiteKeyHeight no longer matches the content height. OnDraw then places that bitmap at a
 * clamped scroll position and draws key states, range bars and octave markers over it. Per-note
 * state lives in _keyStates, with _notePressCount counting overlapping presses and
 * _externallyPressedNotes recording which channels hold a note. Touches become GestureDrag objects
 * kept in _activeGestures. In range edit mode those gestures and the arrow keys move, resize or
 * transpose the selected KeyRange and report each change through the Range callbacks.
 */
using System.Linq;
using Obvolio;
using Obvolio.Utils;
using System;
using Topten.GuiKit;
using Topten.GuiKit.Primitives;
using System.Collections.Generic;

namespace Obvolio
{
    /// <summary>
    /// Key geometry is in points: white keys sit at their white-note index times _keySeparation
    /// from Note0XCoord, which is where MIDI note 0 would be drawn even when it is scrolled or
    /// trimmed off the left edge.
    /// </summary>
    public class OnscreenKeyboard : View
    {
        /// <summary>
        /// Starts with octaves 4 and 5 active, so with the mapping in MapKeyCodeToNote the Z key
        /// plays note 48 and the Q key plays note 60.
        /// </summary>
        public OnscreenKeyboard()
        {
            ThemeClass = "OnscreenKeyboard";
            TakesFocus = true;
            TabStop = true;
            Width = -1;
            Height = -1;

            _activeOctaveA = 4;
            _activeOctaveB = 5;
        }

        // Properties
        public int KeyMin
        {
            get => _keyMin;
            // A change forces UpdateMetrics to rebuild the key bitmap; the value is normalized
            // there, not here, so on the next draw it may be swapped with KeyMax, clamped to
            // 0..126 or moved down off a black key.
            set
            {
                if (_keyMin != value)
                {
                    _keyMin = value;
                    InvalidateMetrics();
                    Invalidate();
                }
            }
        }

        public int KeyMax
        {
            get => _keyMax;
            // Normalized together with KeyMin in UpdateMetrics: clamped to 1..127 and moved up one
            // note when it lands on a black key.
            set
            {
                if (_keyMax != value)
                {
                    _keyMax = value;
                    InvalidateMetrics();
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Compact mode drops the 20-point label strip below the keys, sizes keys from
        /// CompactScaleHeight, stacks range bars in at least two rows with titles, and turns off
        /// hover latching and the octave markers.
        /// </summary>
        public bool CompactMode
        {
            get => _compactMode;
            set
            {
                _compactMode = value;
                // Setting -1 has the same effect as InvalidateMetrics: it will not match the
                // measured height, so the next draw rebuilds the metrics and bitmap.
                _whiteKeyHeight = -1;
                Invalidate();
            }
        }

        /// <summary>
        /// Read only in compact mode, when UpdateMetrics sizes the keys; setting it invalidates
        /// nothing, so a new value shows after the next metrics rebuild.
        /// </summary>
        public double CompactScaleHeight
        {
            get => _compactScaleHeight;
            set => _compactScaleHeight = value;
        }

        public bool Playable
        {
            get => _playable;
            set
            {
                _playable = value;
                // Turning play off releases every pressed or latched note and fires KeyReleased
                // for each, so listeners are not left with notes still sounding.
                if (!_playable)
                {
                    ReleaseAllNotes(true);
                }
                Invalidate();
            }
        }

        public bool RangeEditMode
        {
            get => _rangeEditMode;
            set
            {
                _rangeEditMode = value;
                // Leaving range edit mode also ends transpose mode, which only applies while
                // ranges are being edited.
                if (!_rangeEditMode)
                {
                    _inTransposeMode = false;
                }
                Invalidate();
            }
        }

        public bool ShowMidiNoteNumbers
        {
            get => _showMidiNoteNumbers;
            set
            {
                // The label style is baked into the cached background, so the metrics are
                // invalidated to redraw it.
                if (_showMidiNoteNumbers != value)
                {
                    _showMidiNoteNumbers = value;
                    InvalidateMetrics();
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// One coloured bar drawn over the keys from Min to Max. Row is the stacking row given by
        /// AllocateKeyRangeRows, -1 meaning not yet assigned; Transpose is a semitone shift drawn
        /// as a faded second bar in transpose mode; Target is passed back in every range callback
        /// and is how the selection survives a list refresh.
        /// </summary>
        public class KeyRange
        {
            public int Min;
            public int Max;
            public int Transpose;
            public BasicColor Color;
            public int Row = -1;
            public string Title;
            public object Target;
        }

        public List<KeyRange> KeyRanges
        {
            get => _keyRanges;
            set
            {
                // Replacing the list while a range is dragged or transposed would swap out the
                // objects being edited, so the new list is ignored until the edit ends.
                if (_inRangeDrag || _inTransposeMode)
                    return;

                // A null list is stored as an empty one, so the Count checks elsewhere keep
                // working.
                _keyRanges = value == null ? new List<KeyRange>() : value;
                UpdateKeyRanges();
            }
        }

        /// <summary>
        /// Re-sorts the ranges, optionally clears and reassigns every row, and restores the
        /// selection by matching Target rather than the object, since a fresh list holds new
        /// KeyRange instances for the same targets. Passing false keeps existing rows and only
        /// places ranges whose Row is -1.
        /// </summary>
        public void UpdateKeyRanges(bool reallocateRows = true)
        {
            // Keep track of selected target
            var selTarget = _selectedKeyRange?.Target;

            // Sorting comes before row allocation, so AllocateKeyRangeRows visits the ranges in
            // this order.
            _keyRanges.Sort((a, b) => a.Min >= b.Min ? (a.Max >= b.Max ? 0 : 1) : 1);
            if (reallocateRows && _keyRanges != null)
            {
                foreach (var o in _keyRanges)
                    o.Row = -1;
            }
            AllocateKeyRangeRows();

            // Reselect the same target
            if (selTarget != null && _keyRanges != null)
                _selectedKeyRange = _keyRanges.FirstOrDefault(x => x.Target == selTarget);
            else 
                _selectedKeyRange = null;

            // If the previously selected target is not in the new list, FirstOrDefault leaves
            // nothing selected.
            Invalidate();
        }
        

        public KeyRange SelectedRange
        {
            // Reads as null outside range edit mode even though the stored selection is kept.
            get
            {
                if (!_rangeEditMode)
                    return null;
                return _selectedKeyRange;
            }

            set
            {
                // Only a range already in KeyRanges can be selected; any other value, null
                // included, is ignored.
                if (_keyRanges.Contains(value))
                {
                    _selectedKeyRange = value;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Matches by reference on Target and returns null when no range carries it.
        /// </summary>
        public KeyRange GetKeyRangeForTargetObject(object target)
        {
            return _keyRanges.FirstOrDefault(x => x.Target == target);
        }

        public event Action ActiveOctavesChanged;

        /// <summary>
        /// Refused while any key shows Pressed, because key-up events are mapped to notes through
        /// the current octaves and a change mid-press would release a different note than the one
        /// played. ActiveOctavesChanged is raised only on an actual change.
        /// </summary>
        public void SetActiveOctaves(int a, int b)
        {
            if (_activeOctaveA == a && _activeOctaveB == b)
                return;

            for (int i=0; i< KeyCount; i++)
            {
                if ((_keyStates[i] & KeyState.Pressed) != 0)
                    return;
            }

            _activeOctaveA = a;
            _activeOctaveB = b;

            Invalidate();
            ActiveOctavesChanged?.Invoke();
        }

        public int ActiveOctaveLower
        {
            get
            {
                return _activeOctaveA;
            }
        }

        public int ActiveOctaveUpper
        {
            get
            {
                return _activeOctaveB;
            }
        }

        /// <summary>
        /// Moves both octaves together, keeping them adjacent; ignored unless both this octave and
        /// the one above it overlap the shown key range.
        /// </summary>
        void SetActiveOctave(int octave)
        {
            // Both octaves visible required
            if (!IsOctaveVisible(octave) || !IsOctaveVisible(octave + 1))
                return;

            SetActiveOctaves(octave, octave + 1);
        }

        /// <summary>
        /// Moves only the lower octave, so the two octaves need not stay adjacent or in order.
        /// </summary>
        void SetActiveLowerOctave(int octave)
        {
            // Octave must be visible
            if (!IsOctaveVisible(octave))
                return;

            SetActiveOctaves(octave, _activeOctaveB);
        }

        /// <summary>
        /// Moves only the upper octave, with the same visibility rule as the lower one.
        /// </summary>
        void SetActiveUpperOctave(int octave)
        {
            // Octave must be visible
            if (!IsOctaveVisible(octave))
                return;

            SetActiveOctaves(_activeOctaveA, octave);
        }


        /// <summary>
        /// Hot only changes highlighting, and Invalidate runs only when the flag actually flips.
        /// note indexes _keyStates directly, so it must be 0..127.
        /// </summary>
        public void SetNoteHot(int note, bool hot)
        {
            var oldState = _keyStates[note];
            var newState = hot ? oldState | KeyState.Hot : oldState & ~KeyState.Hot;
            if (newState != oldState)
            {
                _keyStates[note] = newState;
                Invalidate();
            }
        }

        /// <summary>
        /// Latches or unlatches a note: the first call marks it Held and fires KeyPressed, the next
        /// clears it and fires KeyReleased. The velocity is kept as the one used for
        /// computer-keyboard notes.
        /// </summary>
        public void ToggleNoteHeld(int note, int velocity)
        {
            if ((_keyStates[note] & KeyState.Held) == 0)
            {
                _keyStates[note] |= KeyState.Held;
                OnKeyPressed(note, velocity);
                _keyPressVelocity = velocity;
            }
            else
            {
                _keyStates[note] &= ~KeyState.Held;
                OnKeyReleased(note);
            }
            Invalidate();
        }

        /// <summary>
        /// With fire set, KeyReleased goes out for every note that is pressed or latched before all
        /// state is zeroed. Press counts and external channel masks are cleared too, so later
        /// releases of those notes are ignored by ShowNotePressed.
        /// </summary>
        public void ReleaseAllNotes(bool fire)
        {
            for (int i = 0; i < _keyStates.Length; i++)
            {
                if (fire && (_keyStates[i] & (KeyState.Pressed | KeyState.Held)) != 0)
                    OnKeyReleased(i);
                _keyStates[i] = KeyState.Normal;
            }
            for (int i = 0; i < _notePressCount.Length; i++)
                _notePressCount[i] = 0;
            for (int i = 0; i < _externallyPressedNotes.Length; i++)
                _externallyPressedNotes[i] = 0;
            Invalidate();
        }

        /// <summary>
        /// Shows notes sounding elsewhere as Hot highlights. Each note keeps a 16-bit mask of the
        /// channels holding it; the highlight is set when the first channel presses and cleared
        /// only when the last releases. Example: channels 0 and 3 press note 60, giving mask
        /// 0b1001; releasing channel 0 leaves 0b1000, so the key stays hot.
        /// </summary>
        public void TrackNote(int noteNumber, int channel, bool press)
        {
            if (noteNumber < 0 || noteNumber > 127)
                return;

            var channelBit = (ushort)(1 << channel);
            if (press)
            {
                if (_externallyPressedNotes[noteNumber] == 0)
                    SetNoteHot(noteNumber, true);
                _externallyPressedNotes[noteNumber] |= channelBit;
            }
            else
            {
                _externallyPressedNotes[noteNumber] &= (ushort)~channelBit;
                if (_externallyPressedNotes[noteNumber] == 0)
                    SetNoteHot(noteNumber, false);
            }
        }


        /// <summary>
        /// True for points in the label and octave-bar strip under the white keys.
        /// </summary>
        public bool IsPointBelowKeys(Vector pt)
        {
            return pt.Y >= _whiteKeyHeight;
        }

        //  -- implementation ---
        public bool HandleKeyEvent(Key key, bool overridePlayable)
        {
            // Handles note, sustain, octave and scroll keys and returns true when the key was
            // consumed; overridePlayable lets a caller play notes even with Playable off. While K
            // is held, or whenever Alt is down, nothing is handled and false is returned.
            if (Topten.GuiKit.Keyboard.IsLetterPressed('K'))
                return false;
            bool shift = Topten.GuiKit.Keyboard.IsKeyPressed(Keys.ShiftKey);
            bool ctrl = Topten.GuiKit.Keyboard.IsKeyPressed(Keys.ControlKey);
            bool alt = Topten.GuiKit.Keyboard.IsKeyPressed(Keys.Menu);

            if (alt)
                return false;

            if (key.EventKind == KeyEventKind.KeyDown)
            {
                // Play note
                if (!ctrl && (_playable || overridePlayable))
                {
                    int midiNote = MapKeyCodeToMidiKey((int)key.KeyCode);
                    // FromKeyboard stays set while the key is down, so auto-repeat KeyDown events
                    // do not retrigger the note. Velocity is the last touch velocity raised to at
                    // least 40, so with the default of 80 keyboard notes play at 80.
                    if (midiNote >= 0 && !_keyStates[midiNote].HasFlag(KeyState.FromKeyboard))
                    {
                        ShowNotePressed(midiNote, true, true);
                        OnKeyPressed(midiNote, _keyPressVelocity < 40 ? 40 : _keyPressVelocity);
                    }
                }

                // A note key still falls through to this switch; letters land in default, which
                // consumes them when playing is allowed.
                switch (key.KeyCode)
                {
                    case Keys.Escape:
                        return false;

                    case Keys.ShiftKey:
                        // Ignore shift key repeats, allow repeats for playing keys
                        if (!_shiftPressed && (_playable || overridePlayable))
                        {
                            _shiftPressed = true;
                            OnSustainPressed();
                        }
                        return true;


                    // Down lowers the active pair by one octave; with Shift only the upper octave
                    // moves, with Ctrl only the lower. Each setter checks visibility and refuses
                    // while keys are pressed.
                    case Keys.KeyDown:
                    case Keys.PageDown:
                        if (shift)
                            SetActiveUpperOctave(_activeOctaveB - 1);
                        else if (ctrl)
                            SetActiveLowerOctave(_activeOctaveA - 1);
                        else
                            SetActiveOctave(_activeOctaveA - 1);
                        return true;

                    case Keys.KeyUp:
                    case Keys.PageUp:
                        if (shift)
                            SetActiveUpperOctave(_activeOctaveB + 1);
                        else if (ctrl)
                            SetActiveLowerOctave(_activeOctaveA + 1);
                        else
                            SetActiveOctave(_activeOctaveA + 1);
                        return true;

                    // Scrolls one white key at a time, starting from the clamped
                    // EffectiveScrollOffset instead of the raw stored offset, so repeated presses
                    // past an end do not build up unseen offset. In range edit mode the arrows are
                    // left to the caller.
                    case Keys.KeyLeft:
                        if (_rangeEditMode)
                            return false;
                        _scrollOffset = EffectiveScrollOffset + _whiteKeyWidth;
                        Invalidate();
                        return true;

                    case Keys.KeyRight:
                        if (_rangeEditMode)
                            return false;
                        _scrollOffset = EffectiveScrollOffset - _whiteKeyWidth;
                        Invalidate();
                        return true;

                    default:
                        {
                            // Hush all
                            if (key.CharCode == 'A')
                            {
                                // The A key releases every note with events when playing is
                                // allowed, and the key is consumed either way.
                                if (_playable || overridePlayable)
                                    ReleaseAllNotes(true);
                                return true;
                            }

                            // Any other key is consumed when notes can play and Ctrl is up, so
                            // letters do not reach other handlers; otherwise the method falls
                            // through to false.
                            if (ctrl || !(_playable || overridePlayable))
                                break;
                            return true;
                        }
                }
            }
            else
            {
                // Stop play?
                int midiNote = MapKeyCodeToMidiKey((int)key.KeyCode);
                // Key up maps through the same active octaves as key down, which is why octave
                // changes are blocked while notes are pressed. The release event fires before the
                // display update.
                if (midiNote >= 0 && (_playable || overridePlayable))
                {
                    OnKeyReleased(midiNote);
                    ShowNotePressed(midiNote, false, true);
                    return true;
                }

                switch (key.KeyCode)
                {
                    case Keys.ShiftKey:
                        // Sustain is released only if this control saw the Shift press, so a Shift
                        // held before focus arrived sends no release.
                        if (_shiftPressed && (_playable || overridePlayable))
                        {
                            _shiftPressed = false;
                            OnSustainReleased();
                        }
                        return true;
                }
            }

            return false;
        }

        protected override void OnGeometryChanged(GeometryFlag flags)
        {
            // Size changes zero _whiteKeyHeight, so the next UpdateMetrics finds a mismatch and
            // rebuilds the bitmap at the new size.
            if ((flags & (GeometryFlag.Bounds | GeometryFlag.ContentBounds)) != 0)
                _whiteKeyHeight = 0;
            base.OnGeometryChanged(flags);
        }

        protected override void OnBroadcast(object obj)
        {
            // A theme update drops the cached range bar drawables, so GetKeyRangeDrawable rebuilds
            // them from the new RangeBar drawable.
            if (obj is int && (int)obj == (int)Broadcasts.ThemeUpdate)
            {
                for (int i = 0; i < _keyRangeImages.Length; i++)
                    _keyRangeImages[i] = null;
                Invalidate();
            }
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            base.OnDraw(ctx);

            // Must run before any coordinate below is used: it normalizes KeyMin and KeyMax and
            // refreshes the key sizes and background bitmap.
            UpdateMetrics();

            double leftKeyXCoord = Note0XCoord;

            // Draw the background
            ctx.DrawBitmap(_backgroundImage, new Vector(LeftMostKeyXCoord, 0));

            // Active keys            
            for (int i = _keyMin; i <= _keyMax; i++)
            {
                if (_keyStates[i] == KeyState.Normal)
                    continue;

                // Only keys whose state is not Normal are drawn over the cached background. Their
                // x is the white-note index times _keySeparation: note 64 gives semitone 4 and
                // white index 2, so it sits at (7*5+2)*sep from Note0XCoord.
                var semitone = i % 12;
                var index = _whiteKeyMap[semitone];
                if (index >= 0)
                {
                    var whiteDrawable = DrawableForKeyState(_keyStates[i]) ?? _themeData.WhiteKey;
                    ctx.DrawDrawable(whiteDrawable, new Rectangle(leftKeyXCoord + (7 * (i / 12) + index) * _keySeparation, -1, _whiteKeyWidth, _whiteKeyHeight + 1));
                }
            }

            for (int i = _keyMin; i <= _keyMax; i++)
            {
                int semitone = i % 12;
                var index = _blackKeyMap[semitone];
                if (index >= 0)
                {
                    // A black key is redrawn when either white neighbour has a state too, because
                    // highlighted white keys are drawn over the background's black keys and would
                    // otherwise cover them.
                    if (_keyStates[i - 1] != KeyState.Normal || _keyStates[i] != KeyState.Normal || (i + 1 < KeyCount && _keyStates[i + 1] != KeyState.Normal))
                    {
                        var blackDrawable = DrawableForKeyState(_keyStates[i]) ?? _themeData.BlackKey;
                        ctx.DrawDrawable(blackDrawable, new Rectangle(leftKeyXCoord + _blackKeyOffset + (7 * (i / 12) + index) * _keySeparation, -1, _blackKeyWidth, _blackKeyHeight + 1));
                    }
                }
            }

            // Key ranges
            if (_keyRanges.Count > 0)
            {
                // Layout metrics
                var rowCount = _keyRanges.Max(x => x.Row) + 1;
                // Bars share the band between the bottom of the black keys and the bottom of the
                // white keys, divided into at least 5 rows (2 in compact mode), truncated to whole
                // points and never under 3. Example: white 120, black 80, two rows: 40/5 = 8, so
                // row 0's top is 120-1-1*(8+2) = 109 and row 1's is 99.
                double rangeHeight;
                if (_compactMode)
                {
                    rangeHeight = (int)((_whiteKeyHeight - _blackKeyHeight - 8) / Math.Max(rowCount, 2));
                }
                else
                {
                    rangeHeight = (int)((_whiteKeyHeight - _blackKeyHeight) / Math.Max(rowCount, 5));
                }
                if (rangeHeight < 3)
                    rangeHeight = 3;


                foreach (var range in _keyRanges)
                {
                    // Get screen coords
                    KeyRangeToScreen(range.Min, range.Max, out var left, out var right);
                    // KeyRangeToScreen already widens single-note ranges by 5 points on each side,
                    // so those still get a bar here.
                    if (left == right)
                        continue;

                    // In transpose mode only the selected range is shown, moved to row 0 so its
                    // faded transposed copy can sit in row 1 above it.
                    if (_inTransposeMode && range != _selectedKeyRange)
                        continue;

                    var row = _inTransposeMode ? 0 : range.Row;
                    var top = _whiteKeyHeight - 1 - (row + 1) * (rangeHeight + 2);

                    // Draw the bar
                    var rect = new Rectangle(left, top, right - left, rangeHeight);
                    // Called for its caching side effect, so the array slot read on the next line
                    // is filled.
                    GetKeyRangeDrawable(range.Color);
                    ctx.DrawDrawable(_keyRangeImages[(int)range.Color], rect);

                    // Titles are drawn only in compact mode and only when the bar is taller than
                    // the range font.
                    if (_compactMode && !string.IsNullOrEmpty(range.Title) && (rect.Height > _themeData.RangeFont.Size))
                        ctx.DrawText(range.Title, rect, _themeData.RangeFont, _themeData.RangeTextColor, Gravity.Center, 1);

                    // Draw edit handles
                    if (_rangeEditMode)
                    {
                        var opt = new DrawableOptions()
                        {
                            ControlState = range == _selectedKeyRange ? ControlState.Enabled | ControlState.Focused : ControlState.Enabled,
                        };

                        // Handles default to 15 by 15 when the theme drawable has no size; they
                        // are centred on each end of the bar and snapped to the display's pixel
                        // grid, and HitTestKeyRanges builds the same rectangles.
                        Size sizeHandle = _themeData.RangeHandle.PointSize ?? new Size(15, 15);
                        double handleTop = SnapExtensions.Snap(top + rangeHeight / 2 - sizeHandle.Height / 2, DpiContent);
                        ctx.DrawDrawable(_themeData.RangeHandle, new Rectangle(SnapExtensions.Snap(left - sizeHandle.Width / 2, DpiContent), handleTop, sizeHandle.Width, sizeHandle.Height), opt);
                        ctx.DrawDrawable(_themeData.RangeHandle, new Rectangle(SnapExtensions.Snap(right - sizeHandle.Width / 2, DpiContent), handleTop, sizeHandle.Width, sizeHandle.Height), opt);

                        // Transpose mode?
                        if (_inTransposeMode)
                        {
                            // Faded copy at the transposed position, in row 1 above the bar, at
                            // one third opacity.
                            KeyRangeToScreen(range.Min + range.Transpose, range.Max + range.Transpose, out left, out right);

                            top = _whiteKeyHeight - 1 - (2) * (rangeHeight + 2);
                            var rangeOpt = new DrawableOptions
                            {
                                Alpha = 0.33f
                            };
                            ctx.DrawDrawable(GetKeyRangeDrawable(range.Color), new Rectangle(left, top, right - left, rangeHeight), rangeOpt);
                        }
                    }
                }
            }

            // Octave proximity marks
            if (!_compactMode && _playable && IsInteractive)
            {
                // Each active octave gets a 3-point bar in the label strip across its seven white
                // keys, inset 3 points on the left and 2 on the right; octave n starts at
                // Note0XCoord + n*7*_keySeparation.
                var octaveBarDrawable = _themeData.OctaveBar;
                if (IsOctaveVisible(_activeOctaveA))
                    ctx.DrawDrawable(octaveBarDrawable, new Rectangle(leftKeyXCoord + _activeOctaveA * _keySeparation * 7 + 3, _whiteKeyHeight + 3, _keySeparation * 7 - 5, 3), ControlState);
                if (IsOctaveVisible(_activeOctaveB))
                    ctx.DrawDrawable(octaveBarDrawable, new Rectangle(leftKeyXCoord + _activeOctaveB * _keySeparation * 7 + 3, _whiteKeyHeight + 3, _keySeparation * 7 - 5, 3), ControlState);
            }
        }

        protected override void OnSetCursor(Vector pt)
        {
            if (_rangeEditMode)
            {
                KeyRange kr;
                KeyRangePart part;
                if (HitTestKeyRanges(pt, out kr, out part))
                {
                    // Over a range handle the cursor shows horizontal resizing; over a bar it
                    // shows moving.
                    if (part == KeyRangePart.LeftHandle || part == KeyRangePart.RightHandle)
                        SetCursor(CursorKind.HSplit);
                    else
                        SetCursor(CursorKind.SizeAll);
                    return;
                }
            }

            base.OnSetCursor(pt);
        }

        protected override void OnFocusPresenceChanged()
        {
            // After focus is lost, key-up events for held computer keys will not arrive here, so
            // those notes are released and cleared now, along with sustain and transpose mode.
            if (ActiveFocusPresence == Presence.None)
            {
                for (int i = 0; i < _keyStates.Length; i++)
                {
                    if (_keyStates[i].HasFlag(KeyState.FromKeyboard))
                    {
                        OnKeyReleased(i);
                        ShowNotePressed(i, false, true);
                    }
                }
                if (_shiftPressed && _playable)
                {
                    _shiftPressed = false;
                    OnSustainReleased();
                }
                if (_inTransposeMode)
                {
                    _inTransposeMode = false;
                }
            }
            Invalidate();
            base.OnFocusPresenceChanged();
        }

        protected override void OnKey(Key key)
        {
            // Key range edit mode
            if (_rangeEditMode)
            {
                if (key.EventKind == KeyEventKind.KeyDown)
                {
                    switch (key.KeyCode)
                    {
                        case Keys.Tab:
                            {
                                if (_keyRanges.Count > 0)
                                {
                                    // Tab cycles forward and Shift+Tab back; adding Count keeps
                                    // the sum non-negative before the modulo. With three ranges
                                    // and none selected, IndexOf gives -1, so Tab selects index 0
                                    // and Shift+Tab index 1.
                                    var idx = (_keyRanges.IndexOf(_selectedKeyRange) + _keyRanges.Count + (Topten.GuiKit.Keyboard.IsKeyPressed(Keys.ShiftKey) ? -1 : 1)) % _keyRanges.Count;
                                    _selectedKeyRange = _keyRanges[idx];
                                    Invalidate();
                                }

                                return;
                            }

                        case Keys.Return:
                            {
                                // Enter reports the selected range the same way a double click
                                // does.
                                if (_selectedKeyRange != null)
                                    RangeDoubleClicked?.Invoke(_selectedKeyRange.Target);
                                return;
                            }

                        case Keys.ControlKey:
                            {
                                if (_rangeEditMode)
                                {
                                    // Holding Ctrl enters transpose mode until its key-up below;
                                    // the arrows then change Transpose instead of Min and Max.
                                    _inTransposeMode = true;
                                    Invalidate();
                                }
                                return;
                            }

                        case Keys.KeyLeft:
                        case Keys.KeyRight:
                            {
                                if (_selectedKeyRange != null)
                                {
                                    if (_inTransposeMode)
                                    {
                                        SetSelectedRangeTranspose(_selectedKeyRange.Transpose + (key.KeyCode == Keys.KeyRight ? 1 : -1));
                                    }
                                    else
                                    {
                                        int min = _selectedKeyRange.Min;
                                        int max = _selectedKeyRange.Max;

                                        // Shift+arrow resizes by moving Max only, keeping Max at
                                        // least Min+1 and at most 127.
                                        if (Topten.GuiKit.Keyboard.IsKeyPressed(Keys.ShiftKey))
                                        {
                                            if (key.KeyCode == Keys.KeyLeft && max > min + 1)
                                                max--;
                                            if (key.KeyCode == Keys.KeyRight && max < 127)
                                                max++;
                                        }
                                        else
                                        {
                                            // Plain arrows shift the whole range one semitone,
                                            // stopping when Min would drop below 0 or Max rise
                                            // above 127.
                                            if (key.KeyCode == Keys.KeyLeft && min > 0)
                                            {
                                                min--;
                                                max--;
                                            }
                                            if (key.KeyCode == Keys.KeyRight && max < 127)
                                            {
                                                min++;
                                                max++;
                                            }
                                        }

                                        MoveSelectedRange(min, max);
                                    }
                                }
                                return;
                            }
                    }
                }


                if (key.EventKind == KeyEventKind.KeyUp)
                {
                    switch (key.KeyCode)
                    {
                        case Keys.ControlKey:
                            {
                                if (_inTransposeMode)
                                {
                                    _inTransposeMode = false;
                                    Invalidate();
                                }
                                return;
                            }
                    }
                }

            }

            // Keys not consumed by range editing, including every key-up other than Ctrl, go on to
            // note, octave and scroll handling.
            HandleKeyEvent(key, false);
        }

        protected override void OnTouch(Touch touch)
        {
            // Work out the target key
            var pt = touch.ViewPoint(this);
            // -1 when the point is below the keys, left of note 0 or outside KeyMin..KeyMax.
            int key = HitTestKey(pt);

            // A hover that starts over the control selects the range under it in edit mode, or
            // otherwise latches or unlatches the note under it in non-compact interactive mode;
            // hovers never start gestures.
            if (touch.Kind == TouchKind.Hover && touch.State == TouchState.Start)
            {
                if (_rangeEditMode)
                {
                    KeyRange kr;
                    KeyRangePart part;
                    if (_rangeEditMode && HitTestKeyRanges(pt, out kr, out part))
                    {
                        _selectedKeyRange = kr;
                        Invalidate();
                    }

                }
                else
                {
                    if (IsInteractive && !CompactMode && key >= 0)
                    {
                        ToggleNoteHeld(key, GetVelocityOfTouch(touch));
                    }
                }
                return;
            }

            // A primary press picks one behaviour: range drag or scroll when not playable or
            // editing ranges, note play on a key, or octave selection in the strip below the keys.
            if (touch.IsPrimary && touch.State == TouchState.Start)
            {
                // Make sure keyboard gets the keyboard focus
                TakeFocus(true);

                if (!_playable || _rangeEditMode)
                {
                    // Clicks on key ranges - select and start range drag
                    KeyRange kr;
                    KeyRangePart part;
                    if (_rangeEditMode && HitTestKeyRanges(pt, out kr, out part))
                    {
                        // A double tap reports the range and cancels the touch so no drag starts.
                        if (touch.TapCount == 2)
                        {
                            RangeDoubleClicked?.Invoke(kr.Target);
                            touch.Update(TouchState.Canceled);
                        }
                        else
                        {
                            AddGesture(CreateRangeDragGesture(touch));
                        }
                    }
                    else
                    {
                        // Scroll background
                        AddGesture(CreateScrollDragGesture(touch));
                    }
                }
                else if (key >= 0)
                {
                    // Play the note
                    if (Topten.GuiKit.Keyboard.IsKeyPressed(Keys.ControlKey))
                    {
                        // Ctrl-click latches the note instead of playing it only for the length of
                        // the press.
                        ToggleNoteHeld(key, GetVelocityOfTouch(touch));
                        touch.Update(TouchState.Canceled);
                    }
                    else
                    {
                        AddGesture(CreatePlayNoteGesture(touch));
                    }
                }
                else if (pt.Y > _whiteKeyHeight)
                {
                    // Click in the bottom bar
                    int octave = (int)((pt.X - Note0XCoord) / (_keySeparation * 7));
                    // The octave index is the x offset from note 0 divided by seven white keys,
                    // e.g. 700 points with a 20-point separation gives 700/140 = 5.
                    if (Topten.GuiKit.Keyboard.IsKeyPressed(Keys.ShiftKey))
                    {
                        SetActiveUpperOctave(octave);
                        touch.Update(TouchState.Canceled);
                    }
                    else if (Topten.GuiKit.Keyboard.IsKeyPressed(Keys.ControlKey))
                    {
                        SetActiveLowerOctave(octave);
                        touch.Update(TouchState.Canceled);
                    }
                    else
                    {
                        // Clicking an octave that is not already active moves both octaves there;
                        // the same press also starts a scroll drag.
                        if (_activeOctaveA != octave && _activeOctaveB != octave)
                        {
                            SetActiveOctave(octave);
                        }

                        AddGesture(CreateScrollDragGesture(touch));
                    }
                }

            }

            // Every touch update, including the start just handled, goes to all active gestures,
            // so a gesture added above also receives its own starting touch.
            UpdateGestures(touch);

            base.OnTouch(touch);
        }

        /// <summary>
        /// Filled by GetThemeClass in OnLoadTheme; the field initializers give black as the text
        /// and divider colours.
        /// </summary>
        class ThemeData
        {
            public IDrawable WhiteKey;
            public IDrawable MiddleCKey;
            public IDrawable BlackKey;
            public IDrawable HighlightedKey;
            public IDrawable PressedKey;
            public IDrawable OctaveBar;
            public IDrawable RangeHandle;
            public IDrawable RangeBar;

            public Font RangeFont;
            public Color RangeTextColor = Color.Black;

            public Font OctaveLabelFont;
            public Color OctaveLabelTextColor = Color.Black;
            public Color OctaveLabelDividerColor = Color.Black;
        }

        protected override void OnLoadTheme()
        {
            base.OnLoadTheme();

            _themeData = GetThemeClass<ThemeData>();
            // Zeroing the cached height forces a background rebuild with the new drawables.
            _whiteKeyHeight = 0;
        }


        protected virtual void OnKeyPressed(int key, int velocity)
        {
            // Subclasses can override these hooks; the base versions only forward to the matching
            // callback fields.
            KeyPressed?.Invoke(key, velocity);
        }

        protected virtual void OnKeyAfterTouch(int key, int velocity)
        {
            KeyAfterTouch?.Invoke(key, velocity);
        }
        protected virtual void OnKeyReleased(int key)
        {
            KeyReleased?.Invoke(key);
        }

        protected virtual void OnSustainPressed()
        {
            SustainPressed?.Invoke();
        }

        protected virtual void OnSustainReleased()
        {
            SustainReleased?.Invoke();
        }

        /// <summary>
        /// Plain delegate fields rather than events, so assigning one replaces any handler already
        /// set. KeyPressed and KeyAfterTouch take (note, velocity); RangeDragged takes (target,
        /// min, max) and RangeTransposed takes (target, transpose).
        /// </summary>
        public Action<int, int> KeyPressed;
        public Action<int, int> KeyAfterTouch;
        public Action<int> KeyReleased;
        public Action SustainPressed;
        public Action SustainReleased;
        public Action<object> StartRangeDrag;
        public Action<object> EndRangeDrag;
        public Action<object, int, int> RangeDragged;
        public Action<object, int> RangeTransposed;
        public Action<object> RangeDoubleClicked;
        private int _keyMin;
        private int _keyMax = 127;
        private bool _showMidiNoteNumbers;
        private bool _compactMode;
        private double _compactScaleHeight;
        private bool _rangeEditMode;
        private bool _playable = true;
        private List<KeyRange> _keyRanges = new List<KeyRange>();
        private KeyRange _selectedKeyRange;
        private Bitmap _backgroundImage;
        /// <summary>
        /// Also serves as the staleness marker for all metrics: 0 or -1 marks them out of date, and
        /// UpdateMetrics rebuilds only when it differs from the height derived from the content
        /// bounds.
        /// </summary>
        private double _whiteKeyHeight;
        /// <summary>
        /// Width of the white keys below KeyMin that are not drawn; subtracting it from the
        /// bitmap's left edge gives Note0XCoord.
        /// </summary>
        private double _widthHiddenLeftKeys;
        private double _blackKeyHeight;
        private double _whiteKeyWidth;
        private double _blackKeyWidth;
        private double _keySeparation;
        private double _blackKeyOffset;
        /// <summary>
        /// Raw offset from user scrolling; LeftMostKeyXCoord clamps it where it is used, so it can
        /// hold values past either end.
        /// </summary>
        private double _scrollOffset;
        /// <summary>
        /// Per-note bitmask of the channels currently holding the note, kept by TrackNote.
        /// </summary>
        private ushort[] _externallyPressedNotes = new ushort[KeyCount];
        // Octaves selected on screen keyboard
        // These are the octave numbers (eg: 3,4) not the note number (36,48)
        private int _activeOctaveA;
        private int _activeOctaveB;
        private const int KeyCount = 128;
        /// <summary>
        /// Per-note state flags indexed by MIDI note 0..127.
        /// </summary>
        private KeyState[] _keyStates = new KeyState[KeyCount];
        /// <summary>
        /// Range bar drawables cached by BasicColor, indexed by (int)color.
        /// </summary>
        private IDrawable[] _keyRangeImages = new IDrawable[15];
        private bool _shiftPressed;
        private bool _inTransposeMode;
        /// <summary>
        /// True between StartDrag and FinishDrag of a range drag; it blocks a second range drag and
        /// any KeyRanges replacement.
        /// </summary>
        private bool _inRangeDrag;
        /// <summary>
        /// Velocity for computer-keyboard notes, updated by touches and latching.
        /// </summary>
        int _keyPressVelocity = 80;
        /// <summary>
        /// Flags combine: Hot marks a note held on some external channel, Pressed means at least
        /// one press is active, Held means latched and FromKeyboard marks a press from the computer
        /// keyboard. DrawableForKeyState gives Pressed priority over the rest.
        /// </summary>
        [Flags]
        enum KeyState
        {
            Normal = 0,
            Hot = 1,
            Pressed = 2,
            Held = 4,
            FromKeyboard = 8,
        }

        /// <summary>
        /// Semitone within an octave to its white-key index 0..6, or -1 for black keys.
        /// </summary>
        private static int[] _whiteKeyMap = new int[12] {
            //! Map of Semitone -> White Note
            0,  -1,  1, -1,  2, 3, -1,  4, -1, 5, -1, 6
         };

        /// <summary>
        /// For each black key, the index of the white key to its left: F sharp gives 3 (F) and A
        /// sharp gives 5 (A). Drawing adds _blackKeyOffset to that white key's x, so the black key
        /// straddles its boundary with the next white key.
        /// </summary>
        static int[] _blackKeyMap = new int[12] {
            //! Map of Semitone -> Black Note
            -1, 0, -1, 1, -1, -1, 3, -1, 4, -1, 5, -1
         };

        /// <summary>
        /// Inverse of _whiteKeyMap, from white-key index 0..6 to semitone.
        /// </summary>
        static int[] _whiteKeyIndexMap = new int[7]
        {
            0, 2, 4, 5, 7, 9, 11
        };

        ThemeData _themeData;

        /// <summary>
        /// Gestures remove themselves from this list through the Finished callback set in
        /// AddGesture.
        /// </summary>
        private List<Gesture> _activeGestures = new List<Gesture>();
        /// <summary>
        /// Active presses per note from touches and computer keys; Pressed is cleared only when the
        /// count drops back to zero.
        /// </summary>
        private int[] _notePressCount = new int[KeyCount];

        /// <summary>
        /// Which part of a range a point hit; Transpose is the faded copy shown in transpose mode.
        /// </summary>
        enum KeyRangePart
        {
            LeftHandle,
            Bar,
            RightHandle,
            Transpose,
        }

        /// <summary>
        /// Uses the same layout as OnDraw but always places the range in its own row, whatever the
        /// transpose mode. The list must not be empty, because Max throws on an empty sequence.
        /// </summary>
        public Rectangle GetKeyRangeRect(KeyRange range)
        {
            var rowCount = _keyRanges.Max(x => x.Row) + 1;
            double rangeHeight;
            if (_compactMode)
            {
                rangeHeight = (int)((_whiteKeyHeight - _blackKeyHeight - 8) / Math.Max(rowCount, 2));
            }
            else
            {
                rangeHeight = (int)((_whiteKeyHeight - _blackKeyHeight) / Math.Max(rowCount, 5));
            }
            if (rangeHeight < 3)
                rangeHeight = 3;
            KeyRangeToScreen(range.Min, range.Max, out var left, out var right);

            var top = _whiteKeyHeight - 1 - (range.Row + 1) * (rangeHeight + 2);
            return new Rectangle(left, top, right - left, rangeHeight);
        }

        void InvalidateMetrics()
        {
            _whiteKeyHeight = -1;
        }

        void UpdateMetrics()
        {
            // Normalize the key range
            if (_keyMin > _keyMax)
            {
                int temp = _keyMin;
                _keyMin = _keyMax;
                _keyMax = temp;
            }
            // After the swap, the range is forced to span at least two notes and clamped so that
            // KeyMin is 0..126 and KeyMax is 1..127.
            if (_keyMax == _keyMin)
                _keyMax = _keyMin + 1;
            if (_keyMin < 0)
                _keyMin = 0;
            if (_keyMin > 126)
                _keyMin = 126;
            if (_keyMax < 1)
                _keyMax = 1;
            if (_keyMax > 127)
                _keyMax = 127;

            // Don't start or end on a black key
            bool sharp;
            // Both ends are widened to white keys: a black KeyMin moves down one and a black
            // KeyMax up one, so 61..70 becomes 60..71.
            MidiNoteToWhiteNoteNumber(_keyMin, out sharp);
            if (sharp)
                _keyMin--;
            MidiNoteToWhiteNoteNumber(_keyMax, out sharp);
            if (sharp)
                _keyMax++;

            // Already up to date?
            double whiteKeyHeight = ContentBounds.Height - (_compactMode ? 0 : 20);
            // Non-compact mode reserves 20 points under the keys for labels and octave bars.
            // Everything below runs only when this height changed or was invalidated.
            if (_whiteKeyHeight == whiteKeyHeight)
                return;

            if (_backgroundImage != null)
            {
                _backgroundImage.Dispose();
                _backgroundImage = null;
            }

            _whiteKeyHeight = whiteKeyHeight;

            // White-note indices of the two ends; MIDI 60 is index 35 (5*7).
            int firstWhiteNote = MidiNoteToWhiteNoteNumber(_keyMin);
            int lastWhiteNote = MidiNoteToWhiteNoteNumber(_keyMax);

            // Key metrics
            if (_compactMode)
            {
                // Compact keys take their width from CompactScaleHeight minus 20 at a 14:56
                // width-to-height ratio; black keys are a sixth of the content height and at least
                // 6 points.
                _whiteKeyWidth = SnapExtensions.Snap((_compactScaleHeight - 20) * 14 / 56, DpiContent);
                _blackKeyHeight = ContentBounds.Height / 6;
                if (_blackKeyHeight < 6)
                    _blackKeyHeight = 6;
            }
            else
            {
                // White keys are a quarter as wide as they are tall and black keys two thirds as
                // tall: height 120 gives width 30 and black height 80. Black width is 7/12 of a
                // white key, 17.5 before snapping.
                _whiteKeyWidth = SnapExtensions.Snap(_whiteKeyHeight * 14 / 56, DpiContent);
                _blackKeyHeight = SnapExtensions.Snap(_whiteKeyHeight * 2 / 3, DpiContent);
            }
            _blackKeyWidth = SnapExtensions.Snap(_whiteKeyWidth * 7 / 12, DpiContent);
            // Keys are placed 1/DpiContent closer together than their width, so neighbouring keys
            // overlap by that amount.
            _keySeparation = SnapExtensions.Snap(_whiteKeyWidth - (double)((ScaleFactor)1.0 / DpiContent), DpiContent);
            _widthHiddenLeftKeys = firstWhiteNote * _keySeparation;

            // Render the background
            _backgroundImage = new Bitmap(_keySeparation * (lastWhiteNote - firstWhiteNote + 1) + (double)DpiContent, ContentBounds.Height, DpiContent);
            // The bitmap covers just the shown white keys, with firstWhiteNote at x 0, plus
            // DpiContent points of extra width, and the full content height so labels fit under
            // the keys.
            var ctx = _backgroundImage.CreateDrawingContext();

            // White keys
            for (int i = firstWhiteNote; i <= lastWhiteNote; i++)
            {
                ctx.DrawDrawable(_themeData.WhiteKey, new Rectangle(_keySeparation * (i - firstWhiteNote), -1, _whiteKeyWidth, _whiteKeyHeight + 1));
                // White-note index 35 is MIDI 60, which gets the MiddleCKey overlay in compact
                // mode.
                if (i == 35 && _compactMode)
                    ctx.DrawDrawable(_themeData.MiddleCKey, new Rectangle(_keySeparation * (i - firstWhiteNote), -1, _whiteKeyWidth, _whiteKeyHeight + 1));
            }

            // Black keys
            _blackKeyOffset = SnapExtensions.Snap(_keySeparation - _blackKeyWidth / 2, DpiContent);
            // _blackKeyOffset centres each black key on the right edge of the white key before it;
            // the last shown white key gets no black key, because that note would lie past KeyMax.
            for (int i = firstWhiteNote; i <= lastWhiteNote; i++)
            {
                // No black key after E and B
                var whiteIndex = i % 7;
                if (whiteIndex == 2 || whiteIndex == 6)
                    continue;

                if (i != lastWhiteNote)
                    ctx.DrawDrawable(_themeData.BlackKey, new Rectangle(_keySeparation * (i - firstWhiteNote) + _blackKeyOffset, -1, _blackKeyWidth, _blackKeyHeight + 1));
            }

            // Labels below the keys
            if (!_compactMode)
            {
                if (ShowMidiNoteNumbers)
                {
                    // When keys are narrower than 25 points, only each octave's C is labelled with
                    // its note number; otherwise every white key is. Both styles add a 1-point
                    // divider at each C inside the shown range.
                    if (_keySeparation < 25)
                    {
                        // Note number of each octave
                        for (int octave = 0; octave <= 10; octave++)
                        {
                            if (octave * 7 >= firstWhiteNote && octave * 7 < lastWhiteNote)
                            {
                                double x = (octave * 7 - firstWhiteNote) * _keySeparation;
                                ctx.DrawText((octave * 12).ToString(), new Rectangle(x + 2, _whiteKeyHeight + 3, 40, 17), _themeData.OctaveLabelFont, _themeData.OctaveLabelTextColor, Gravity.Left | Gravity.CenterVertical, 1);
                                ctx.FillRectangle(new Rectangle(x, _whiteKeyHeight + 2, 1, 16), _themeData.OctaveLabelDividerColor);
                            }
                        }
                    }
                    else
                    {
                        // Note number of each white key
                        for (int i = firstWhiteNote; i <= lastWhiteNote; i++)
                        {
                            // Turns the white index back into MIDI: index 37 gives 37/7*12 +
                            // _whiteKeyIndexMap[2] = 60 + 4 = 64.
                            int note = i / 7 * 12 + _whiteKeyIndexMap[i % 7];
                            if (note >= 0 && note <= 127)
                            {
                                double x = (i - firstWhiteNote) * _keySeparation;
                                ctx.DrawText(note.ToString(), new Rectangle(x + 2, _whiteKeyHeight + 3, _keySeparation, 17), _themeData.OctaveLabelFont, _themeData.OctaveLabelTextColor, Gravity.Center, 1);
                            }
                        }

                        // Octave dividers
                        for (int octave = 0; octave <= 10; octave++)
                        {
                            if (octave * 7 >= firstWhiteNote && octave * 7 < lastWhiteNote)
                            {
                                double x = (octave * 7 - firstWhiteNote) * _keySeparation;
                                ctx.FillRectangle(new Rectangle(x, _whiteKeyHeight + 2, 1, 16), _themeData.OctaveLabelDividerColor);
                            }
                        }
                    }
                }
                else
                {
                    // Octave numbers
                    for (int octave = 0; octave <= 10; octave++)
                    {
                        if (octave * 7 >= firstWhiteNote && octave * 7 < lastWhiteNote)
                        {
                            double x = (octave * 7 - firstWhiteNote) * _keySeparation;
                            // The label is octave - 2 + MusicalNote.OctaveOffset, so the numbering
                            // follows whatever offset MusicalNote uses.
                            ctx.DrawText((octave - (1 - MusicalNote.OctaveOffset) - 1).ToString(), new Rectangle(x + 2, _whiteKeyHeight + 3, 40, 17), _themeData.OctaveLabelFont, _themeData.OctaveLabelTextColor, Gravity.Left | Gravity.CenterVertical, 1);
                            ctx.FillRectangle(new Rectangle(x, _whiteKeyHeight + 2, 1, 16), _themeData.OctaveLabelDividerColor);
                        }
                    }
                }
            }

            // Disposing the context ends drawing into the bitmap; the bitmap stays in
            // _backgroundImage until the next rebuild disposes it.
            ctx.Dispose();
        }

        /// <summary>
        /// An octave counts as visible when its first or last note falls within KeyMin..KeyMax:
        /// with 21..108, octave 1 (12..23) and octave 9 (108..119) both count.
        /// </summary>
        bool IsOctaveVisible(int octave)
        {
            int firstNote = octave * 12;
            int lastNote = octave * 12 + 11;
            return (firstNote >= _keyMin && firstNote <= _keyMax) || (lastNote >= _keyMin && lastNote <= _keyMax);
        }

        /// <summary>
        /// Bars run between key centres; a single-note range is widened by 5 points on each side so
        /// it stays visible and can be grabbed.
        /// </summary>
        void KeyRangeToScreen(int min, int max, out double left, out double right)
        {
            left = KeyCenter(min);
            right = KeyCenter(max);
            if (min == max)
            {
                left -= 5;
                right += 5;
            }
        }

        /// <summary>
        /// Black keys return the boundary between their white neighbours. Example: note 60 gives
        /// (35+0)*sep + sep/2, while note 61 is black, so it uses 62's white index and returns
        /// (35+1)*sep. Negative keys return note 0's left edge, and keys above 127 are replaced by
        /// KeyCount.
        /// </summary>
        double KeyCenter(int key)
        {
            if (key < 0)
                return Note0XCoord;
            if (key > 127)
                key = KeyCount;

            int whiteIndex = _whiteKeyMap[key % 12];
            if (whiteIndex >= 0)
                return Note0XCoord + (7 * (key / 12) + whiteIndex) * _keySeparation + _keySeparation / 2;

            // Black key - use the left edge of the next white key
            key++;
            return Note0XCoord + (7 * (key / 12) + _whiteKeyMap[key % 12]) * _keySeparation;
        }

        /// <summary>
        /// Finds the white key under x, converts it to MIDI, then moves to a neighbour whose centre
        /// is nearer. Because black key centres sit on white key boundaries, a point near a
        /// boundary snaps to the black key there: just right of the C/D boundary gives D (62), but
        /// C sharp (61) is closer, so 61.
        /// </summary>
        int KeyFromCoord(double x)
        {
            int whiteNote = (int)((x - Note0XCoord) / _keySeparation);
            if (whiteNote < 0)
                whiteNote = 0;

            int key = whiteNote / 7 * 12 + _whiteKeyIndexMap[whiteNote % 7];

            // Snap to the closest neighbouring key
            if (key > 1 && Math.Abs(x - KeyCenter(key)) > Math.Abs(x - KeyCenter(key - 1)))
                return key - 1;

            if (key < 127)
            {
                if (Math.Abs(x - KeyCenter(key)) > Math.Abs(x - KeyCenter(key + 1)))
                    return key + 1;
            }
            else
            {
                key = 127;
            }

            return key;
        }

        /// <summary>
        /// Handles are tested before bars so a handle wins where they overlap, and the first range
        /// in list order that matches is returned. Bars thinner than a handle are tested at handle
        /// height so they stay easy to hit.
        /// </summary>
        bool HitTestKeyRanges(Vector pt, out KeyRange kr, out KeyRangePart part)
        {
            kr = null;
            part = KeyRangePart.Bar;

            if (_keyRanges.Count == 0)
                return false;

            // Layout metrics
            var rowCount = _keyRanges.Max(x => x.Row) + 1;
            double rangeHeight;
            if (_compactMode)
            {
                rangeHeight = (int)((_whiteKeyHeight - _blackKeyHeight - 8) / Math.Max(rowCount, 2));
            }
            else
            {
                rangeHeight = (int)((_whiteKeyHeight - _blackKeyHeight) / Math.Max(rowCount, 6));
            }
            if (rangeHeight < 3)
                rangeHeight = 3;
            Size sizeHandle = _themeData.RangeHandle.PointSize ?? new Size(15, 15);

            foreach (var range in _keyRanges)
            {
                if (_inTransposeMode && range != _selectedKeyRange)
                    continue;

                // Calculate range
                KeyRangeToScreen(range.Min, range.Max, out var left, out var right);

                if (left == right)
                    continue;

                var row = _inTransposeMode ? 0 : range.Row;
                var top = _whiteKeyHeight - 1 - (row + 1) * (rangeHeight + 2);

                double handleTop = SnapExtensions.Snap(top + rangeHeight / 2 - sizeHandle.Height / 2, DpiContent);

                var leftHandle = new Rectangle(SnapExtensions.Snap(left - sizeHandle.Width / 2, DpiContent), handleTop, sizeHandle.Width, sizeHandle.Height);
                if (leftHandle.Contains(pt))
                {
                    kr = range;
                    part = KeyRangePart.LeftHandle;
                    return true;
                }

                var rightHandle = new Rectangle(SnapExtensions.Snap(right - sizeHandle.Width / 2, DpiContent), handleTop, sizeHandle.Width, sizeHandle.Height);
                if (rightHandle.Contains(pt))
                {
                    kr = range;
                    part = KeyRangePart.RightHandle;
                    return true;
                }

                var rc = new Rectangle(left, rangeHeight < sizeHandle.Height ? handleTop : top, right - left, rangeHeight < sizeHandle.Height ? sizeHandle.Height : rangeHeight);
                if (rc.Contains(pt))
                {
                    kr = range;
                    return true;
                }

                // The faded transposed copy sits one row higher, shifted by Transpose; a hit on it
                // reports the Transpose part.
                if (_inTransposeMode)
                {
                    KeyRangeToScreen(range.Min + range.Transpose, range.Max + range.Transpose, out left, out right);
                    rc.Left = left;
                    rc.Right = right;
                    rc.Top -= rangeHeight + 2;
                    if (rc.Contains(pt))
                    {
                        kr = range;
                        part = KeyRangePart.Transpose;
                        return true;
                    }
                }

            }
            return false;
        }



        /// <summary>
        /// Counts overlapping presses, so a note pressed by two sources stays shown until both
        /// release. A release with a zero count is ignored, and FromKeyboard is cleared on any
        /// keyboard release even if another press remains.
        /// </summary>
        void ShowNotePressed(int note, bool pressed, bool fromKeyboard)
        {
            if (pressed)
            {
                _notePressCount[note]++;
                _keyStates[note] |= KeyState.Pressed;
                if (_notePressCount[note] == 1)
                {
                    Invalidate();
                }
                if (fromKeyboard)
                {
                    _keyStates[note] |= KeyState.FromKeyboard;
                }
            }
            else
            {
                if (_notePressCount[note] > 0)
                {
                    _notePressCount[note]--;
                    if (_notePressCount[note] == 0)
                    {
                        _keyStates[note] &= ~KeyState.Pressed;
                        Invalidate();
                    }
                    if (fromKeyboard)
                    {
                        _keyStates[note] &= ~KeyState.FromKeyboard;
                    }
                }
            }
        }

        // Gesture handling    
        void AddGesture(Gesture gesture)
        {
            if (gesture == null)
                return;

            // The gesture removes itself when it finishes; UpdateGestures walks the list backwards
            // so that removal during Update skips no entry.
            gesture.Finished = (t) =>
            {
                _activeGestures.Remove(gesture);
            };

            _activeGestures.Add(gesture);
        }

        void UpdateGestures(Touch touch)
        {
            for (int i = _activeGestures.Count - 1; i >= 0; i--)
            {
                _activeGestures[i].Update(touch);
            }
        }

        Gesture CreateRangeDragGesture(Touch touch)
        {
            // Only one range drag runs at a time: a second touch is cancelled, and returning null
            // makes AddGesture ignore it.
            if (_inRangeDrag)
            {
                touch.Update(TouchState.Canceled);
                return null;
            }

            // Locals captured by the lambdas hold this drag's state: the start point, the Min at
            // the start (plus Transpose when the faded copy is dragged), the hit range and the
            // grabbed part.
            var _ptRangeDragStart = Vector.Zero;
            var _rangeDragMin = 0;
            KeyRange range;
            var _draggingRangePart = KeyRangePart.Bar;

            return new GestureDrag(this)
            {
                TakeCapture = true,

                StartDrag = (t) =>
                {
                    _ptRangeDragStart = t.ViewPoint(this);

                    // The hit test is repeated at the drag start point to find the range and part,
                    // and the selection follows whatever was grabbed.
                    HitTestKeyRanges(_ptRangeDragStart, out range, out _draggingRangePart);
                    if (range != _selectedKeyRange)
                    {
                        _selectedKeyRange = range;
                        Invalidate();
                    }

                    if (_draggingRangePart == KeyRangePart.Transpose)
                        _rangeDragMin = _selectedKeyRange.Min + _selectedKeyRange.Transpose;
                    else
                        _rangeDragMin = _selectedKeyRange.Min;

                    // Stays set for the whole drag so the KeyRanges setter ignores replacement
                    // lists.
                    _inRangeDrag = true;
                    StartRangeDrag?.Invoke(range.Target);
                },

                ContinueDrag = (t) =>
                {
                    var pt = t.ViewPoint(this);

                    int min = _selectedKeyRange.Min;
                    int max = _selectedKeyRange.Max;

                    switch (_draggingRangePart)
                    {
                        case KeyRangePart.LeftHandle:
                            {
                                // A handle snaps to the key under the pointer and cannot cross the
                                // other end, but it can meet it, leaving a single-note range.
                                min = KeyFromCoord(pt.X);
                                if (min >= max)
                                    min = max;
                                break;
                            }

                        case KeyRangePart.RightHandle:
                            {
                                max = KeyFromCoord(pt.X);
                                if (max <= min)
                                    max = min;
                                break;
                            }

                        case KeyRangePart.Bar:
                            {
                                // The bar moves by the pointer's horizontal travel added to the
                                // starting Min's centre, snapped to a key, and keeps its width; it
                                // is pushed back inside 0..127 at either end. Example: Min 48 and
                                // Max 55, dragged far left, become 0..7.
                                min = KeyFromCoord(KeyCenter(_rangeDragMin) + pt.X - _ptRangeDragStart.X);
                                max = min + _selectedKeyRange.Max - _selectedKeyRange.Min;

                                if (min < 0)
                                {
                                    min = 0;
                                    max = min + (_selectedKeyRange.Max - _selectedKeyRange.Min);
                                }
                                if (max > 127)
                                {
                                    max = 127;
                                    min = max - (_selectedKeyRange.Max - _selectedKeyRange.Min);
                                }

                                break;
                            }

                        case KeyRangePart.Transpose:
                            {
                                // Find the new key adjust
                                var newKey = (KeyFromCoord(KeyCenter(_rangeDragMin) + pt.X - _ptRangeDragStart.X) - _selectedKeyRange.Min);
                                // The transpose is the key under the shifted start point minus
                                // Min: with Min 48, landing on 55 gives Transpose 7.
                                SetSelectedRangeTranspose(newKey);
                                return;
                            }

                    }

                    MoveSelectedRange(min, max);
                },

                FinishDrag = (t) =>
                {
                    // The drag flag is cleared before reporting, so listeners may replace
                    // KeyRanges from inside EndRangeDrag.
                    _inRangeDrag = false;
                    EndRangeDrag?.Invoke(_selectedKeyRange.Target);
                },

            };
        }

        Gesture CreateScrollDragGesture(Touch touch)
        {
            // Start drag from current position
            var ptScrollStart = touch.ViewPoint(this);
            // Starts from the clamped offset, so a drag responds at once even if the stored offset
            // was past an end; the new offset is that start plus the pointer's x travel.
            double scrollOffsetAtDragStart = EffectiveScrollOffset;

            return new GestureDrag(this)
            {
                TakeCapture = true,

                ContinueDrag = (t) =>
                {
                    var oldOffset = _scrollOffset;

                    _scrollOffset = scrollOffsetAtDragStart + t.ViewPoint(this).X - ptScrollStart.X;

                    if (_scrollOffset != oldOffset)
                        Invalidate();
                },
            };
        }


        Gesture CreatePlayNoteGesture(Touch touch)
        {
            // note and velocity are captured per gesture, so several touches can play different
            // notes at once.
            int note = 0;
            int velocity = 0;
            return new GestureDrag(this)
            {
                TakeCapture = true,

                StartDrag = (t) =>
                {
                    note = HitTestKey(touch.ViewPoint(this));
                    velocity = GetVelocityOfTouch(touch);
                    _keyPressVelocity = velocity;
                    ShowNotePressed(note, true, false);
                    OnKeyPressed(note, velocity);
                },

                ContinueDrag = (t) =>
                {
                    var newNote = HitTestKey(touch.ViewPoint(this));
                    var newVelocity = GetVelocityOfTouch(touch);
                    // Moving within one key sends aftertouch whenever the velocity changes, which
                    // follows the pointer's height on the key. Sliding onto another key releases
                    // the old note and presses the new one; sliding off the keys leaves note at -1
                    // with nothing sounding.
                    if (newNote == note && note >= 0)
                    {
                        if (newVelocity != velocity)
                            OnKeyAfterTouch(note, newVelocity);
                        velocity = newVelocity;
                    }
                    else
                    {
                        if (note >= 0)
                        {
                            OnKeyReleased(note);
                            ShowNotePressed(note, false, false);
                        }
                        note = newNote;
                        velocity = newVelocity;

                        if (note >= 0)
                        {
                            OnKeyPressed(note, velocity);
                            ShowNotePressed(note, true, false);
                        }
                    }


                },

                FinishDrag = (t) =>
                {
                    // Releases whatever note the touch ended on.
                    if (note >= 0)
                    {
                        OnKeyReleased(note);
                        ShowNotePressed(note, false, false);
                    }
                },

            };
        }

        int GetVelocityOfTouch(Touch touch)
        {
            // Velocity grows with depth into the key: y * 127 / black key height, clamped to
            // 1..127. With black keys 80 points tall, y 40 gives 63, and anything at or below the
            // bottom of the black keys gives 127.
            int velocity = (int)(touch.ViewPoint(this).Y * 127 / _blackKeyHeight);
            if (velocity < 1)
                velocity = 1;
            if (velocity > 127)
                velocity = 127;

            return velocity;

        }

        void MoveSelectedRange(int newMin, int newMax)
        {
            // Callbacks fire only on an actual change, and a range must be selected.
            if (newMin != _selectedKeyRange.Min || newMax != _selectedKeyRange.Max)
            {
                _selectedKeyRange.Min = newMin;
                _selectedKeyRange.Max = newMax;
                Invalidate();

                RangeDragged?.Invoke(_selectedKeyRange.Target, newMin, newMax);
            }
        }

        void SetSelectedRangeTranspose(int newTranspose)
        {
            // Same rule as MoveSelectedRange: a selected range is required and RangeTransposed
            // fires only on a change.
            if (_selectedKeyRange.Transpose != newTranspose)
            {
                _selectedKeyRange.Transpose = newTranspose;
                Invalidate();

                RangeTransposed?.Invoke(_selectedKeyRange.Target, newTranspose);
            }
        }


        // Coordinates
        int HitTestKey(Vector pt)
        {
            // Keys outside KeyMin..KeyMax give -1, so hidden keys cannot be played.
            var key = HitTestKeyUnbounded(pt);
            if (key < _keyMin || key > _keyMax)
                return -1;

            return key;
        }

        int HitTestKeyUnbounded(Vector pt)
        {
            if (pt.Y > _whiteKeyHeight)
                return -1;

            double x = Note0XCoord;

            if (pt.X < x)
                return -1;

            // The division gives the white-key index under the point, which _whiteKeyIndexMap
            // turns into MIDI; an index past note 127 gives -1.
            int semitone = (int)((pt.X - x) / _keySeparation);
            int key = semitone / 7 * 12 + _whiteKeyIndexMap[semitone % 7];
            if (key > 127)
                return -1;

            // In the top band, a point left of the previous black key's right edge picks that
            // black key, and a point right of the next black key's left edge picks that one;
            // otherwise the white key stands.
            if (pt.Y <= _blackKeyHeight)
            {
                // Within the black key band, could be white or black
                double xoffset = (semitone * _keySeparation) + x;

                if ((key > 0) && (pt.X < (xoffset - _keySeparation + _blackKeyOffset + _blackKeyWidth)))
                {
                    if (_blackKeyMap[(key - 1) % 12] >= 0)
                        return key - 1;
                }
                else if ((pt.X > xoffset + _blackKeyOffset) && (key + 1 <= 127) && (_blackKeyMap[(key + 1) % 12] >= 0))
                {
                    return key + 1;
                }
            }

            return key;
        }


        IDrawable DrawableForKeyState(KeyState keyState)
        {
            // Pressed outranks the other flags; Hot, Held and FromKeyboard share the highlight
            // drawable; Normal returns null so the caller uses the plain theme key.
            if ((keyState & KeyState.Pressed) != 0)
                return _themeData.PressedKey;

            if (keyState != KeyState.Normal)
                return _themeData.HighlightedKey;

            return null;
        }


        int MidiNoteToWhiteNoteNumber(int note)
        {
            bool sharp;
            return MidiNoteToWhiteNoteNumber(note, out sharp);
        }

        /// <summary>
        /// Turns a note into a running white-key index, 7 per octave, with each sharp mapped onto
        /// the white key below it and flagged. The -2 and +2 cancel, so the result is note/12*7
        /// plus the index: a D sharp at note 63 gives 5*7+1 = 36 with sharp true.
        /// </summary>
        int MidiNoteToWhiteNoteNumber(int note, out bool sharp)
        {
            int octave = note / 12 - 2;
            int semitone = 0;
            sharp = false;
            switch (MusicalNote.NoteName(note))
            {
                case NoteNames.C: semitone = 0; break;
                case NoteNames.CSharp: semitone = 0; sharp = true; break;
                case NoteNames.D: semitone = 1; break;
                case NoteNames.DSharp: semitone = 1; sharp = true; break;
                case NoteNames.E: semitone = 2; break;
                case NoteNames.F: semitone = 3; break;
                case NoteNames.FSharp: semitone = 3; sharp = true; break;
                case NoteNames.G: semitone = 4; break;
                case NoteNames.GSharp: semitone = 4; sharp = true; break;
                case NoteNames.A: semitone = 5; break;
                case NoteNames.ASharp: sharp = true; semitone = 5; break;
                case NoteNames.B: semitone = 6; break;
            }
            return (octave + 2) * 7 + semitone;
        }

        void AllocateKeyRangeRows()
        {
            if (_keyRanges == null)
                return;

            for (int i = 0; i < _keyRanges.Count; i++)
            {
                // Row allocated?
                var r = _keyRanges[i];
                if (r.Row != -1)
                    continue;

                // Allocate
                int row = 0;
                // Give each range the lowest row not already holding a range it overlaps. Overlap
                // is strict, so ranges 10..20 and 20..30 can share a row. Ranges that already
                // have a row are skipped, so after a call with reallocateRows false
                // only the unassigned ranges get rows.
                while (_keyRanges.Any(x => x.Row == row && r.Max > x.Min && r.Min < x.Max))
                    row++;
                r.Row = row;
            }
        }

        /// <summary>
        /// Builds each colour's bar once: a recolourable RangeBar is tinted with that colour's
        /// foreground value, otherwise the colour value itself is cast to the drawable. OnBroadcast
        /// clears the cache on theme updates.
        /// </summary>
        IDrawable GetKeyRangeDrawable(BasicColor color)
        {
            if (_keyRangeImages[(int)color] == null)
            {
                if (_themeData.RangeBar is IDrawableRecolor)
                {
                    _keyRangeImages[(int)color] = (_themeData.RangeBar as IDrawableRecolor).Recolor(BasicColors.ForegroundColors[(int)color]);
                }
                else
                {
                    _keyRangeImages[(int)color] = (IDrawable)BasicColors.ForegroundColors[(int)color];
                }
            }
            return _keyRangeImages[(int)color];
        }

        /// <summary>
        /// The scroll amount in effect after clamping, LeftMostKeyXCoord minus the centred
        /// position; key and drag scrolling start from it.
        /// </summary>
        double EffectiveScrollOffset
        {
            get
            {
                return -((ContentBounds.Width / 2 - _backgroundImage.PointSize.Width / 2) - LeftMostKeyXCoord);
            }
        }

        double LeftMostKeyXCoord
        {
            get
            {
                // Centres the bitmap when it fits; otherwise adds the scroll offset and clamps it
                // so no gap shows at either side. Example: view 500, bitmap 800, centred left
                // -150. Offset 200 gives 50, clamped to 0; offset -300 gives -450, whose right end
                // at 350 falls short, so -300.
                double left = ContentBounds.Width / 2 - _backgroundImage.PointSize.Width / 2;
                if (left >= 0)
                    return SnapExtensions.Snap(left, DpiContent);

                left += _scrollOffset;
                if (left > 0)
                    return 0;

                if (left + _backgroundImage.PointSize.Width < ContentBounds.Width)
                    return SnapExtensions.Snap(ContentBounds.Width - _backgroundImage.PointSize.Width, DpiContent);

                return SnapExtensions.Snap(left, DpiContent);
            }
        }

        double Note0XCoord
        {
            get
            {
                // Can lie far left of the view, since it includes the undrawn keys below KeyMin.
                return LeftMostKeyXCoord - _widthHiddenLeftKeys;
            }
        }

        int MapKeyCodeToMidiKey(int keyCode)
        {
            // Keys that map outside the shown range give -1 and are not played.
            var k = MapKeyCodeToMidiKeyUnbounded(keyCode);
            if (k < _keyMin || k > _keyMax)
                return -1;
            return k;
        }

        int MapKeyCodeToMidiKeyUnbounded(int keyCode)
        {
            bool upper;
            int key = MapKeyCodeToNote(keyCode, out upper);
            if (key < 0)
                return key;
            if (upper)
                return _activeOctaveB * 12 + key;
            else
                return _activeOctaveA * 12 + key;
        }

        int MapKeyCodeToNote(int keyCode, out bool upper)
        {
            // Two rows laid out like piano keys: the Z row gives the lower octave, and the Q row
            // with the digits above gives the upper. Offsets run past 11 into the next octave, so
            // with octaves 4 and 5 Z is 48, comma 60, Q 60 and P 76. Letters and digits are
            // compared as characters, since their key codes equal their uppercase character codes.
            upper = false;
            switch (keyCode)
            {
                case 'Z': return 0;
                case 'S': return 1;
                case 'X': return 2;
                case 'D': return 3;
                case 'C': return 4;
                case 'V': return 5;
                case 'G': return 6;
                case 'B': return 7;
                case 'H': return 8;
                case 'N': return 9;
                case 'J': return 10;
                case 'M': return 11;
                case Keys.OemComma: return 12;
                case 'L': return 13;
                case Keys.OemPeriod: return 14;
                case Keys.OemSemicolon: return 15;
                case Keys.OemSlash: return 16;

                default:
                    {
                        upper = true;
                        switch (keyCode)
                        {
                            case 'Q': return 0;
                            case '2': return 1;
                            case 'W': return 2;
                            case '3': return 3;
                            case 'E': return 4;
                            case 'R': return 5;
                            case '5': return 6;
                            case 'T': return 7;
                            case '6': return 8;
                            case 'Y': return 9;
                            case '7': return 10;
                            case 'U': return 11;
                            case 'I': return 12;
                            case '9': return 13;
                            case 'O': return 14;
                            case '0': return 15;
                            case 'P': return 16;
                            case Keys.OemOpenBracket: return 17;
                            case Keys.OemPlus: return 18;
                            case Keys.OemCloseBracket: return 19;
                        }
                        return -1;
                    }
            }
        }


        // Virtual key codes
        static class Keys
        {
            /// <summary>
            /// Key codes compared against key.KeyCode and passed to Keyboard.IsKeyPressed.
            /// </summary>
            public const int Tab = 0x09;
            public const int Return = 0x0D;
            public const int ShiftKey = 0x10;
            public const int ControlKey = 0x11;
            public const int Menu = 0x12;
            public const int Escape = 0x1B;
            public const int PageUp = 0x21;
            public const int PageDown = 0x22;
            public const int KeyLeft = 0x25;
            public const int KeyUp = 0x26;
            public const int KeyRight = 0x27;
            public const int KeyDown = 0x28;
            public const int OemSemicolon = 0xBA;
            public const int OemPlus = 0xBB;
            public const int OemComma = 0xBC;
            public const int OemPeriod = 0xBE;
            public const int OemSlash = 0xBF;
            public const int OemOpenBracket = 0xDB;
            public const int OemCloseBracket = 0xDD;
        }

        // Scan codes
        enum ScanCode
        {
            /// <summary>
            /// Scan codes named by key position, grouped by keyboard row from the digit row down to
            /// the Z row.
            /// </summary>
            n1 = 0x02,
            n2 = 0x03,
            n3 = 0x04,
            n4 = 0x05,
            n5 = 0x06,
            n6 = 0x07,
            n7 = 0x08,
            n8 = 0x09,
            n9 = 0x0A,
            n0 = 0x0B,
            Minus = 0x0C,
            Equals = 0x0D,
            Backspace = 0x0E,

            Q = 0x10,
            W = 0x11,
            E = 0x12,
            R = 0x13,
            T = 0x14,
            Y = 0x15,
            U = 0x16,
            I = 0x17,
            O = 0x18,
            P = 0x19,
            OpenSquare = 0x1A,
            CloseSquare = 0x1B,

            A = 0x1E,
            S = 0x1F,
            D = 0x20,
            F = 0x21,
            G = 0x22,
            H = 0x23,
            J = 0x24,
            K = 0x25,
            L = 0x26,
            Semicolon = 0x27,
            SingleQuote = 0x28,

            Z = 0x2C,
            X = 0x2D,
            C = 0x2E,
            V = 0x2F,
            B = 0x30,
            N = 0x31,
            M = 0x32,
            Comma = 0x33,
            Period = 0x34, Slash = 0x35,
        }
    }
}
