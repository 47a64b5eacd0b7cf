/*
 * Lowercase field keys for UI command data. Two are abbreviated, prev and req_id, and the two
 * health keys end in _health.
 */
namespace Port.Strings
{
    public static class UiCmdData
    {
        public const string Body = "body";
        public const string Error = "error";
        public const string MQTTHealth = "mqtt_health";
        public const string Next = "next";
        public const string Password = "password";
        public const string Previous = "prev";
        public const string RESTHealth = "rest_health";
        public const string RememberMe = "remember_me";
        public const string RequestId = "req_id";
        public const string Response = "response";
        public const string Result = "result";
        public const string State = "state";
        public const string Status = "status";
        public const string Username = "username";
    }
}
