/*
 * Drives the portfolio's library mode. Each refresh fills the list from one of three sources: a
 * running search when a filter pattern is set, a recent-activity query at the root, or the current
 * path's children filtered by type. Content and navigation messages are subscribed in the
 * constructor and removed in OnDestroy. They either trigger a refresh or patch a single item and
 * push UpdateNetwork. The path id, team and top-level view together decide atRoot and
 * showingRecent. Those in turn decide which switches are shown and which empty-list message goes
 * into the serialized library data.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Wild {

	internal sealed class PortfolioLibraryController : PortfolioScrollController {

		/// <summary>
		/// Only matters at the root: showingRecent requires Recents and atRoot together.
		/// </summary>
		public enum TopLevelView {
			Recents,
			Projects
		}

		public override Portfolio.Mode type { get { return Portfolio.Mode.LIBRARY; } }

		//----------------------------------------
		#region Variables

		static ConfigInt configRecentsCategoryLimit = Config.RegisterInt("Config.Library.RecentCategoryLimit", 4, 1, 32, "Maximum number of recent results, per category, displayed in the library");

		/// <summary>
		/// Label sent with the path-change event in place of the path while recents are shown.
		/// </summary>
		static Location.LocalizedString recentActivity = new Location.LocalizedString("RecentActivity");

		/// <summary>
		/// The base scroll class reaches this object through scrollData; this class also writes the
		/// empty-list message into it.
		/// </summary>
		PortfolioLibrarySerializer libraryData = new PortfolioLibrarySerializer();
		protected override PortfolioScrollSerializer scrollData { get { return libraryData; } }

		string pathId;
		string contentPathString;
		bool searchEnabled;

		/// <summary>
		/// Path ids with this prefix count as the root, and for integration teams they also turn
		/// search off.
		/// </summary>
		static string TeamFolderStart = "tf.";
		bool activeTeam;

		/// <summary>
		/// Tells RefreshItems to start a new recents query once; while it is false, the cached
		/// recentResults are reused.
		/// </summary>
		bool refreshRecents;
		TopLevelView topLevelView;

		Port.Team currentTeam;
		PortfolioController controller;

		Portfolio.ItemFilter currentFilter = Portfolio.ItemFilter.PROJECT;

		bool inHomeSpace { get { return player.isInWelcomeSpace; } }

		#endregion
		//----------------------------------------
		#region Search Vars

		bool newItemAdded;
		/// <summary>
		/// Non-null while a search is running. RefreshItems only starts one when this is null, so
		/// CancelSearch must clear it before a new pattern takes effect.
		/// </summary>
		Port.RunningSearch runningSearch;
		readonly List<Port.Content> runningSearchResults = new List<Port.Content>();

		/// <summary>
		/// Incremented for every recents query. When it equals lastRecentResponse, RefreshMessage
		/// stops reporting loading.
		/// </summary>
		uint lastRecentRequest;
		uint lastRecentResponse;
		/// <summary>
		/// An initial capacity of 12 equals three queries at the default per-category limit of 4.
		/// </summary>
		readonly List<Port.Content> recentResults = new List<Port.Content>(12);

		#endregion
		//----------------------------------------

		public override bool isSearchable { get { return searchEnabled; } }

		/// <summary>
		/// A null, empty or "tf."-prefixed id is the root; for example, pathId "tf.abc" gives true.
		/// </summary>
		bool atRoot { get { return string.IsNullOrEmpty(pathId) || pathId.StartsWith(TeamFolderStart); } }
		bool showingRecent { get { return topLevelView == TopLevelView.Recents && atRoot; } }
		bool atCollection { get { return pathContent.IsFolder(); } }
		bool searching { get { return !string.IsNullOrEmpty(filter.pattern); } }

		/// <summary>
		/// Looked up again on every access and may be null when the id is unknown.
		/// </summary>
		Port.Content pathContent { get { return port.FindContent(pathId); } }


		//----------------------------------------
		#region Main Entry Points

		public TopLevelView RootView {
			// Changing the view while at the root flags a recents re-query. It also resends the
			// path event so the label switches between recent activity and the path.
			set {
				if (value != topLevelView) {
					topLevelView = value;
					if (atRoot) {
						refreshRecents = true;
						SendPathChangeEvent();
					}
				}
			}
		}

		/// <summary>
		/// The collection-selection key is scoped to this player and this mode, so only selections
		/// meant for this library move its path.
		/// </summary>
		public PortfolioLibraryController(PlayerController player, OnUpdateNetwork update) : base(player, update) {
			port.msg.Add<Port.ContentCreated>("_cntcre", OnContentCreated);
			port.msg.Add<Port.Content, Port.ContentUpdate>("_cntupd", OnContentUpdated);
			port.msg.Add<string>("_cntdel", OnContentDeleted);
			port.msg.Add<string>(Portfolio.GetEventKey(player.Id, this.type, Portfolio.Events.SELECT_COLLECTION), SetPathId);
			port.msg.Add<Port.Content>("ws_EntrSp", OnEnterSpace);
		}

		/// <summary>
		/// Removes exactly the handlers and keys registered in the constructor.
		/// </summary>
		public override void OnDestroy() {
			port.msg.Remove<Port.ContentCreated>("_cntcre", OnContentCreated);
			port.msg.Remove<Port.Content, Port.ContentUpdate>("_cntupd", OnContentUpdated);
			port.msg.Remove<string>("_cntdel", OnContentDeleted);
			port.msg.Remove<string>(Portfolio.GetEventKey(player.Id, this.type, Portfolio.Events.SELECT_COLLECTION), SetPathId);
			port.msg.Remove<Port.Content>("ws_EntrSp", OnEnterSpace);
		}

		public void Init(PortfolioController controller) {
			this.controller = controller;
		}

		public override void Show() {
			base.Show();
			// Recents are queried again on every show; other views only update their switches.
			if (showingRecent) {
				refreshRecents = true;
				Refresh();
			} else {
				RefreshSwitches();
			}
		}

		void SelectActiveTopLevelSwitch() {
			controller.SelectActiveSwitch(topLevelView == TopLevelView.Recents ? Portfolio.Switch.RECENTS : Portfolio.Switch.PROJECTS);
		}

		public void SetFilter(Portfolio.ItemType type) {
			// EMPTY means every type. Any other type becomes the single flag bit at its integer
			// value, so a type whose value is 2 gives flag 4. While recents are shown, the filter
			// is only stored.
			currentFilter = type == Portfolio.ItemType.EMPTY ? Portfolio.ItemFilter.ALL : (Portfolio.ItemFilter)(1 << (int)type);
			if (!showingRecent) {
				controller.SelectActiveSwitch(Portfolio.ItemToSwitch(type));
				Refresh();
			}
		}

		/// <summary>
		/// Dropping the running search makes the next RefreshItems start a fresh one with the new
		/// pattern.
		/// </summary>
		protected override void FilterPatternChanged() {
			CancelSearch();
		}

		void OnContentChanged(string id, string parentId) {
			// Refreshes only when the changed content is the current path itself or a direct child
			// of it.
			if (id == pathId || parentId == pathId) {
				Refresh();
			}
		}

		void OnContentCreated(Port.ContentCreated cc) {
			if (showingRecent)
				return;

			if (player.head.room != null && cc.content.id == player.head.room.spaceId) {
				RemoveItem(cc.content.id); // refreshing entire list would fetch content instead of using from network cache
			} else {
				OnContentChanged(cc.content.id, cc.content.parentid);
			}
		}

		void OnContentUpdated(Port.Content content, Port.ContentUpdate update) {
			// For content not in the list, a refresh happens in two cases. One is when its parent
			// is the open path. The other is when an empty-list message is showing, no search is
			// running and its fault state changed.
			var item = FindItem(content.id);
			if (item == null) {
				if (!showingRecent) {
					if (!string.IsNullOrEmpty(content.parentid) && pathContent != null && pathContent.id == content.parentid)
						Refresh();
					else if (runningSearch == null && !string.IsNullOrEmpty(libraryData.message) && update.fault.isSet)
						Refresh();
				}
				return;
			}

			// A parent change can move the item into or out of this list, so only a full refresh
			// is correct.
			if (update.parentid.isSet) {
				Refresh();
				return;
			}

			// update item from delta message
			bool needNetworkUpdate = false;
			if (update.name.isSet) {
				item.name = update.name.value;
				needNetworkUpdate = true;
			}

			var thumbnailRef = update.FindRefByTag("thumbnail");
			if (thumbnailRef != null) {
				// The thumbnail id is the content's own id, the same pairing AddItem uses.
				if (item.thumbId != update.id || item.assetThumbnailId != thumbnailRef.wref) {
					item.thumbId = update.id;
					item.assetThumbnailId = thumbnailRef.wref;
					needNetworkUpdate = true;
				}
			}

			// Fault and child-count changes alter nothing in the item here but still need pushing
			// to the view.
			if (update.fault.isSet || update.childCountIsSet) {
				needNetworkUpdate = true;
			}

			if (needNetworkUpdate) {
				UpdateNetwork();
			}
		}

		void OnContentDeleted(string contentid) {
		}

		public void SetTeam(Port.Team team, bool active) {
			CancelSearch();

			currentTeam = team;
			activeTeam = active;
			topLevelView = TopLevelView.Recents;
			if (team != null) {
				// Clearing pathId also stops SetPathId from returning early when the team's
				// content id equals the current path.
				pathId = null; // don't refresh path label
				SetPathId(team.contentid);
			}
		}

		void OnEnterSpace(Port.Content c) {
			CancelSearch();
			// Entering a space closes the portfolio for this player.
			port.msg.Send(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_STATE), Portfolio.State.CLOSED);
		}

		#endregion
		//----------------------------------------
		#region Recents

		void OnRecentsResponse(uint queryIndex, Port.GetRecentsResponses resps) {
			// Drops answers from older queries or arriving after the view left recents.
			if (!showingRecent || queryIndex != lastRecentRequest)
				return;

			if (resps.exception != null) {
				Debug.LogException(resps.exception);
				return;
			}

			// Ids already taken by an earlier category are skipped, and each category adds at most
			// the limit of new items. With limit 4, visited A,B,C,D,E adds A to D, and shared B,F
			// then adds only F.
			var seenContentIds = new HashSet<string>();
			int maximumPerCategory = configRecentsCategoryLimit.Value;
			for (int i = 0; i < resps.responses.Length; i++) {
				var r = resps.responses[i];
				if (r.exception != null) {
					Debug.LogException(r.exception);
					continue;
				}

				var added = 0;
				for (int j = 0; (j < r.content.Length) && (added < maximumPerCategory); j++) {
					var content = r.content[j];
					if (seenContentIds.Add(content.id)) {
						recentResults.Add(content);
						added++;
					}
				}
			}

			// Marks this query answered so RefreshMessage no longer shows loading.
			lastRecentResponse = queryIndex;

			for (int i = 0; i < recentResults.Count; i++) {
				AddItem(recentResults[i]);
			}

			RefreshMessage();
			UpdateNetwork();
		}

		void StartRecentQuery() {
			// Without a team no query is sent and the request counter stays unchanged.
			if (port.team == null)
				return;

			var maximumPerCategory = configRecentsCategoryLimit.Value;
			// aggregate successive queries to avoid hitting 32 item limit per search type
			var queries = new[] {
				Port.GetRecentsInput.VisitedSpaces(maximumPerCategory),
				Port.GetRecentsInput.SharedSpaces(maximumPerCategory),
				Port.GetRecentsInput.CreatedSpaces(maximumPerCategory)
			};

			recentResults.Clear();
			// The index is captured in the callback so OnRecentsResponse can reject stale
			// responses.
			uint requestIndex = ++lastRecentRequest;
			port.GetRecents(r => OnRecentsResponse(requestIndex, r), queries);
		}

		#endregion
		//----------------------------------------
		#region Refresh

		protected override bool RefreshItems() {
			// With no team or an inactive one the list stays empty. It returns true only when it
			// had to clear a message.
			if (currentTeam == null || !activeTeam) {
				if (!string.IsNullOrEmpty(libraryData.message)) {
					libraryData.message = string.Empty;
					return true;
				}
				return false;
			}

			if (this.searching) {
				var content = pathContent;
				if (content == null)
					return false;

				// The search starts once per pattern. Results gathered so far are re-added here,
				// and later ones arrive through OnSearchResults.
				if (runningSearch == null) {
					var options = new Port.SearchOpts {
						team = currentTeam.id,
						content = content.id,
						filter = filter,
					};
					runningSearch = port.StartSearch(options, this.OnSearchResults);
				}

				foreach (var c in runningSearchResults) {
					AddItem(c);
				}

				SortContent();

			} else if (showingRecent) {
				// The first refresh after the flag is set only sends the query, and its items
				// arrive in OnRecentsResponse; later refreshes re-add the cached results.
				if (refreshRecents) {
					refreshRecents = false;
					StartRecentQuery();
				} else {
					for (int i = 0; i < recentResults.Count; ++i) {
						AddItem(recentResults[i]);
					}
				}

			} else {
				var current = pathContent;
				if (current == null)
					return false;

				// This will load the bits of the space tree that VCs use for message logic
				// But load space tapes on demand, when the object is added to the world.
				port.LoadOnDemand(current.id);

				var children = current.children;

				// In the home space unknown content types map to NONE and are hidden; elsewhere
				// they match any filter.
				bool acceptUnknown = !inHomeSpace;
				foreach (var child in children) {
					if (IsCurrentContentType(child, acceptUnknown)) {
						AddItem(child);
					}
				}

				SortContent();
			}

			RefreshSwitches();
			RefreshMessage();

			return true;
		}

		/// <summary>
		/// Results are kept in runningSearchResults so later refreshes can rebuild the list without
		/// restarting the search.
		/// </summary>
		void OnSearchResults(Port.SearchResultsArgs args) {
			foreach (var content in args.contents) {
				AddItem(content);
				runningSearchResults.Add(content);
			}
			SortContent();
			UpdateNetwork();
		}

		void CancelSearch() {
			runningSearchResults.Clear();
			if (runningSearch != null) {
				runningSearch.Cancel();
				runningSearch = null;
			}
		}

		/// <summary>
		/// Sorts only when AddItem added something since the last sort.
		/// </summary>
		void SortContent() {
			if (newItemAdded) {
				libraryData.items.Sort(SortByName);
				newItemAdded = false;
			}
		}

		static int SortByName(PortfolioItemSerializer p1, PortfolioItemSerializer p2) {
			// Uses string.CompareTo, a culture-sensitive comparison of the item names.
			return p1.name.CompareTo(p2.name);
		}

		void RefreshMessage() {
			// Priority runs: items or a running search clear the message, then loading, then empty
			// recents, then a built sentence. For example, an empty collection below the root with
			// the SPACE filter and no voice text gives "No Spaces to display in this Collection".
			if (items.Count > 0 || runningSearch != null) {
				libraryData.message = "";
				return;
			}

			bool loading;
			if (showingRecent) {
				loading = this.lastRecentRequest != this.lastRecentResponse;
			} else {
				var content = pathContent;
				loading = content != null && content.fault == Port.Fault.Loading;
			}
			if (loading) {
				libraryData.message = "Loading...";
				return;
			}

			if (showingRecent && items.Count == 0) {
				libraryData.message = "No Recent Activity";
				return;
			}
			var context = "Project";
			if (!string.IsNullOrEmpty(libraryData.voiceTxt)) {
				context = "Search";
			} else if (atRoot) {
				context = "Team";
			} else if (atCollection) {
				context = "Collection";
			}

			var type = "Content";
			if (atRoot) {
				type = "Projects";
			} else {
				switch (currentFilter) {
					case Portfolio.ItemFilter.SPACE:
						type = "Spaces";
						break;
					case Portfolio.ItemFilter.PROP:
						type = "Assets";
						break;
					case Portfolio.ItemFilter.COLLECTION:
						type = "Collections";
						break;
				}
			}

			libraryData.message = "No " + type + " to display in this " + context;
		}

		void RefreshSwitches() {
			// At the root only the Recents and Projects switches show, and both are hidden while
			// searching.
			if(atRoot) {
				ToggleSwitch(Portfolio.Switch.BACK, false);
				ToggleSwitch(Portfolio.Switch.COLLECTION, false);
				ToggleSwitch(Portfolio.Switch.SPACES, false);
				ToggleSwitch(Portfolio.Switch.OBJECTS, false);
				ToggleSwitch(Portfolio.Switch.ALL, false);

				ToggleSwitch(Portfolio.Switch.RECENTS, !searching);
				ToggleSwitch(Portfolio.Switch.PROJECTS, !searching);

				SelectActiveTopLevelSwitch();
			} else {
				// In the home space below the root only Back is offered.
				if (inHomeSpace) {
					ToggleSwitch(Portfolio.Switch.BACK, true);
					ToggleSwitch(Portfolio.Switch.COLLECTION, false);
					ToggleSwitch(Portfolio.Switch.SPACES, false);
					ToggleSwitch(Portfolio.Switch.OBJECTS, false);
					ToggleSwitch(Portfolio.Switch.ALL, false);
				} else {
					ToggleSwitch(Portfolio.Switch.BACK, true);
					ToggleSwitch(Portfolio.Switch.COLLECTION, !atCollection);
					ToggleSwitch(Portfolio.Switch.SPACES, true);
					ToggleSwitch(Portfolio.Switch.OBJECTS, true);
					ToggleSwitch(Portfolio.Switch.ALL, true);
				}

				ToggleSwitch(Portfolio.Switch.RECENTS, false);
				ToggleSwitch(Portfolio.Switch.PROJECTS, false);
			}

			// The keyboard switch follows searchEnabled as set by SetPathId.
			ToggleSwitch(Portfolio.Switch.KEYBOARD, isSearchable);
		}
		#endregion
		//----------------------------------------
		#region Item Filter

		Portfolio.ItemFilter GetFilterForContext() {
			// In the home space, currentFilter is ignored: the root shows projects and deeper
			// levels show spaces and collections.
			if (inHomeSpace) {
				return this.atRoot ? Portfolio.ItemFilter.PROJECT : (Portfolio.ItemFilter.SPACE | Portfolio.ItemFilter.COLLECTION);
			} else {
				return this.currentFilter;
			}
		}

		static Portfolio.ItemFilter GetContentFilter(Port.Content content, bool acceptUnknown) {
			if (content.IsFolder()) {
				return Portfolio.ItemFilter.COLLECTION;
			} else if (content.IsProp() || content.IsCube() || content.IsGroup() || content.IsMaterial() || content.IsBrowser()) {
				// Props, cubes, groups, materials and browsers all share one category that matches
				// either the PROP or the MATERIAL filter.
				return Portfolio.ItemFilter.PROP | Portfolio.ItemFilter.MATERIAL;
			} else if (content.IsSpace()) {
				return Portfolio.ItemFilter.SPACE;
			} else if (content.IsProjectFolder()) {
				return Portfolio.ItemFilter.PROJECT;
			} else {
				return acceptUnknown ? Portfolio.ItemFilter.ALL : Portfolio.ItemFilter.NONE;
			}
		}

		bool IsCurrentContentType(Port.Content content, bool acceptUnknown) {
			var filter = this.GetFilterForContext();
			var contentFilter = GetContentFilter(content, acceptUnknown);
			// Accepted when the two flag sets overlap; for example, a PROP filter against
			// PROP|MATERIAL content leaves a nonzero result.
			return (filter & contentFilter) != 0;
		}

		#endregion
		//----------------------------------------
		#region Item Management

		bool AddItem(Port.Content c) {
			// Content without a name is never listed.
			if (string.IsNullOrEmpty(c.name)) {
				return false;
			}

			var itemType = Portfolio.GetPortfolioItemType(c);
			if (!CanAddItem(c, itemType)) {
				return false;
			}

			if (itemType != Portfolio.ItemType.EMPTY) {
				// Both thumbnail values stay empty unless the content has a thumbnail ref.
				string thumbId = "";
				string thumbRef = string.Empty;
				var thumbnail = c.FindRef("thumbnail");
				if (thumbnail != null) {
					thumbId = c.id;
					thumbRef = thumbnail.wref;
				}
				newItemAdded = true;

				// The mask is only set for props; it gets the VIDEO flag when proptype parses,
				// ignoring case, to VIDEO.
				var mask = 0;
				if (itemType == Portfolio.ItemType.PROP) {
					var flags = Portfolio.PropTypeFlags.NONE;
					var prop = c as Port.Prop;
					Prop.PropType type;
					if (prop != null && System.Enum.TryParse(prop.proptype, true, out type)) {
						if (type == Prop.PropType.VIDEO)
							flags |= Portfolio.PropTypeFlags.VIDEO;
					}
					mask = (int)flags;
				}

				return AddItem(c.id, c.srcid, c.name, thumbId, thumbRef, itemType, mask);
			}
			return false;
		}

		bool CanAddItem(Port.Content c, Portfolio.ItemType t) {
			if (t == Portfolio.ItemType.PROP || t == Portfolio.ItemType.MATERIAL) {
				if (!port.space.editable) {
					return false; // hide props from less privileged users
				}
				var a = c as Port.Prop;
				if (a != null && string.IsNullOrEmpty(a.proptype) && a.FindRef("photo") != null) {
					return false; // hide old photo assets w/o proptype
				}
			}

			return true;
		}

		#endregion
		//----------------------------------------
		#region Interface Events

		public override void OnAdd() {
			port.msg.Send(Portfolio.GetEventKey(player.Id, Portfolio.Events.CREATE));
		}

		public override void OnBack() {
			base.OnBack();
			// Moves to the parent; an empty parent id is ignored by SetPathId, so the path does
			// not change.
			var focus = this.pathContent;
			if (focus == null) {
				Debug.LogError("Couldn't find current focus");
				return;
			}

			SetPathId(focus.parentid);
		}

		#endregion
		//----------------------------------------


		string MakePathLabel(string contentid) {
			// Unknown or top-level content is labelled with its team's name, plus a prompt when
			// the team is active, or with a fixed label. Otherwise it walks up the parents while
			// each node has content, prepending names. Nodes A then B give "A | B", and unnamed
			// nodes show their id.
			var path = port.FindContent(contentid);
			if (path == null || path.parent == null) {
				var team = port.FindTeamForContent(contentid);
				if (team != null) {
					return team.name + (activeTeam ? " | Select a project" : "");
				} else {
					return "BrilaTo";
				}
			}

			var label = Port.Parse.StringBuilderCache.Acquire(16);
			
			bool isFirst = true;
			for (; path != null && path.content != null; path = path.parent) {
				var name = path.name;
				if (string.IsNullOrEmpty(name))
					name = path.id;
				if (!isFirst)
					label.Insert(0, " | ");
				isFirst = false;
				label.Insert(0, name);
			}
			return Port.Parse.StringBuilderCache.GetStringAndRelease(label);
		}

		void SetPathId(string newPathId) {
			if (string.IsNullOrEmpty(newPathId))
				return;

			// Reselecting the current path while searching clears the text and re-applies the
			// path; without a search it does nothing.
			if (pathId == newPathId) {
				if (this.searching) {
					OnText("");
				} else {
					return;
				}
			}

			pathId = newPathId;
			contentPathString = MakePathLabel(pathId);
			if (currentTeam.IsIntegration()) {
				// For integration teams search is off at team-folder roots and on everywhere else.
				searchEnabled = !pathId.StartsWith(TeamFolderStart);
			} else {
				searchEnabled = true;
			}

			if(showingRecent) {
				refreshRecents = true;
			}

			// The root shows projects and deeper levels show every type. SetFilter refreshes
			// unless recents are shown, and the path event then updates the label.
			SetFilter(atRoot ? Portfolio.ItemType.PROJECT : Portfolio.ItemType.EMPTY);
			SendPathChangeEvent();
		}

		void SendPathChangeEvent() {
			var label = showingRecent ? (string)recentActivity : contentPathString;
			port.msg.Send("ws_libnavteam", pathId, label);
		}
	}
}
