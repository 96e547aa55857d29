/*
 * Declares a void callback taking two strings and a trigger typed as System.Enum, so any enum
 * value fits.
 */
using System;

namespace vStripsStart.StateMachine
{
    public delegate void ActionHandler (string from, string to, Enum trigger);
}
