/*
 * Distance-unit helpers: conversion ratios between the Distance units, parsing of unit names, and
 * formatting of a length in meters as a metric or imperial display string.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace Wild.Utils {

  public static class Units {
    public enum Distance {
      Unknown = 0,
      Meters = 1,
      Centimeters,
      Millimeters,
      Feet,
      Inches,
    }

    public enum DistanceSystem {
      Metric,
      Imperial
    }

    public const float metersPerInch = 0.0254f;
    public const float metersPerFoot = 0.3048f;
    public const float feetPerMeter = 3.28084f;
    public const float inchesPerMeter = 39.37008f;
    /// <summary>
    /// Both tables are indexed by the Distance value, so their order must match the enum; Unknown
    /// is treated as meters.
    /// </summary>
    static readonly float[] metersPerUnit = new[] {
      1f, // unknown
      1f, //Meters
      0.01f,
      0.001f,
      0.3048f,
      0.0254f
    };
    static readonly float[] unitsPerMeter = new[] {
      1f, // unknown
      1f, //Meters
      100f,
      1000f,
      3.28084f,
      39.37008f
    };

    /// <summary>
    /// Converts a length in denominator units to numerator units by way of meters; for example,
    /// UnitRatio(Centimeters, Inches) = 100 * 0.0254 = 2.54.
    /// </summary>
    public static float UnitRatio(Distance numerator, Distance denominator) {
      return unitsPerMeter[(int)numerator] * metersPerUnit[(int)denominator];
    }

    static readonly Dictionary<string, Distance> nameToDistanceUnit = new Dictionary<string, Distance>() {
      { "m",      Distance.Meters },
      { "meters", Distance.Meters },
      { "meter",  Distance.Meters },
      { "cm",           Distance.Centimeters },
      { "centimeters",  Distance.Centimeters },
      { "centimeter",   Distance.Centimeters },
      { "mm",           Distance.Millimeters },
      { "millimeters",  Distance.Millimeters },
      { "millimeter",   Distance.Millimeters },
      { "ft",   Distance.Feet },
      { "feet", Distance.Feet },
      { "foot", Distance.Feet },
      { "in",     Distance.Inches },
      { "inches", Distance.Inches },
      { "inch",   Distance.Inches },
    };

    public static Distance DistanceUnitFromName(string name) {
      var unit = Distance.Unknown;
      // Lowercases with the current culture. An unlisted name leaves unit at Unknown, because
      // TryGetValue writes the default on a miss, and a null name throws.
      nameToDistanceUnit.TryGetValue(name.ToLower(), out unit);
      return unit;
    }

    // appends numerator/denominator in fixed-point decimal notation, using the current culture's decimal separator
    public static void AppendDecimalFixedPoint(this StringBuilder sb, long numerator, long denominator) {
      var nfi = CultureInfo.CurrentCulture.NumberFormat;

      // do integral divide, using remainder from there to split out fractional part after
      var integralPart = numerator/denominator;
      var fractionalPart = numerator - integralPart*denominator;

      // we could optimize this by incorporating nfi.NativeDigits[...] more directly, but this is far, far from perf critical.
      sb.Append(integralPart);
      // Each digit comes from dividing by the next lower power of ten, so denominator is expected
      // to be a power of ten: 1234/1000 gives 1, the separator, then 2, 3 and 4. The loop stops
      // once the remainder is zero, so 1200/1000 prints 1.2 and 2000/1000 prints just 2.
      if (fractionalPart > 0) {
        sb.Append(nfi.NumberDecimalSeparator);
        denominator /= 10;
        while (fractionalPart > 0 && denominator > 0) {
          var digit = fractionalPart/denominator;
          sb.Append(digit);
          fractionalPart -= digit*denominator;
          denominator /= 10;
        }
      }
    }

    /// <summary>
    /// Euclid's algorithm, used to reduce a count of sixteenths to lowest terms.
    /// </summary>
    static long GCD(long a, long b) {
      while (b != 0) {
        long t = b;
        b = a % b;
        a = t;
      }
      return a;
    }

    /// <summary>
    /// One builder is shared by every call and cleared before each use.
    /// </summary>
    static StringBuilder builder = new StringBuilder();
    public static string FormatDistance(DistanceSystem system, float meters) {
      switch (system) {
        case DistanceSystem.Metric:
          long millimeters = (long)Math.Round(meters * 1000.0);
          // Below 250 mm this prints whole millimeters; below 1000 mm it prints centimeters with
          // one decimal (537 mm gives 53.7cm), and otherwise meters (1500 mm gives 1.5m).
          if (millimeters < 250) {
            return string.Format("{0:d}mm", millimeters);
          }
          if (millimeters<1000) {
            builder.Clear();
            builder.AppendDecimalFixedPoint(millimeters, 10);
            builder.Append("cm");
            return builder.ToString();
          }
          builder.Clear();
          builder.AppendDecimalFixedPoint(millimeters, 1000);
          builder.Append("m");
          return builder.ToString();
        case DistanceSystem.Imperial:
          // round to nearest 1/16th of an inch; this shows as e.g. 3/16" ... but not 33/1000 inches, etc.
          long sixteenths = (long)Math.Round(meters * inchesPerMeter * 16f);
          // Splits the total sixteenths into feet, inches and leftover sixteenths: 1 m is 629.92,
          // rounded to 630 sixteenths, which is 3 ft (576) + 3 in (48) + 6/16.
          long feet = sixteenths/(12*16);
          sixteenths -= feet*12*16;
          long inches = sixteenths/16;
          sixteenths -= inches*16;
          builder.Clear();
          if (feet > 0) {
            builder.Append(feet);
            builder.Append("ft");
          }
          if (inches > 0 || sixteenths > 0) {
            if (inches > 0) {
              if (builder.Length > 0) {
                builder.Append(" ");
              }
              builder.Append(inches);
            }
            if (sixteenths > 0) {
              if (builder.Length > 0) {
                builder.Append(" ");
              }
              // Reduces the fraction, so 6/16 becomes 3/8, and 1 m formats as 3ft 3
              // <sup>3</sup>/<sub>8</sub>in; a zero length gives an empty string.
              long rat = GCD(sixteenths, 16);
              builder.Append(string.Format("<sup>{0}</sup>/<sub>{1}</sub>", sixteenths / rat, 16 / rat));
            }
            builder.Append("in");
          }
          return builder.ToString();
        default:
          throw new ArgumentException("Unknown unit system");
      }
    }
  }
}
