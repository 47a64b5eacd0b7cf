/*
 * Placeholder person, user, team and connection objects, all using "-" identifiers. The connection
 * is the one every login state starts with.
 */
namespace Port.LoginPrivate {
  static class NoLogin {
    internal static readonly Person person = new Person("-", "u.-", default(Name));
    internal static readonly User user = new User { userId = "u.-" };
    internal static readonly Team team = new Team { id = "t.-" };
    internal static readonly Connection connection = new Connection { deviceid = "-", user = user };
  }
}
