/*
 * Converts meters into the display unit, which is feet for FT and meters for every other Port
 * unit, and gives fixed factors for a legacy unit enum that newer distance units map onto.
 * UpdateUnits sends ws_SwitchUnits only when the unit actually changes.
 */
using System;
using UnityEngine;
using Port;
 
namespace Wild
{
	public class Units : WildspaceComponent
	{
		public Port.Units unitType = Port.Units.FT;

		// Units numbering has changed but has been serialized in saved documents.
		// Use conversion function for compatibility with serialized values from saved documents
		static readonly UnitTypes[] newToLegacyUnitMap = new UnitTypes[] {
            UnitTypes.M,	/* 0: M */
            UnitTypes.M,	/* 1 : KM */
            UnitTypes.CM,	/* 2 : CM */
            UnitTypes.MM,	/* 3: MM */
            UnitTypes.FT,	/* 4: FT */
            UnitTypes.IN	/* 5: IN */
        };

		public static UnitTypes NewToLegacyUnits(Wild.Utils.Units.Distance newUnit)
		{
			// Indexes the table by the enum's integer value, so a value outside 0 to 5 throws
			// IndexOutOfRangeException.
			return newToLegacyUnitMap[(int)newUnit];
		}

		public enum UnitTypes { IN, FT, MM, CM, M };

		public static float MetersPerUnit(UnitTypes toUnit)
		{
			switch (toUnit)
			{
				case UnitTypes.IN:
					return 0.0254f;
				case UnitTypes.FT:
					return 0.3048f;
				case UnitTypes.MM:
					return 0.001f;
				case UnitTypes.CM:
					return 0.01f;
				default:
					return 1;
			}
		}
		public static float UnitsPerMeter(UnitTypes toUnit)
		{
			switch (toUnit)
			{
				case UnitTypes.IN:
					return 39.37008f;
				case UnitTypes.FT:
					return 3.28084f;
				case UnitTypes.MM:
					return 1000f;
				case UnitTypes.CM:
					return 100f;
				default:
					return 1;
			}
		}

		public string unitAbbreviation
		{
			get
			{
				// Feet show a prime mark; any other unit shows m.
				if (unitType == Port.Units.FT) return "'";
				return "m";
			}
		}
		public void UpdateUnits(Port.Units newUnits)
		{
			if (newUnits == unitType) return;
			unitType = newUnits;
			port.msg.Send("ws_SwitchUnits", unitType);
		}

		public static float MetersToFeet(float meters)
		{
			return meters * 3.28084f;
		}

		public static float FeetToMeters(float feet)
		{
			return feet / 3.28084f;
		}

		public int GetUnits(int meters)
		{
			// The int overload truncates toward zero, so 1 m in feet gives 3.
			return (int)GetUnits((float)meters);
		}

		public float GetUnits(float meters)
		{
			if (unitType == Port.Units.FT)
			{
				return MetersToFeet(meters);
			}
			return meters;
		}

		/// <summary>
		/// The vector overloads convert each axis with the float version.
		/// </summary>
		public Vector2 GetUnits(Vector2 meters)
		{
			meters.x = GetUnits(meters.x);
			meters.y = GetUnits(meters.y);
			return meters;
		}

		public Vector3 GetUnits(Vector3 meters)
		{
			meters.x = GetUnits(meters.x);
			meters.y = GetUnits(meters.y);
			meters.z = GetUnits(meters.z);
			return meters;
		}

		public float RoundUnits(float meters)
		{
			// In feet it rounds to a whole foot and converts back to meters: 1 m is 3.28 ft,
			// rounded to 3, about 0.914 m; otherwise it rounds to a whole meter.
			if (unitType == Port.Units.FT)
			{
				return (float)(Math.Round(meters * 3.28084f) / 3.2808399200439453D);
			}
			return Mathf.Round(meters);
		}

		public Vector2 RoundUnits(Vector2 meters)
		{
			meters.x = RoundUnits(meters.x);
			meters.y = RoundUnits(meters.y);
			return meters;
		}

		public Vector3 RoundUnits(Vector3 meters)
		{
			meters.x = RoundUnits(meters.x);
			meters.y = RoundUnits(meters.y);
			meters.z = RoundUnits(meters.z);
			return meters;
		}
	}
}
