/*
 * Component that points at another content metadata component as its source.
 */
using UnityEngine;

namespace Wild
{
	public class LinkMetadata : MonoBehaviour
	{
		public ContentMetadata source;
	}
}
