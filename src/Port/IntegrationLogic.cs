/*
 * Holds an Integrations collection created with the instance, next to the Api reference.
 */
namespace Port
{
    class IntegrationLogic
    {
        private readonly Api api;

        internal readonly Integrations integrations = new Integrations();

        internal IntegrationLogic(Api api)
        {
            this.api = api;
        }
    }
}
