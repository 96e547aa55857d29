/*
 * Drives a StateMachine through a trigger with no transition from the current state, an ordinary
 * transition, a transition with a null target whose actions trigger again, and a replaced
 * transition, checking state and action order after each.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace vStripsStart.Tests
{
    public class StateMachineTests
    {
        private enum Go { A, B, C }

        [Fact]
        public void FollowsItsTransitionsAndIgnoresOthers()
        {
            var machine = new StateMachine.StateMachine();
            var seen = new List<string>();

            // The action also records CurrentState, so the expected "Initial>One:One" shows the
            // state has already changed when actions run.
            machine.AddTransition("Initial", "One", Go.A, (from, to, trigger) => seen.Add(from + ">" + to + ":" + machine.CurrentState));
            machine.AddTransition("One", null, Go.B, new List<StateMachine.ActionHandler>()
            {
                (from, to, trigger) => seen.Add("stay " + trigger),
                (from, to, trigger) => machine.Trigger(Go.C),
            });
            machine.AddTransition("One", "Two", Go.C);

            // No transition from Initial is keyed on B, so this trigger leaves the state
            // unchanged.
            machine.Trigger(Go.B);
            Assert.Equal("Initial", machine.CurrentState);

            machine.Trigger(Go.A);
            Assert.Equal(new[] { "Initial>One:One" }, seen);

            // An action that triggers again runs outside the lock, after the state has changed.
            machine.Trigger(Go.B);
            Assert.Equal("Two", machine.CurrentState);
            Assert.Equal("stay B", seen[1]);

            // Added again, the same state and trigger replace the old transition.
            machine.AddTransition("Two", "Three", Go.A);
            machine.AddTransition("Two", "Four", Go.A);
            machine.Trigger(Go.A);
            Assert.Equal("Four", machine.CurrentState);
        }
    }
}
