/*
 * Unit systems with aliases: FT, Feet and Inches equal Imperial, and Meters and UNITS_METRIC equal
 * Metric.
 */
namespace Port
{
    public enum Units
    {
        Imperial = 1,
        Metric = 2,
        None = 0, FT = Imperial, Feet = Imperial, Inches = Imperial, Meters = Metric, UNITS_METRIC = Metric
    }
}
