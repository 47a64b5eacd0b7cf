/*
 * Result of a username lookup: Found or NotFound carry the username, and Error carries a message.
 * Values are built through the static factories because the constructor is private.
 */
namespace Port
{
    public struct CheckUsernameState
    {
        public enum State
        {
            Found,
            NotFound,
            Error
        }

        public State state;
        public string message;
        public string username;

        CheckUsernameState(State s, string un = null, string msg = null)
        {
            state = s;
            message = msg;
            username = un;
        }

        public static CheckUsernameState Found(string newUsername)
        {
            return new CheckUsernameState(State.Found, newUsername);
        }

        public static CheckUsernameState NotFound(string newUsername)
        {
            return new CheckUsernameState(State.NotFound, newUsername);
        }

        public static CheckUsernameState Error(string msg)
        {
            return new CheckUsernameState(State.Error, null, msg);
        }

        public bool IsError => state == State.Error;
    }
}
