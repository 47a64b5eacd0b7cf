/*
 * User holds a signed-in user's profile, teams and subscriptions. Clear resets most of these
 * fields. UserUpdate carries optional changes: ApplyTo copies only the parts that are set onto a
 * User, and SerializeToJson writes them as JSON keys. Name is a value type, so setting it copies
 * the whole name.
 */
using SimpleJSON;
//using Port.Net;

using System;

namespace Port
{
public class  User
{
	public string    userId                 { get; internal set; }
	public string    username               { get; internal set; }
	public Name      name                   = new Name();
	public int       language               { get; internal set; }
	public bool      isGuest                { get; internal set; }
	public string    logoId                 { get; internal set; }
	public string    logoFilename           { get; internal set; }
	public Teams     teams                  { get; internal set; }
	public Subscriptions subscriptions      { get; internal set; }
	public string    avatarDescription      { get; internal set; }
	public Vec4[]    colors                 { get; internal set; }

	internal bool logging;

	/// <summary>
	/// True only for a non-empty username ending in a fixed domain suffix.
	/// </summary>
	internal bool isWild { get { return !string.IsNullOrEmpty(username) &&
		username.EndsWith("@studio.example"); } }

	/// <summary>
	/// username and language are not reset here.
	/// </summary>
	public void Clear()
	{
		userId = string.Empty;
		isGuest = false;
		logoId = string.Empty;
		logoFilename = string.Empty;
		teams = null;
		subscriptions = null;
		name.Clear();
		avatarDescription = string.Empty;
		colors = null;
		logging = false;
	}

	internal bool HasActiveTeam()
	{
		// A user with no teams loaded has no active team.
		if (teams == null) return false;
		return teams.HasActiveTeam();
	}
};

public class UserUpdate
{
	/// <summary>
	/// A null field means the value stays unchanged.
	/// </summary>
	public Name? name;
	public string avatarDescription;

	public void ApplyTo(User u)
	{
		if (name.HasValue) u.name = name.Value;
		// An empty avatarDescription is applied here but skipped by SerializeToJson, which leaves
		// out null and empty strings alike.
		if (avatarDescription != null) u.avatarDescription = avatarDescription;
	}

	public JSONNode SerializeToJson()
	{
		JSONNode json = new JSONClass();

		if (!string.IsNullOrEmpty(avatarDescription))
			json["wavatar_description"] = avatarDescription;

		// Only the name parts that are non-null are written under "wfullname", so a name with just
		// First gives {"wf": ...}.
		if (name != null)
		{
			JSONNode n = new JSONClass();
			if (name.Value.First != null) n["wf"] = name.Value.First;
			if (name.Value.Last != null) n["wl"] = name.Value.Last;
			json["wfullname"] = n;
		}

		return json;
	}
}
}
