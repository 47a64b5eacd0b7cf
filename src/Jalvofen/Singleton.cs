using UnityEngine;

namespace Jalvofen
{
	// A MonoBehaviour of which the scene holds one: Instance is the live one (null while there is none).
	public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		static T instance;

		public static T Instance
		{
			get
			{
				// Unity's null check is also true for a destroyed object, so a replaced instance
				// is looked up again.
				if (instance == null)
					instance = FindObjectOfType<T>();
				return instance;
			}
		}
	}
}
