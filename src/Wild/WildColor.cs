/*
 * Shared color palette kept as static readonly fields, since Color is a struct and can't be const.
 * Every entry is fully opaque, with components in the 0 to 1 range.
 */
using UnityEngine;


namespace Wild
{
	public static class WildColor
	{
		public static readonly Color BLUE = new Color (0, 0.168627453f, 1,1);
		public static readonly Color GREEN = new Color (0.258823544f, 0.8980392f, 0.7294118f, 1);
		public static readonly Color WHITE = new Color (0.945098043f, 0.945098043f, 0.945098043f, 1);
		public static readonly Color LIGHT_GRAY = new Color (0.941176474f, 0.9490196f, 0.9490196f, 1);
		public static readonly Color MEDIUM_GRAY = new Color (0.721568644f, 0.7294118f, 0.7490196f, 1);
		public static readonly Color DARK_GRAY = new Color (0.2f, 0.2f, 0.2f, 1);
		public static readonly Color RED = new Color (0.929411769f, 0.239215687f, 0.109803922f, 1);
	}
}
