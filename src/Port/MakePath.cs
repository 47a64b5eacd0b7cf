/*
 * MakePathInput gathers an ordered list of named nodes for a team and checks them before use.
 * MakePathOutput holds the resulting nodes and exposes their content ids. Both BuildNode methods
 * return the same object so additions chain, and the nodes keep the order they were added in.
 */
using System;
using System.Collections.Generic;
//using Port.Net;
using Port.Parse;
using Port.Exp;

namespace Port
{
public class MakePathInput
{
	public string teamid { get; set; }
	public List<PathNode> nodes = new List<PathNode>();

	public MakePathInput(string teamid)
	{
		this.teamid = teamid;
	}

	/// <summary>
	/// Valid only with a team id and at least one node whose name and contentid are both non-empty.
	/// </summary>
	public bool IsValid()
	{
		if (string.IsNullOrEmpty(teamid)) return false;
		if (nodes == null || nodes.Count < 1) return false;
		foreach (var n in nodes)
		{
			if (string.IsNullOrEmpty(n.name) || string.IsNullOrEmpty(n.contentid)) return false;
		}

		return true;
	}

	/// <summary>
	/// Throws on empty arguments so a node that IsValid would reject is never stored.
	/// </summary>
	public MakePathInput BuildNode(string name, string contenttype)
	{
		if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(contenttype))
			throw new Exception("Bad request");

		nodes.Add(new PathNode(){ name=name, contentid=contenttype });
		return this;
	}
}

public class MakePathOutput
{
	public string teamid { get; private set; }
	public List<PathNode> nodes = new List<PathNode>();

	public MakePathOutput(string teamid)
	{
		this.teamid = teamid;
	}

	public MakePathOutput BuildNode(string name, string contentid)
	{
		nodes.Add(new PathNode(){ name=name, contentid=contentid });
		return this;
	}

	/// <summary>
	/// Entries follow node order, so index 0 holds the first node added.
	/// </summary>
	public string[] AsArray()
	{
		var arr = new string[nodes.Count];
		for (var i = 0; i < nodes.Count; i++)
		{
			arr[i] = nodes[i].contentid;
		}
		return arr;
	}

	/// <summary>
	/// With no nodes it falls back to the team id passed through Id.ReplaceType with "tf".
	/// </summary>
	public string LeafContent()
	{
		if (nodes.Count > 0)
			return nodes[nodes.Count-1].contentid;
		return Id.ReplaceType(this.teamid, "tf");
	}
};
}
