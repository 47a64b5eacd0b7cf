/*
 * Payment status strings for the active, canceled and trialing states.
 */
namespace Port.Strings
{
    public static class Payment
    {
        public const string StatusActive = "active";
        public const string StatusCanceled = "canceled";
        public const string StatusTrialing = "trialing";
    }
}
