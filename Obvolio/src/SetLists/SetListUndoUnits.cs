using Obvolio.Core;
using System;
using System.Linq;
using Topten.JsonKit;

namespace Obvolio.SetLists
{
    /// <summary>
    /// Undo unit for insertion of a song into a set list
    /// </summary>
    class InsertEntryUndoUnit : UndoUnit<SetList>
    {
        public InsertEntryUndoUnit(int position, SetListEntry song)
        {
            _pos = position;
            _song = song;
            Description = Translation.T("Insert Song");
        }

        public override void Do(SetList context)
        {
            // Insert fires OnEntryAdded, which sets the owner and may preload the song.
            context.Entries.Insert(_pos, _song);
        }

        public override void Undo(SetList context)
        {
            // Removes by position, relying on the list being restored to its state at Do time.
            context.Entries.RemoveAt(_pos);
        }

        int _pos;
        SetListEntry _song;
    }

    /// <summary>
    /// UndoUnit to describe a deletion of song from a set list
    /// </summary>
    class UndoInsertDeleteSong : UndoUnit<SetList>
    {
        public UndoInsertDeleteSong(int position, SetListEntry song)
        {
            _pos = position;
            _song = song;
            Description = Translation.T("Delete Song");
        }

        public override void Do(SetList context)
        {
            context.Entries.RemoveAt(_pos);
        }

        public override void Undo(SetList context)
        {
            context.Entries.Insert(_pos, _song);
        }

        int _pos;
        SetListEntry _song;
    }

    /// <summary>
    /// Undo unit to describe the editing of the properties of a song within a set list
    /// </summary>
    class UndoEditEntry : UndoUnit<SetList>
    {
        public UndoEditEntry(SetListEntry song, Action editCallback)
        {
            Description = Translation.T("Edit Song");
            this._song = song;
            // The entry is snapshotted as JSON before the edit; undo parses this snapshot back in.
            this._oldState = Json.Format(song);
            this._editCallback = editCallback;
            // Note: don't save the new state yet, because the editCallback can be used to serialized into the SetListSong
        }

        public SetListEntry Song => _song;

        public override void Do(SetList context)
        {
            // Edit the song
            if (_editCallback != null)
            {
                _editCallback();
                _editCallback = null;
                _newState = Json.Format(_song);
                // An edit that changes nothing in the JSON form is not recorded as an undo step.
                if (_newState == _oldState)
                    throw new RedundantUndoOperation();
            }
            else
            {
                // Redo replays the stored JSON, since the callback was dropped after its first
                // run.
                Json.ParseInto(_newState, _song);
            }

            // Notify
            context.OnEntryChanged(SwitchSongReason.General, _song);
        }

        public override void Undo(SetList context)
        {
            // Restore
            Json.ParseInto(_oldState, _song);

            // Notify
            context.OnEntryChanged(SwitchSongReason.General, _song);
        }

        SetListEntry _song;
        string _oldState;
        string _newState;
        Action _editCallback;
    }

    /// <summary>
    /// Undo unit for moving a song within a set list
    /// </summary>
    class UndoMoveSong : UndoUnit<SetList>
    {
        public UndoMoveSong(int from, int to)
        {
            Description = Translation.T("Move Song");
            this._from = from;
            this._to = to;
        }

        public override void Do(SetList context)
        {   
            context.Entries.Move(_from, _to);
        }

        public override void Undo(SetList context)
        {
            context.Entries.Move(_to, _from);
        }

        int _from;
        int _to;
    }


    /// <summary>
    /// Undo unit for changing the program number of a song
    /// </summary>
    class UndoProgramNumber : UndoUnit<SetList>
    {
        SetListSong _song;
        int _newProgramNumber;
        int _oldProgramNumber;

        public UndoProgramNumber(SetListSong song, int newProgramNumber)
        {
            Description = "Change Program Number";
            _song = song;
            _newProgramNumber = newProgramNumber;
            // The old value is read when the unit is created, not when it is done.
            _oldProgramNumber = _song.ProgramNumber;
        }

        public override void Do(SetList context)
        {
            _song.ProgramNumber = _newProgramNumber;
            context.OnEntryChanged(SwitchSongReason.General, _song);
        }

        public override void Undo(SetList context)
        {
            _song.ProgramNumber = _oldProgramNumber;
            context.OnEntryChanged(SwitchSongReason.General, _song);
        }
    }

    /// <summary>
    /// Undo unit for changing the color of a song
    /// </summary>
    class UndoSetColor : UndoUnit<SetList>
    {
        SetListEntry _entry;
        BasicColor _oldColor;
        BasicColor _newColor;

        public UndoSetColor(SetListEntry entry, BasicColor color)
        {
            Description = "Change Color";
            _entry = entry;
            _newColor = color;
            // The old colour is captured before the change so undo restores it.
            _oldColor = _entry.Color;
        }

        public override void Do(SetList context)
        {
            _entry.Color = _newColor;
            context.OnEntryChanged(SwitchSongReason.General, _entry);
        }

        public override void Undo(SetList context)
        {
            _entry.Color = _oldColor;
            context.OnEntryChanged(SwitchSongReason.General, _entry);
        }
    }

}
