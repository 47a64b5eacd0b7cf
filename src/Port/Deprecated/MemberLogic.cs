/*
 * Keeps the current member list and announces changes on the "_teamman" channel. A null or empty
 * replacement reports every current member as removed, and a first non-empty list reports all of
 * it as added. Otherwise only the differences in each direction are sent, removals before
 * additions.
 */
using static Port.Msg.Router;
using System;
namespace Port.Deprecated {
  class MemberLogic {
    readonly Api _api;
    readonly Channel<TeamManaged> _teamManagedChan;

    internal readonly UserList _members = new UserList();

    internal MemberLogic(Api api) {
      _api = api;
      _teamManagedChan = api.msg.GetChannel<TeamManaged>("_teamman");
    }

    internal void ReplaceMembers(UserList list) {
      if (list == null || list.Count < 1) {
        if (_members.Count > 0) {
          _teamManagedChan.Send(TeamManaged.Removed(_members));
        }
        _members.Clear();
        return;
      }
      if (_members.Count < 1) {
        _members._users = list._users;
        _teamManagedChan.Send(TeamManaged.Added(_members));
        return;
      }

      // Both differences are taken before _users is overwritten below, since afterwards _members
      // and list would hold the same users.
      var removed = _members.Subtract(list);
      var added = list.Subtract(_members);

      _members._users = list._users;
      if (removed.Count > 0) {
        _teamManagedChan.Send(TeamManaged.Removed(removed));
      }
      if (added.Count > 0) {
        _teamManagedChan.Send(TeamManaged.Added(added));
      }
    }
  }
}
