/*
 * Thrown when someone who is not a presenter attempts a presenter-only action.
 */
using System;
using UnityEngine;

namespace Wild
{
    public class NotPresenterException : Exception
    {
        internal NotPresenterException() : base ("You must be a presenter to perform this action") {
        }
    }
}
