/*
 * Environment names for reporting: production and staging.
 */
namespace Port.Strings
{
    public static class Report
    {
        public const string Production = "production";    
        public const string Staging = "staging";          
    }
}
