/*
 * Maps each pair of state name and trigger to a target state and a list of actions, starting in
 * "Initial". One lock guards both the table and the current state, so transitions may be added and
 * triggered from any thread.
 */
using System;
using System.Collections.Generic;

namespace vStripsStart.StateMachine
{
    public class StateMachine
    {
        private class Transition
        {
            public string To;
            public List<ActionHandler> Actions;
        }

        private readonly object _lock = new object();
        /// <summary>
        /// Tuples compare by value, so the same state string and enum value find the same entry.
        /// Enum values of different types never match, even when their numbers are equal.
        /// </summary>
        private readonly Dictionary<Tuple<string, Enum>, Transition> _transitions = new Dictionary<Tuple<string, Enum>, Transition>();

        public string CurrentState { get; private set; } = "Initial";

        public void AddTransition(string from, string to, Enum trigger)
        {
            // The empty list makes Trigger change the state and run nothing.
            AddTransition(from, to, trigger, new List<ActionHandler>());
        }

        public void AddTransition(string from, string to, Enum trigger, ActionHandler action)
        {
            AddTransition(from, to, trigger, new List<ActionHandler>() { action });
        }

        public void AddTransition(string from, string to, Enum trigger, List<ActionHandler> actions)
        {
            lock (_lock)
            {
                // Adding the same state and trigger again replaces the earlier transition.
                _transitions[Tuple.Create(from, trigger)] = new Transition() { To = to, Actions = actions };
            }
        }

        // A trigger with no transition from the current state is ignored; a null "to" keeps the state.
        // The actions run once the state has changed, outside the lock, so that they may trigger again.
        public void Trigger(Enum trigger)
        {
            string from;
            Transition transition;

            lock (_lock)
            {
                from = CurrentState;

                if (!_transitions.TryGetValue(Tuple.Create(from, trigger), out transition))
                {
                    return;
                }

                if (transition.To != null)
                {
                    CurrentState = transition.To;
                }
            }

            foreach (var action in transition.Actions)
            {
                // Each action receives the old state and the raw target, which is null when the
                // state was kept.
                action(from, transition.To, trigger);
            }
        }
    }
}
