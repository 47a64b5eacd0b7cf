using System;
using UnityEngine;

namespace Wild.Assets
{
	public static class Vector2IntExtensions
	{
		//define the function that scales based on the width/height ratio
		public static Vector2Int ScaleTo(this Vector2Int v, int size)
		{
			// The longer side becomes size while keeping the aspect ratio; e.g. (400,100) to 64
			// gives (64,16), and each side is at least 1.
			double ratio = (v.x >= v.y) ? (size / (double)v.x) : (size / (double)v.y);
			int x = (int)Math.Round(ratio * v.x);
			int y = (int)Math.Round(ratio * v.y);
			if (x < 1)
			{
				x = 1;
			}
			if (y < 1)
			{
				y = 1;
			}
			return new Vector2Int(x, y);

		}
	}
}
