/*
 * Reads the "pin" and "secret" fields of a JSON node into a GeneratePinResponse, leaving absent
 * fields null and passing null as the first argument.
 */
using SimpleJSON;

namespace Port
{
    internal static class PinIo {
        public static GeneratePinResponse ReadPin(JSONNode n) {
            string _pin = null, _secret = null;

            JSONNode sp;
            if ((sp = n["pin"]) != null) _pin = sp;
            if ((sp = n["secret"]) != null) _secret = sp;

            return new GeneratePinResponse(null, _pin, _secret);
        }
    }
}
