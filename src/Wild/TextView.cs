/*
 * Base component that exposes a settable text property for subclasses to implement.
 */
using UnityEngine;
using TMPro;

namespace Wild
{
	public abstract class TextView : MonoBehaviour
	{
		public abstract string text { get; set; }
	}
}
