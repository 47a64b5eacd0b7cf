/*
 * Declares Direction, six directions from Up through South, numbered zero to five.
 */
using Sketchup.Interop;
using UnityEngine;
using WildMath;

enum Direction {
	Up = 0,
	Down,
	West,
	East,
	North,
	South
}
