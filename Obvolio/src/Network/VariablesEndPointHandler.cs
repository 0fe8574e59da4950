/*
 * Resolves text patterns that contain variables. Over a socket, it also watches patterns and
 * pushes "patternChanged" events when their resolved text changes. Watch tokenizes a pattern and
 * resolves it once. Only patterns that contain variables get a PatternWatcher and a non-zero id.
 * The watcher re-resolves on each resolver notification and fires a coalesced update only when the
 * text differs. Unwatch and OnClose dispose watchers, which stops monitoring.
 */
using System;
using System.Collections.Generic;
using Obvolio.Utils;
using Ease;

namespace Obvolio.Network
{
    class VariablesEndPointHandler : EndPointHandler
    {
        /// <summary>
        /// Ids are per handler instance and start at 1, because 0 tells the client that nothing is
        /// being watched.
        /// </summary>
        int _nextPatternId = 1;
        Dictionary<int, PatternWatcher> _watchers = new Dictionary<int, PatternWatcher>();

        public VariablesEndPointHandler()
        {
            _vr = ObvolioApp.Instance.Environment.VariableResolver;
        }

        public override void OnClose()
        {
            foreach (var watcher in _watchers)
            {
                watcher.Value.Dispose();
            }
            _watchers.Clear();
            base.OnClose();
        }

        [HttpPost, HttpRoute("/resolve")]
        object resolve(string pattern)
        {
            var tokens = _vr.TokenizeString(pattern);
            var resolved = _vr.ResolveTokenizedString(tokens, null);
            // The flag tells the client whether the text can change, and so whether watching it is
            // worthwhile.
            var doesContainVariables = VariableResolver.DoesContainVariables(tokens);
            return new
            {
                resolved=resolved,
                doesContainVariables=doesContainVariables,
            };
        }

        class PatternWatcher : IDisposable
        {
            public PatternWatcher(VariablesEndPointHandler owner, int patternId, object tokens, string resolved)
            {
                _owner = owner;
                _patternId = patternId;
                _tokens = tokens;
                _resolved = resolved;

                _vr = ObvolioApp.Instance.Environment.VariableResolver;
                _vr.StartMonitoring(_tokens, OnPatternChanged);

                // Several changes that arrive in quick succession are merged into one event sent
                // after 0.25.
                _coalescedUpdate = new CoalescedUpdate(OnCoalescedUpdate, 0.25);
            }

            void OnCoalescedUpdate()
            {
                // This check stops an update that was already queued from firing after Dispose has
                // cleared the tokens.
                if (_tokens!=null)
                    _owner.FireEvent("patternChanged", new
                        {
                            id = _patternId,
                            resolved = _resolved
                        }
                    );
            }

            public void Dispose()
            {
                // Dispose can safely run more than once: the second call sees null tokens and does
                // nothing.
                if (_tokens != null)
                {
                    _coalescedUpdate.Dispose();
                    _vr.StopMonitoring(_tokens);
                    _tokens = null;
                    _vr = null;
                }
            }

            void OnPatternChanged()
            {
                var resolved = _vr.ResolveTokenizedString(_tokens, null);
                // Only a real change of text schedules an event. The event sends the latest
                // _resolved, not one captured at scheduling time.
                if (resolved!=_resolved)
                {
                    _resolved=resolved;
                    _coalescedUpdate.Invoke();
                }
            }

            VariableResolver _vr;
            VariablesEndPointHandler _owner;
            int _patternId;
            object _tokens;
            string _resolved;
            CoalescedUpdate _coalescedUpdate;
        }

        [HttpPost, HttpRoute("/watch")]
        object watch(string pattern)
        {
            // Watching needs a socket, because changes are delivered as pushed events.
            if (!IsSocketConnection)
                throw new InvalidOperationException("This endpoint is only available via the Socket API");

            var tokens = _vr.TokenizeString(pattern);
            var resolved = _vr.ResolveTokenizedString(tokens, null);
            var doesContainVariables = VariableResolver.DoesContainVariables(tokens);

            int patternId = 0;

            // A pattern without variables cannot change, so no watcher is made and the returned id
            // stays 0.
            if (doesContainVariables)
            {
                patternId = _nextPatternId++;
                _watchers[patternId] = new PatternWatcher(this, patternId, tokens, resolved);
            }

            return new
            {
                resolved=resolved,
                doesContainVariables=doesContainVariables,
                id=patternId,
            };
        }

        [HttpPost, HttpRoute("/unwatch")]
        object unwatch(int patternId)
        {
            if (!IsSocketConnection)
                throw new InvalidOperationException("This endpoint is only available via the Socket API");

            // An unknown or already removed id is ignored, and the reply is still an empty object.
            if (_watchers.TryGetValue(patternId, out var watcher))
            {
                watcher.Dispose();
                _watchers.Remove(patternId);
            }

            return new { };
        }

        VariableResolver _vr;
    }
}
