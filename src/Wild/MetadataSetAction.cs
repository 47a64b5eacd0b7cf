/*
 * Undoable change of one metadata key on a content item. Each step builds a Metadata holding the
 * key and one value and runs it as a set-metadata command. The target is named contentid + "_" +
 * refname, so "c1" and "notes" give "c1_notes".
 */
using Port;
using UnityEngine;
using static Wild.Wildspace;

namespace Wild
{
	public class MetadataSetAction : UndoRedoAction
	{
		bool setting;

		readonly string contentid;
		readonly string refname;
		readonly string lockid;

		readonly string key;
		readonly string newvalue;
		readonly string prevvalue;

		public override string friendlyName
		{
			get
			{
				if(!setting)
					return "Reset";
				return "Set";
			}
		}

		public MetadataSetAction(string contentid, string refname, string key, string newvalue, string prevvalue)
		{
			this.contentid = contentid;
			this.refname = refname;
			this.lockid = contentid + "_" + refname;

			this.key = key;
			this.newvalue = newvalue;
			this.prevvalue = prevvalue;

			AddActionType(this.contentid, Actions.CREATION);
			AddActionType(this.contentid, Actions.TRANSFORMATION);
		}

		/// <summary>
		/// With setting false, Undo writes prevvalue and Redo writes newvalue; with setting true
		/// the two are swapped.
		/// </summary>
		public override void Undo()
		{
			if(setting)
				Set(newvalue);
			else
				Set(prevvalue);
		}
		public override void Redo()
		{
			if(setting)
				Set(prevvalue);
			else
				Set(newvalue);
		}

		/// <summary>
		/// Builds a single-key Metadata and one command, so each value is sent in a single
		/// RunCommands call.
		/// </summary>
		void Set(string value)
		{
			Port.Metadata data = new Port.Metadata();

			data.Set(key, value);

			Port.CommandBuilder builder = new Port.CommandBuilder();
			builder.AddSetMetadata(lockid, data, true);
			port.RunCommands(builder, null);
		}

		void PrintJson(string value)
		{
			Port.Metadata data = new Port.Metadata();
			data.Set(key, value);
			var token = data.GetJson(key);
			if(token != null)
				Debug.Log("json: " + token.ToJSON(0));
			else
				Debug.Log("no json");
		}
	}
}
