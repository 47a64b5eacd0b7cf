/*
 * Keeps a linked-list undo history with a cursor, undoStep, that points at the last applied step
 * or is null when none is applied. New actions arrive directly or through ws_undoAction, merge
 * into a Transaction when close in time, discard redoable steps and are broadcast by key on the
 * ws_ActionTrigger crowd topic. Incoming ws_ActionTrigger notifications remove every step
 * registered under the listed keys. Each change is reported through ws_undoChange.
 */
using SimpleJSON;
using Port;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Wild
{
	[Serializable]
	public class UndoRedoManager
	{
		public RoomController room { get; private set; }
		readonly LinkedList<UndoRedoAction> history = new LinkedList<UndoRedoAction>();
		Port.Api port;

		float groupActionsMargin = 0.25f;
		int maxNumberOfUndoSteps = 100;

		/// <summary>
		/// Maps each action key to the history nodes registered under it; a node appears at most
		/// once per key, and empty lists are dropped.
		/// </summary>
		readonly Dictionary<string, List<LinkedListNode<UndoRedoAction>>> matchingItems = new Dictionary<string, List<LinkedListNode<UndoRedoAction>>>();
		LinkedListNode<UndoRedoAction> undoStep;

		public UndoRedoManager(Port.Api port, RoomController room)
		{
			this.port = port;
			this.room = room;

			port.msg.Add<Port.CrowdNotified>("_crowdnotified", OnCrowdNotified);
			port.msg.Add<UndoRedoAction>("ws_undoAction", OnNewAction);
		}
		/// <summary>
		/// Unregisters both message handlers that the constructor added.
		/// </summary>
		public void OnDestroy()
		{
			port.msg.Remove<Port.CrowdNotified>("_crowdnotified", OnCrowdNotified);
			port.msg.Remove<UndoRedoAction>("ws_undoAction", OnNewAction);
		}

		/// <summary>
		/// Offline notifications and other topics are ignored; the actionType array in the message
		/// becomes the list of keys to clear.
		/// </summary>
		private void OnCrowdNotified(CrowdNotified e)
		{
			if(e.Mode == CrowdNotified.Modes.Offline || e.Topic != "ws_ActionTrigger")
				return;

			var ser = JSONNode.Parse(e.Message);
			int i = 0;
			string[] types = new string[ser["actionType"].Count];
			foreach(var node in ser["actionType"].AsArray)
			{
				types[i] = node.Value;
				i++;
			}

			ClearActionTypes(types);
		}

		private void OnNewAction(UndoRedoAction action)
		{
			AddAction(action);
		}

		/// <summary>
		/// After AddToHistory, undoStep.Value may be a Transaction rather than newAction, so keys
		/// are saved and broadcast for that stored value.
		/// </summary>
		public void AddAction(UndoRedoAction newAction)
		{
			newAction.manager = this;
			undoStep = AddToHistory(newAction);
			newAction = undoStep.Value;
			SaveActionType(newAction.actionType);
			TruncateHistory();
			var toJson = JSONNode.Parse("{}");
			for(int i = 0; i < newAction.actionType.Count; i++)
				toJson["actionType"][i] = newAction.actionType[i];
			string info = toJson.ToJSON(0);
			port.NotifyCrowd("ws_ActionTrigger", info);
			HistoryChanged();
		}

		/// <summary>
		/// Drops every node after the cursor, then the oldest node once the count exceeds
		/// maxNumberOfUndoSteps. Each add inserts at most one node, so with the default the history
		/// stays at 100.
		/// </summary>
		void TruncateHistory()
		{
			if(undoStep != null && undoStep.Next != null)
			{
				List<LinkedListNode<UndoRedoAction>> removeNodes = new List<LinkedListNode<UndoRedoAction>>();
				for(var hs = undoStep.Next; hs != null; hs = hs.Next)
					removeNodes.Add(hs);
				RemoveActions(removeNodes);
			}

			if(history.Count > maxNumberOfUndoSteps)
			{
				RemoveAction(history.First);
			}
		}

		/// <summary>
		/// Unindexes the node from every key, moves the cursor back if it points at this node, then
		/// unlinks it.
		/// </summary>
		public void RemoveAction(LinkedListNode<UndoRedoAction> actionNode)
		{
			foreach(string str in actionNode.Value.actionType)
			{
				List<LinkedListNode<UndoRedoAction>> nodeList;
				if(!matchingItems.TryGetValue(str, out nodeList))
					continue;
				nodeList.Remove(actionNode);
				if(nodeList.Count == 0)
					matchingItems.Remove(str);
			}
			if(actionNode == undoStep)
				undoStep = undoStep.Previous;
			history.Remove(actionNode);
			HistoryChanged();
		}

		void RemoveActions(List<LinkedListNode<UndoRedoAction>> _actionNodes)
		{
			if(_actionNodes == null)
				return;

			// Iterates a copy because RemoveAction edits the matchingItems lists, and
			// ClearActionTypes passes in one of those lists.
			foreach(LinkedListNode<UndoRedoAction> actionNode in new List<LinkedListNode<UndoRedoAction>>(_actionNodes))
			{
				RemoveAction(actionNode);
			}
		}

		/// <summary>
		/// Grouping compares against the stored step's timeStamp, which a Transaction keeps from
		/// its creation: actions at 0.0, 0.2 and 0.3 s merge, while one at 0.5 s starts a new node.
		/// A null cursor inserts first.
		/// </summary>
		LinkedListNode<UndoRedoAction> AddToHistory(UndoRedoAction newAction)
		{
			newAction.timeStamp = Time.time;

			if(history.Count > 0 && undoStep != null && Mathf.Abs(undoStep.Value.timeStamp - Time.time) <= groupActionsMargin)
			{
				if(undoStep.Value is Transaction)
					((Transaction)undoStep.Value).AddAction(newAction);
				else
				{
					var aTransaction = new Transaction(Time.time);
					aTransaction.AddAction(undoStep.Value);
					aTransaction.AddAction(newAction);
					undoStep.Value = aTransaction;
				}

				return undoStep;
			}
			else
			{
				if(undoStep != null && history.Count > 0)
					return history.AddAfter(undoStep, newAction);
				return history.AddFirst(newAction);
			}
		}

		void SaveActionType(List<string> actionTypes)
		{
			foreach(string str in actionTypes)
			{
				List<LinkedListNode<UndoRedoAction>> nodeList;
				if(!matchingItems.TryGetValue(str, out nodeList))
					nodeList = new List<LinkedListNode<UndoRedoAction>>();
				matchingItems[str] = nodeList;
				if(!nodeList.Contains(undoStep))
					nodeList.Add(undoStep);
			}
		}

		void ClearActionTypes(string[] actionTypes)
		{
			for(int i = 0; i < actionTypes.Length; i++)
			{
				List<LinkedListNode<UndoRedoAction>> nodeList = matchingItems.ContainsKey(actionTypes[i]) ? matchingItems[actionTypes[i]] : null;
				RemoveActions(nodeList);
			}
		}

		public void Undo()
		{
			if(history.Count == 0 || undoStep == null)
				return;

			undoStep.Value.Undo();
			undoStep = undoStep.Previous;
			HistoryChanged();
		}

		/// <summary>
		/// With a null cursor the first node is redone; with the cursor on the last node there is
		/// nothing to redo.
		/// </summary>
		public void Redo()
		{
			if(history.Count == 0 || (undoStep != null && undoStep.Next == null))
				return;

			var next = undoStep == null ? history.First : undoStep.Next;
			next.Value.Redo();
			undoStep = next;
			HistoryChanged();
		}

		/// <summary>
		/// With a null cursor, every entry counts as after.
		/// </summary>
		void HistoryChanged()
		{
			int before = 0;
			int after = 0;

			bool passedUndoStep = undoStep == null;
			foreach(var item in history)
			{
				if(passedUndoStep)
					after++;
				else if(undoStep != null)
					before++;

				passedUndoStep = undoStep == null || item == undoStep.Value;
			}

			port.msg.Send("ws_undoChange", before, after);
		}
	}
}
