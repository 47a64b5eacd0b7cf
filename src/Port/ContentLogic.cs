/*
 * Keeps the local content tree: a synthetic root holds contents without a parent, and a registry
 * finds any content by id. Contents arrive from REST work items and from MQTT messages on the
 * api.msg router. Roots come back on "[cnttop", and children come back on one of three channels
 * whose handler decides how they are merged. Creation, update, deletion and undeletion update the
 * tree, registry, orphans, search and subscriptions, then broadcast on the _cntcre, _cntupd and
 * _cntdel channels. Any login state change wipes all of this state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Port.ContentPrivate;
using Port.Exp;
using Port.Msg;
using Port.Parse;
using Port.Rest;
using Port.Mqtt;
using static Port.Msg.Router;

namespace Port
{
    class ContentLogic : Lifecycle.IUpdater
    {
        public IList<Content> roots { get {
            return this.tree.children;
            } }
        /// <summary>
        /// Setting true walks the loaded team folder at once. Setting false only stops
        /// OnStreamingContent from handing later batches to the children handler.
        /// </summary>
        public bool isRecursing { get { return this._isRecursing; } set { this.SetRecursing(value); } }

        /// <summary>
        /// Synthetic root whose children are the contents with an empty parentid, plus every root
        /// returned by OnContentTops.
        /// </summary>
        private ContentRoot tree = new ContentRoot();

        internal readonly Port.ContentPrivate.ContentRegistry registry = new Port.ContentPrivate.ContentRegistry();
        internal readonly Port.ContentPrivate.Query query = new Port.ContentPrivate.Query();
        /// <summary>
        /// Holds content created before its parent is loaded, and deleted content kept so
        /// OnContentUndeleted can restore it.
        /// </summary>
        internal readonly Port.ContentPrivate.Orphans orphans = new ContentPrivate.Orphans();

        /// <summary>
        /// Routing keys passed to GetContentChildren. Replies on childrenChannel may fan out
        /// further while recursing, recurseChannel replies are only queued, and refreshChannel
        /// replies also remove children that are no longer reported.
        /// </summary>
        internal readonly string childrenChannel = "[cntchil-cntlgc";
        internal readonly string recurseChannel = "[cntchil-cntlgcrcrse";
        private readonly string refreshChannel = "[cntchil-cntlgcrfrsh";

        private readonly Api api;
        private bool _isRecursing;

        private readonly Port.ContentPrivate.RefRegistry refRegistry;
        internal readonly Port.ContentPrivate.RemoteRegistry remoteRegistry;
        private readonly SubscriptionRegistry subscriptions;
        private readonly UpdateManager updateManager;
        internal readonly Port.ContentPrivate.ContentQueue queue;
        private readonly Port.ContentPrivate.ChangesCache changesCache;
        internal readonly Port.ContentPrivate.UserContent userContent;
        private readonly GetChildrenHandler childrenHandler;
        private readonly ChildrenUpdate childrenUpdate;

        /// <summary>
        /// Broadcast channels for created, updated and deleted content. Per-content listeners are
        /// reached separately through Content.SendUpdate.
        /// </summary>
        private readonly Channel<ContentCreated> contentCreatedChan;
        private readonly Channel<Content, ContentUpdate> contentUpdatedChan;
        private readonly Channel<string> contentDeletedChan;
        internal ContentLogic(Api api)
        {
            // Runs as a lifecycle updater at priority -10. Handlers are bound only after every
            // helper below exists, so no message can reach a half-built object.
            api.lifecycle.AddUpdater(this, -10);
            this.api = api;
            this.refRegistry = new Port.ContentPrivate.RefRegistry(api);
            this.remoteRegistry = new Port.ContentPrivate.RemoteRegistry(api);
            this.updateManager = new UpdateManager(api);
            this.subscriptions = new SubscriptionRegistry(api);
            this.queue = new ContentPrivate.ContentQueue(api, this);
            this.userContent = new ContentPrivate.UserContent(api);
            this.childrenHandler = new PrivGetChildrenHandler(api);
            this.changesCache = new ContentPrivate.ChangesCache(api);
            this.contentCreatedChan = api.msg.GetChannel<ContentCreated>("_cntcre");
            this.contentUpdatedChan = api.msg.GetChannel<Content, ContentUpdate>("_cntupd");
            this.contentDeletedChan = api.msg.GetChannel<string>("_cntdel");

            api.OnLoginStateChanged += OnLoginState;

            api.msg.Add<Content>("_leavespace", OnLeaveSpace);
            api.msg.Add<string, System.Collections.Generic.List<ContentUpdate>>(
                "[cnttop", this.OnContentTops
            );
            api.msg.Add<GetContentChildrenOut>(childrenChannel, OnStreamingContent);
            api.msg.Add<GetContentChildrenOut>(recurseChannel, OnRecurseStreamingContent);
            api.msg.Add<GetContentChildrenOut>(refreshChannel, OnRefreshStreamingContent);
            api.msg.Add<ContentUpdate, Meta>("[cntcr", OnMqttContentCreated);
            api.msg.Add<ContentUpdate, Meta>("[cntupd", OnMqttContentUpdated);
            api.msg.Add<string, Meta>("[cntdel", OnMqttContentDeleted);
            api.msg.Add<string, Meta>("[cntudel", OnMqttContentUndeleted);
            api.msg.Add<string, string[], Meta>("[cntattdel]", OnMqttContentAttributesDeleted);
            api.msg.Add<string[]>("[cntrfrs]", OnMqttContentRefreshed);
            api.msg.Add<ContentUpdate, Meta>("[cntmdupd", OnMqttMetadataUpdated);
        }

        /// <summary>
        /// Updates that arrived before their content was registered wait in changesCache (see
        /// OnContentUpdated). This tick lets the cache work through them.
        /// </summary>
        public void Update() {
            changesCache.Update();
        }

        #region Public API
        public Content FindContent(string contentid) {
            return this.registry.Find(contentid);
        }

        public void WalkContent(Func<Content, Flow> a) {
            this.tree.Walk(a);
        }
        #endregion

        #region Interface for other Logic classes
        internal void RefUseContent(Ref r, Action<Ref, Content> fn) {
            this.refRegistry.UseContent(r, fn);
        }
        #endregion

        private void SetRecursing(bool enabled) {
            // Repeated sets are ignored, so enabling twice does not start a second walk.
            if (this._isRecursing == enabled) {
                return;
            }
            this._isRecursing = enabled;
            if (this._isRecursing) {
                this.StartContentRecursion();
            }
        }

        private void StartContentRecursion() {
            // Needs a team id and that team's folder among the root children. Without either,
            // enabling recursion has no effect until later child batches arrive.
            if (string.IsNullOrEmpty(api.teamid)) {
                return;
            }
            Content folder = this.tree.GetTeamFolder(api.teamid);
            if (folder == null) {
                return;
            }

            // Subtrees whose id cannot have children are trimmed, for example a "b." content.
            // Every other node gets a children request if it still needs faulting.
            Func<Content, Flow> work = (c) => {
                if (!CanHaveChildren(c.id)) {
                    return Flow.Trim;
                }
                this.LoadOnDemand(c.content);
                return Flow.Continue;
            };

            folder._children.Walk(work);
        }

        private void OnLoginState(LoginState s) {
            // Every cache is dropped whatever the new state is. The registry uses ForceClear here,
            // while OnContentTops uses Clear.
            this.tree.Clear();
            this.registry.ForceClear();
            this.queue.Clear();
            this.orphans.Clear();
            this.updateManager.Clear();
            this.userContent.Clear();
        }

        internal void GetRoots(Teams teams) {
            tree.Clear();
            // Clears the root first. The reply is routed to "[cnttop" and handled by
            // OnContentTops.
            api.RunWork(new GetContentRoots(api, null, teams, "[cnttop"));
        }

        internal void OnLeaveSpace(Content content) {
            if (Api.staticapi == null) {
                return;
            }

            // Go through the tree from the leaf to the root, removing each node
            // We can't use recursion to get from the root first since we are modifying the collections as we
            // go through them.  Instead we do a post-order fashion where we wind up removing the left-most
            // leaf node each time.
            //
            //                               #### - remove me third
            //                             /    \
            //                          ## -    ## remove me second
            //                        /    \      
            //  remove me first  -     -     #
            while (content.children.Count > 0) {
                // Each pass deletes the first remaining child together with its whole subtree.
                // Only the descendants go; the content passed in stays registered.
                var count = content.children.Count;
                this.OnContentDeleted(content.children[0].id, true, false);
                // Something is wrong
                if (count == content.children.Count) {
                    Api.Logger.Log("ERROR! Failed to remove child during OnLeaveSpace last size: " + count + " current: " + content.children.Count);
                    return;
                }
            }
        }

        internal void UpdateContent(ContentUpdate update, string lockid, bool createlockhack, UpdateContentOpts opts) {
            this.updateManager.UpdateContent(update, lockid, createlockhack, opts);
        }

        internal void SynchronizeCaches(Content content, ContentUpdate update) {
            this.AssignSrc(content, update);
            if (update.parentid.isSet && update.parentid.value != content.parentid) {
                this.UpdateParent(content.parentid, update.parentid.value, content);
            }
        }

        private void OnContentTops(string userid, List<ContentUpdate> contents) {
            // Batches for another user, or with no user id, are dropped. The registry and root are
            // rebuilt from scratch for the current user.
            if (string.IsNullOrEmpty(userid) || userid != api.userid) {
                return;
            }

            this.registry.Clear();
            this.tree.Clear();

            if (contents != null) {
                var temp = new List<string>();
                foreach (var c in contents) {
                    // OnContentCreated returns null only for a missing update or an empty id.
                    // Otherwise the id is collected, even when the content already existed.
                    var r = this.OnContentCreated(c, false);
                    if (r != null) {
                        temp.Add(r.id);
                        // OnContentCreated might update the tree, so we must check if the tree doesnt already have the content
                        if (!this.tree.HasChild(r.id)) {
                            // AssignParent most likely already took care of it
                            this.tree.AddChild(r, true, true);
                        }
                    }
                }
                // Children are requested only after all roots are placed. Ids with prefixes that
                // never auto-load children, such as "s." or "z.", are skipped.
                if (temp.Count > 0) {
                    foreach(var tid in temp) {
                        if (!AutoGetChildren(tid)) {
                            continue;
                        }
                        api.RunWork(new GetContentChildren(api, null, tid, childrenChannel));
                    }
                }
            }

        }

        internal void LoadOnDemand(string contentid) {
            // Unknown ids are ignored rather than queried.
            var c = api.FindContent(contentid);
            if (c == null) {
                return;
            }
            this.LoadOnDemand(c.content);
        }

        internal void LoadOnDemand(ContentUpdate upd) {
            // Only content that still needs faulting and can hold children is fetched. The reply
            // lands on childrenChannel.
            if (!ContentLogic.NeedsLoadOnDemand(upd)) {
                return;
            }

            api.RunWork(new GetContentChildren(api, null, upd.id, childrenChannel));
        }

        internal void OnStreamingContent(string userid, List<ContentUpdate> contents,
                ContentReceiveRules rules, Action<QueryContentResponse> callback = null) {
            // An empty user id is accepted here, unlike OnContentTops. The batch is not applied
            // now; ContentQueue processes it later and calls the callback when done.
            if (!string.IsNullOrEmpty(userid) && userid != api.userid) {
                return;
            }
            this.queue.Append(contents, rules, callback);
        }

        private void OnStreamingContent(GetContentChildrenOut output) {
            if (!string.IsNullOrEmpty(output.userid) && output.userid != api.userid) {
                return;
            }

            if (this.isRecursing) {
                // While recursing, the handler sees the batch before it is queued and calls
                // SendStreamingRequest for children it selects. Those replies come back on this
                // same channel, so loading continues level by level.
                this.childrenHandler.Handle(output, this.SendStreamingRequest);
            }
            this.OnStreamingContent(output.userid, output.contents, ContentReceiveRules.None);
        }

        private void OnRecurseStreamingContent(GetContentChildrenOut output) {
            if (!string.IsNullOrEmpty(output.userid) && output.userid != api.userid) {
                return;
            }

            // Replies for a parent no longer in the registry, for example after a login reset, are
            // thrown away.
            var parent = this.FindContent(output.parentid);
            if (parent == null) {
                return;
            }

            var contents = output.contents;
            this.OnStreamingContent(output.userid, contents, ContentReceiveRules.None);
        }

        private void OnRefreshStreamingContent(GetContentChildrenOut output) {
            if (!string.IsNullOrEmpty(output.userid) && output.userid != api.userid) {
                return;
            }
            var parent = this.FindContent(output.parentid);
            if (parent == null) {
                return;
            }

            // Keep track of any children that might be deleted and also do a quick check if anything changed
            List<ContentUpdate> creates = new List<ContentUpdate>();
            // Mark phase: each reported child already known gets _found set and only its editable
            // flag refreshed. Unknown ids are gathered as creations.
            foreach (var update in output.contents) {
                var content = this.FindContent(update.id);
                if (content == null) {
                    creates.Add(update);
                    continue;
                }

                content._found = true;
                if (content.content == null) {
                    continue;
                }

                content.content.editable = update.editable;
            }

            // Process any new creations
            this.OnStreamingContent(output.userid, creates, ContentReceiveRules.None);

            // Handle the case where pagination data in is indeterminate.  This occurs when the query is made
            // through admin APIs at this time.  We need to remove any child where found is false.
            if (output.finished && parent._children != null) {
                List<string> deletes = null;
                foreach (var child in parent._children.children) {
                    if (!child._found) {
                        if (deletes == null) {
                            deletes = new List<string>();
                        }
                        deletes.Add(child.id);
                    }
                }
                if (deletes != null) {
                    foreach(var id in deletes) {
                        // Deleted without keeping a copy in orphans, so a refresh removal cannot
                        // be undeleted.
                        this.OnContentDeleted(id, true, false);
                    }
                }
            }
        }

        private void SendStreamingRequest(ContentUpdate parent) {
            if (!AutoGetChildren(parent.id)) {
                return;
            }

            api.RunWork(new GetContentChildren(api, null, parent.id, childrenChannel));
        }

        internal Content OnContentCreated(ContentUpdate update, bool justNow, ContentReceiveRules rules = ContentReceiveRules.None) {
            // A null update or empty id yields null. An existing content gets the incoming refs
            // merged and its parent link repaired, and a created event is resent with justNow true
            // only under the Noisy rule.
            if (update == null || string.IsNullOrEmpty(update.id)) {
                return null;
            }

            var c = this.registry.Find(update.id);
            if (c != null) {
                ApplyCreatedHack(update, c.content);
                UpdateCreatedParent(c);
                if ((rules & ContentReceiveRules.Noisy) != 0) {
                    this.contentCreatedChan.Send(new ContentCreated(c, true));
                }
                return c;
            }

            c = update.AsContent(api);
            // Ids that GetChildrenHandler says cannot be parents are marked Ok at once, since they
            // have no children to fault in.
            if (!GetChildrenHandler.CanBeParent(c.id)) {
                c.SetFault(Fault.Ok, false);
            }

            c.content.ApplyRefsTo(api, c.content, false);

            // DoOnContentCreated registers the content before checking its parent. So the content
            // is findable and returned even when a missing parent without AllowOrphan stops it
            // from being attached or announced.
            this.DoOnContentCreated(c, update, justNow, rules);
            this.query.OnContentCreated(api, c.id);
            this.refRegistry.OnContentCreated(new ContentCreated(c, true));
            return c;
        }

        private void ApplyCreatedHack(ContentUpdate src, ContentUpdate dst) {
            if (src == null || dst == null) {
                return;
            }
            // Refs are merged only between two updates for the same id.
            if (src.id != dst.id) {
                return;
            }
            src.ApplyRefsTo(api, dst, false);
        }

        internal void OnContentUpdated(ContentUpdate update, ContentReceiveRules rules = ContentReceiveRules.None, Meta meta = null) {
            if (update == null || string.IsNullOrEmpty(update.id)) {
                return;
            }

            var c = this.registry.Find(update.id);
            // An update for an unknown id is parked in changesCache instead of being lost. Update
            // later lets the cache handle it.
            if (c == null) {
                this.changesCache.AddUpdate(update);
                return;
            }

            // The orphans store may take the update itself, for content it is still holding;
            // nothing else then happens here.
            if(this.orphans.ConsumeParentlessUpdate(api, c, update)) {
                return;
            }

            // apply parent hack
            string prevparentid = c.parentid;
            // The old parentid is read before ApplyTo, because ApplyTo may overwrite it. Comparing
            // afterwards shows whether the tree must move the node.
            update.ApplyTo(api, c.content, true);
            AssignSrc(c, update);
            var parentchanged = prevparentid != c.parentid;
            if (parentchanged) {
                var newparentid = c.parentid;
                this.UpdateParent(prevparentid, newparentid, c);
            }

            if ((rules & ContentReceiveRules.Quiet) == 0) {
                // This is an exact match, so AlwaysCreate combined with another flag falls through
                // to the update branch. AlwaysCreate alone emits a created event with justNow
                // false instead of an update.
                if (rules == ContentReceiveRules.AlwaysCreate) {
                    this.contentCreatedChan.Send(new ContentCreated(c, false));
                } else {
                    // The user metadata rides on the update only while it is sent. It is cleared
                    // before and after, so a stale or forwarded value never lingers on the shared
                    // update object.
                    update.userMetadata = null;
                    if (meta != null && !string.IsNullOrEmpty(meta.userMetadata)) {
                        update.userMetadata = meta.userMetadata;
                    }
                    this.SendUpdate(c, update);
                    update.userMetadata = null;
                }
            }

            // An update to content under a peer lock renews that lock through the lock logic.
            if (c.lockstate.isPeer) {
                api._lockLogic.KeepAlive(c.id);
            }
        }

        internal void OnSetMetadata(string _path, Metadata md) {
            // Needs a path with both an id and an attachment part, and at least one metadata
            // entry. Otherwise nothing happens.
            if (string.IsNullOrEmpty(_path) || md == null || md.Count < 1) {
                return;
            }
            var p = ContentPath.FromRaw(_path);
            if (string.IsNullOrEmpty(p.id) || string.IsNullOrEmpty(p.att)) {
                return;
            }
            var c = this.FindContent(p.id);
            if (c == null) {
                return;
            }
            // Builds an update carrying only the fault and this one ref. The content id serves as
            // the lock id, and the create-lock flag is off.
            var upd = UpdateCache.GetUpdate(c);
            upd.id = p.id;
            upd.fault = c.content.fault;
            if (upd._refs != null) {
                // otherwise we might stay with old keys
                upd._refs.Clear();
            }
            var r = new Ref(p.att, md);
            upd.SetRef(r);
            upd.SetRawRef(r);
            this.updateManager.UpdateContent(upd, upd.id, false, default(UpdateContentOpts));
            return;
        }

        private void UpdateParent(string prevparentid, string newparentid, Content content) {
            // An empty old parentid means the node sat under the root, so it is taken off there.
            // Example: moving from "" to a loaded parent removes it from the root and adds it
            // under that parent.
            if (string.IsNullOrEmpty(prevparentid)) {
                this.tree._children.Remove(content.id);
            }
            var oldparent = this.registry.Find(prevparentid);
            if (oldparent != null) {
                // The old parent's listeners get a children update after the removal.
                oldparent._children.Remove(content.id);
                oldparent.SendChildrenUpdate(this.childrenUpdate);
            }
            var newparent = this.registry.Find(newparentid);
            if (newparent != null) {
                newparent.AddChild(content, true, true);
            }
            // An empty new parentid puts the node back under the root with no parent link.
            if (string.IsNullOrEmpty(newparentid)) {
                this.tree.AddChild(content, true, true);
                content.parent = null;
            }
        }

        private void UpdateCreatedParent(Content content) {
            if (content == null || string.IsNullOrEmpty(content.parentid)) {
                return;
            }
            // Nothing is done when the parent link already matches parentid, or when the parent is
            // not loaded yet.
            if (content.parent != null && content.parent.id == content.parentid) {
                return;
            }
            var parent = this.FindContent(content.parentid);
            if (parent != null) {
                parent.AddChild(content, true, false);
            }
        }

        internal void SendUpdate(Content content, ContentUpdate update) {
            if (content == null || update == null) {
                return;
            }

            // Per-content listeners are called first, then the global _cntupd channel.
            content.SendUpdate(update);
            this.contentUpdatedChan.Send(content, update);
        }

        private void DoOnContentCreated(Content content, ContentUpdate update, bool justNow, ContentReceiveRules rules = ContentReceiveRules.None) {
            // Registering first lets orphans.AssignParents attach any waiting orphans whose parent
            // is this content. AssignSrc also runs before the content is placed in the tree.
            this.registry.Add(content);
            this.orphans.AssignParents(api);
            this.AssignSrc(content, update);
            this.subscriptions.OnContentCreated(content);
            api._lockLogic.OnContentCreated(content);

            if (string.IsNullOrEmpty(content.parentid)) {
                this.tree.AddChild(content, true, true);
                content.parent = null;
            } else {
                var parent = this.registry.Find(content.parentid);
                if (parent == null) {
                    // With AllowOrphan the content waits in orphans and still reaches search and
                    // the created event. Without it, the method stops after registration.
                    if ((rules & ContentReceiveRules.AllowOrphan) != 0) {
                        this.orphans.MissingParent(content);
                    } else {
                        // if not allowed, do nothing, not even send the created event
                        return;
                    }
                } else {
                    // AddChild is skipped when this parent link is already set, for example after
                    // AssignParents above.
                    if (parent != content.parent) {
                        parent.AddChild(content, true, true);
                    }
                }
            }
            api._searchLogic.AddContent(content);

            // Quiet suppresses only the created event; search and subscriptions were already
            // updated.
            if ((rules & ContentReceiveRules.Quiet) != 0) {
                return;
            }
            this.contentCreatedChan.Send(new ContentCreated(content, justNow));
        }

        private void AssignSrc(Content content, ContentUpdate update) {
            // we have to extract this from here since update doesnt refer to content
            if (!update.srcid.isSet) {
                return;
            }
            // Set only when the update carries srcid. If the source is not loaded, src becomes
            // null.
            content.src = this.FindContent(update.srcid.value);
        }

        internal void OnContentDeleted(string contentid, bool removeFromParent, bool moveToOrphans) {
            var c = this.registry.Find(contentid);
            if (c == null) {
                return;
            }

            if (removeFromParent) {
                // A node that cannot be detached from the root or from its parent is left fully
                // registered, and no deleted event is sent.
                var removed = this.tree.Remove(c);
                if (!removed) {
                    return;
                }
            }

            this.registry.Remove(contentid);
            api._searchLogic.RemoveContent(contentid);
            this.subscriptions.OnContentDeleted(c);
            this.contentDeletedChan.Send(contentid);

            if (moveToOrphans) {
                this.orphans.Deleted(c);
            }

            // Descendants are unregistered with removeFromParent false, so c.children is not
            // changed while it is iterated. They stay inside the deleted node, which is what lets
            // OnContentUndeleted bring the subtree back.
            var children = c.children;
            foreach (var ch in children) {
                OnContentDeleted(ch.id, false, false);
            }
        }

        internal void OnContentUndeleted(string contentid) {
            // Only content kept by an MQTT delete, which moves it into orphans, can be restored.
            // Anything else is logged and ignored.
            var c = this.orphans.Undelete(contentid);

            if (c == null) {
                Api.Logger.Log("SDK UNIMPLEMENTED: ContentLogic.OnContentUndeleted() missing content, load it");
                return;
            }

            // Add it again!
            this.DoOnContentCreated(c, c.content, false);

            // Add all children
            foreach (var child in c.children) {
                this.OnContentChildUndeleted(child);
            }
        }

        private void OnContentAttributesDeleted(string contentid, string[] atts) {
            var c = this.registry.Find(contentid);
            if (c == null) {
                return;
            }

            var upd = c.content.CloneEmpty();
            upd.id = c.id;

            foreach (var att in atts) {
                // Only attributes with the "wref-" prefix are handled. For example "wref-thumb"
                // clears ref "thumb" and adds a removal entry; other names are ignored.
                if (att.StartsWith("wref-")) {
                    var name = att.Substring("wref-".Length);
                    c.content.ClearRef(name);
                    if (upd.updateRefs == null) {
                        upd.updateRefs = new List<UpdateValue<RefUpdate>>();
                    }

                    var uv = new UpdateValue<RefUpdate>();
                    uv.Remove(new RefUpdate(name));
                    upd.updateRefs.Add(uv);
                }
            }

            // The removal update reaches only this content's own listeners, not the global _cntupd
            // channel.
            c.SendUpdate(upd);
        }

        private void OnContentChildUndeleted(Content content) {
            this.DoOnContentCreated(content, content.content, false);
            foreach (var child in content.children) {
                this.OnContentChildUndeleted(child);
            }
        }

        private void OnMqttContentCreated(ContentUpdate upd, Meta meta) {
            if (upd == null || meta == null) {
                return;
            }

            // An echo from this device's "vr" app only copies notify and sub onto the existing
            // content. A full create for it is never queued.
            if (meta.deviceid == api.connection.deviceid && meta.deviceapp == "vr") {
                this.UpdateFromMqttContentCreated(upd, meta);
                return;
            }

            this.queue.Append(ContentQueue.Operation.Create, upd, ContentReceiveRules.None, null, meta);
            // A link whose source is not loaded triggers a query for the source, tagged with this
            // link's id.
            if (upd.hasSrcid) {
                if (!this.HasLocalContent(upd.srcid.value)) {
                    api.QueryContent(upd.srcid.value, null, new QueryContentOpts { link = upd.id });
                }
            }
        }

        private void OnMqttContentRefreshed(string[] path) {
            // Back up the tree until a node is located
            for (int ii = path.Length - 2; ii >= 0; ii--) {
                var content = this.FindContent(path[ii]);
                if (content == null) {
                    continue;
                }
                // Clearing _found starts the mark and sweep finished in OnRefreshStreamingContent.
                if (content._children != null) {
                    foreach (var c in content._children.children) {
                        c._found = false;
                    }
                }
                api.RunWork(new GetContentChildren(api, null, content.id, refreshChannel));
                return;
            }
        }

        private void OnMqttMetadataUpdated(ContentUpdate upd, Meta meta) {
            if (upd == null || meta == null) {
                return;
            }
            // Echoes from this device's "vr" app are ignored.
            if (meta.deviceid == api.connection.deviceid && meta.deviceapp == "vr") {
                return;
            }
            var content = this.FindContent(upd.id);
            if (content == null) {
                return;
            }

            bool needsUpdate = false;
            if (upd.updateRefs != null && upd.updateRefs.Count > 0) {
                foreach(var r in upd.updateRefs) {
                    var reall = r.value;
                    if (reall == null || reall.metadata == null || reall.metadata.Count < 1) {
                        continue;
                    }
                    var cur = content.FindRef(reall.name);
                    if (cur == null || cur.metadata == null) {
                        continue;
                    }
                    // Incoming metadata keys are merged into the matching loaded ref one by one;
                    // keys not sent are kept. Refs or content not loaded are skipped.
                    foreach (var kvp in reall.metadata) {
                        cur.metadata.Set(kvp.Key, kvp.Value);
                        needsUpdate = true;
                    }
                }
            }
            // The whole current content is sent as the update, and only when at least one key was
            // set.
            if (needsUpdate) {
                this.SendUpdate(content, content.content);
            }
        }

        private void UpdateFromMqttContentCreated(ContentUpdate upd, Meta meta) {
            var c = this.registry.Find(upd.id);
            if (c == null) {
                return;
            }
            c.content.notify = upd.notify;
            c.content.sub = upd.sub;
        }

        private void OnMqttContentUpdated(ContentUpdate upd, Meta meta) {
            if (upd == null || meta == null) {
                return;
            }

            // Own "vr" echoes are dropped. Everything else goes through the regular update path
            // with the meta, so userMetadata can reach listeners.
            if (meta.deviceid == api.connection.deviceid && meta.deviceapp == "vr") {
                return;
            }

            this.OnContentUpdated(upd, ContentReceiveRules.None, meta);
        }

        private void OnMqttContentDeleted(string contentid, Meta meta) {
            if (string.IsNullOrEmpty(contentid) || meta == null) {
                return;
            }

            if (meta.deviceid == api.connection.deviceid && meta.deviceapp == "vr") {
                return;
            }

            // Unlike other deletions, this one keeps the node in orphans so a later undelete can
            // restore it.
            this.OnContentDeleted(contentid, true, true);
        }

        private void OnMqttContentUndeleted(string contentid, Meta meta) {
            if (string.IsNullOrEmpty(contentid) || meta == null) {
                return;
            }

            if (meta.deviceid == api.connection.deviceid && meta.deviceapp == "vr") {
                return;
            }

            this.OnContentUndeleted(contentid);
        }

        private void OnMqttContentAttributesDeleted(string contentid, string[] atts, Meta meta) {
            if (string.IsNullOrEmpty(contentid) || atts == null || meta == null) {
                return;
            }
            if (meta.deviceid == api.connection.deviceid && meta.deviceapp == "vr") {
                return;
            }
            this.OnContentAttributesDeleted(contentid, atts);
        }

        private bool HasLocalContent(string contentid) {
            if (this.registry.Find(contentid) != null) {
                return true;
            }
            return false;
        }

        // Some kinds of content never have children, so don't request any here!
        // but this can be delayed, like in non lazy mode
        private static bool AutoGetChildren(string id) {
            if (id.StartsWithFast("z.")) {
                return false;
            }
            if (id.StartsWithFast("l.")) {
                return false;
            }
            if (id.StartsWithFast("s.")) {
                return false;
            }
            if (Id.HasIntegration(id)) {
                return false;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool NeedsLoadOnDemand(ContentUpdate upd) {
            // True only for content that still needs faulting, is not "s.", and passes
            // CanHaveChildren. For example a faultable "f.1" is true and "b.9" is false.
            if (upd == null || !upd.NeedsFault()) {
                return false;
            }
            if (upd.id.StartsWithFast("s.")) {
                return false;
            }
            return ContentLogic.CanHaveChildren(upd.id);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CanHaveChildren(string contentid) {
            // these kind of contents never have children
            if (contentid.StartsWithFast("b.")) {
                return false;
            }
            if (contentid.StartsWithFast("wb.")) {
                return false;
            }
            if (contentid.StartsWithFast("z.")) {
                return false;
            }
            if (contentid.StartsWithFast("c.")) {
                return false;
            }
            if (contentid.StartsWithFast("p.")) {
                return false;
            }
            if (contentid.StartsWithFast("sm.")) {
                return false;
            }
            if (contentid.StartsWithFast("dm.")) {
                return false;
            }
            if (contentid.StartsWithFast("val.")) {
                return false;
            }
            if (contentid.StartsWithFast("vpg.")) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Synthetic parent with a null id. It cannot be cloned, and its id type is empty.
        /// </summary>
        private class ContentRoot : Content
        {
            public ContentRoot() : base(null) { }
            public override Content Clone() {
                return null;
            }
            public override string IdType() {
                return "";
            }
            public void Clear() {
                this._children.Clear();
            }
            public Content GetTeamFolder(string teamid){
                // The team id is turned into a team-folder id with type "tf". Only the direct root
                // children are searched.
                string id = Id.ReplaceType(teamid, "tf");
                foreach(var c in this._children.children) {
                    if (c.id == id) {
                        return c;
                    }
                }
                return null;
            }

            /// <summary>
            /// Checks only the direct root children, one by one.
            /// </summary>
            public bool HasChild(string contentid) {
                if (string.IsNullOrEmpty(contentid)) {
                    return false;
                }

                if (this._children.children.Count < 1) {
                    return false;
                }
                foreach(var c in this._children.children) {
                    if (c.id == contentid) {
                        return true;
                    }
                }
                return false;
            }

            public bool Remove(Content content) {
                if (content == null) {
                    return false;
                }

                // removed tree from one level
                if (this._children.Remove(content.id)) {
                    return true;
                }

                // Try to remove it on its parent level
                if (content.parent == null) {
                    // We never should be in this state since it would mean we think we don't have a parent, but we should
                    Api.Logger.Log("Trying to remove internal content " + content.id + " with no parent");
                    return false;
                }

                return content.parent.RemoveChild(content.id);
            }

            public void Walk(Func<Content, Flow> a) {
                this._children.Walk(a);
            }

            private static string FolderId = "f.";
            private static string ProjectFolderId = "pf.";
            private static string TeamFolderId = "tf.";
            private static string UserFolderId = "uf.";
            private static bool IsFolder(string id) {
                return id.StartsWith(ProjectFolderId) ||
                        id.StartsWith(FolderId) ||
                        id.StartsWith(TeamFolderId) ||
                        id.StartsWith(UserFolderId);
            }

            private static bool IsProjectFolder(string id) {
                return id.StartsWith(ProjectFolderId);
            }
        }

        /// <summary>
        /// Children-handler rule used while recursing: a child with a srcid, or with one of the
        /// listed prefixes, never needs faulting. Every other child does.
        /// </summary>
        private sealed class PrivGetChildrenHandler : GetChildrenHandler {
            public PrivGetChildrenHandler(Api api) : base(api) { }
            protected override bool NeedsFault(string parentid, ContentUpdate upd) {
                return NeedsFaultFast(parentid, upd);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private bool NeedsFaultFast(string parentid, ContentUpdate upd) {
                if (!string.IsNullOrEmpty(upd.srcid.value)) {
                    return false;
                }

                if (Port.Parse.StringComparison.StartsWith(upd.id, SpaceId)) {
                    return false;
                }
                if (Port.Parse.StringComparison.StartsWith(upd.id, CubeId)) {
                    return false;
                }
                if (Port.Parse.StringComparison.StartsWith(upd.id, PropId)) {
                    return false;
                }
                if (Port.Parse.StringComparison.StartsWith(upd.id, GroupId)) {
                    return false;
                }

                return true;
            }

            private static string CubeId = "c.";
            private static string GroupId = "m.";
            private static string SpaceId = "s.";
            private static string PropId = "p.";
        }
    }

}
