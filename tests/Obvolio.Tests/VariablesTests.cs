/*
 * Tests the variable resolver on its own. They cover registering and revoking names on a
 * GlobalScope, tokenizing and resolving $(name) patterns, lookup order in a CompositeScope,
 * reaching into an object through ReflectionScope, and HashNumber parsing. The monitoring tests
 * show that a callback runs once per StartUpdates/EndUpdates batch, only for variables the pattern
 * uses, and never after StopMonitoring. The nested Controller and Keyboard types supply an IValue
 * whose change notices are wrapped in such a batch.
 */
using System;
using System.Collections.Generic;
using Obvolio.Utils;
using Xunit;

namespace Obvolio.Tests
{
    public class VariablesTests
    {
        // An IValue like the onscreen keyboard's controller values: changes bracketed by
        // StartUpdates/EndUpdates on the global scope, as ValueBase does.
        class Controller : IValue
        {
            List<IValueListener> _listeners = new List<IValueListener>();
            public int Current;
            public object Value => Current;
            public void AddListener(IValueListener l) => _listeners.Add(l);
            public void RemoveListener(IValueListener l) => _listeners.Remove(l);
            public void Set(GlobalScope scope, int value)
            {
                Current = value;
                scope.StartUpdates();
                // ToArray takes a copy, so a listener that removes itself during the callback does
                // not break the loop.
                foreach (var l in _listeners.ToArray())
                    l.OnValueChanged(this);
                scope.EndUpdates();
            }
        }

        class Keyboard
        {
            internal Controller Volume = new Controller();
            /// <summary>
            /// Returns Volume only for number 7 on channel 2; the pattern $(.kb.cc(7, 2)) reaches
            /// it through the ReflectionScope.
            /// </summary>
            public IValue cc(int number, int channel) => number == 7 && channel == 2 ? Volume : null;
        }

        [Fact]
        public void MonitoredPatternIsCalledBackOncePerBatchWhenAVariableItUsesChanges()
        {
            var scope = new GlobalScope();
            var resolver = new VariableResolver(scope);
            string song = "Intro";
            // The getter reads the local on each resolve, but monitoring learns of changes only
            // through VariableChanged.
            scope.VariableScope.Register("Song", () => song);

            var tokens = resolver.TokenizeString("Now: $(Song)");
            Assert.True(VariableResolver.DoesContainVariables(tokens));
            Assert.Equal("Now: Intro", resolver.ResolveTokenizedString(tokens, null));

            var seen = new List<string>();
            resolver.StartMonitoring(tokens, () => seen.Add(resolver.ResolveTokenizedString(tokens)));

            // A change to a variable the pattern does not use gives no callback.
            scope.VariableScope.VariableChanged("Other");
            Assert.Empty(seen);

            // Inside a batch, two changes to Song give no callback until EndUpdates, and then
            // exactly one, which already resolves to Verse.
            scope.StartUpdates();
            song = "Verse";
            scope.VariableScope.VariableChanged("Song");
            scope.VariableScope.VariableChanged("Song");
            Assert.Empty(seen);
            scope.EndUpdates();
            Assert.Equal(new[] { "Now: Verse" }, seen);

            resolver.StopMonitoring(tokens);
            // After StopMonitoring further changes are ignored, so seen still holds only the
            // earlier entry.
            scope.VariableScope.VariableChanged("Song");
            Assert.Single(seen);
        }

        [Fact]
        public void CounterVariablesAreRegisteredResolvedAndRevokedAsTheRecorderDoes()
        {
            var scope = new GlobalScope();
            var resolver = new VariableResolver(scope);
            // Registers names of one to nine hashes, each returning 7 zero-padded to that width;
            // for example "####" uses format D4 and gives 0007.
            for (int i = 1; i < 10; i++)
            {
                int digits = i;
                scope.VariableScope.Register(new string('#', digits), () => 7.ToString("D" + digits));
            }

            // An unknown name such as $(Nope) is left as written, and "$(" with no closing
            // parenthesis yields no variable tokens.
            Assert.Equal("Recording 0007 $(Nope)", resolver.Resolve("Recording $(####) $(Nope)"));
            Assert.False(VariableResolver.DoesContainVariables(resolver.TokenizeString("plain $( text")));

            scope.VariableScope.Revoke("####");
            // Once revoked, the name is left as written, just like an unknown one.
            Assert.Equal("Recording $(####)", resolver.Resolve("Recording $(####)"));
        }

        [Fact]
        public void CompositeScopeLooksUpNamesInTheOrderScopesWereAdded()
        {
            var scope = new GlobalScope();
            var resolver = new VariableResolver(scope);
            scope.VariableScope.Register("value", () => "global");
            scope.VariableScope.Register("Song", () => "Intro");

            // The NameScope is added first, so its value 0.5 shadows the global "value", while
            // Song, absent there, falls through to the global scope.
            var names = new NameScope();
            names.Add("value", 0.5f);
            var composite = new CompositeScope();
            composite.Add(names);
            composite.Add(scope);

            Assert.Equal("run 0.5 Intro", resolver.Resolve("run $(value) $(Song)", composite));
        }

        [Fact]
        public void MonitoredSubScopeValueCallsBackWhenTheValueChanges()
        {
            var scope = new GlobalScope();
            var keyboard = new Keyboard();
            scope.Add(".kb", new ReflectionScope(keyboard));
            var resolver = new VariableResolver(scope);

            var tokens = resolver.TokenizeString("Vol $(.kb.cc(7, 2))");
            // Controller.Current starts at 0, so the first resolution reads 0.
            Assert.Equal("Vol 0", resolver.ResolveTokenizedString(tokens));

            int calls = 0;
            resolver.StartMonitoring(tokens, () => calls++);
            // Set wraps its notice in a batch on this scope, so the monitor fires once at
            // EndUpdates.
            keyboard.Volume.Set(scope, 99);
            Assert.Equal(1, calls);
            Assert.Equal("Vol 99", resolver.ResolveTokenizedString(tokens));

            resolver.StopMonitoring(tokens, null);
            // After StopMonitoring, this change no longer raises the count.
            keyboard.Volume.Set(scope, 5);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void HashNumberParsesOnlyHashPrefixedNumbers()
        {
            // Only a # followed by a non-negative number parses, with surrounding spaces allowed;
            // anything else, including null, gives -1.
            Assert.Equal(3, HashNumber.Parse("#3"));
            Assert.Equal(12, HashNumber.Parse(" #12 "));
            Assert.Equal(-1, HashNumber.Parse("3"));
            Assert.Equal(-1, HashNumber.Parse("#-1"));
            Assert.Equal(-1, HashNumber.Parse("#x"));
            Assert.Equal(-1, HashNumber.Parse(null));
        }
    }
}
