/*
 * Thrown when an action requires a current presentation and none exists.
 */
using System;
using UnityEngine;

namespace Wild
{
    public class NoPresentationException : Exception
    {
        internal NoPresentationException() : base ("There must be a current presentation") {
        }
    }
}
