/*
 * Defines Ref, a named reference whose wref and tag come from a string Metadata map, and
 * RefUpdate, its sparse form, which is read from and written to JSON and copied onto a Ref by
 * ApplyTo. ApplyTo drops the Ref's cached Content when the wref changes, so the next UseContent
 * call fetches it again. UseContent either hands over that cached Content at once or passes the
 * request to the static Api instance. Report collects a log message or exception with optional
 * tags and extras. The response structs pair a result with an Exception or Error and do not change
 * after construction.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using SimpleJSON;

#pragma warning disable 0649 // unassigned fields

namespace Port
{
	//
	// Ref: Reference to a child or referenced content
	//

	public class Ref
	{	
		public readonly string name;
		
		/// <summary>
		/// Cache for wref, filled from the "wref" metadata entry on first read. A null result is
		/// not cached, so the metadata is read again on the next access.
		/// </summary>
		private string _wref;
		public string wref {
			get {
				if (_wref == null)
					_wref = _metadata.Get ("wref");
				return _wref;
			}
			internal set {
				_wref = value;
			}
		}
		public Metadata metadata {
			get {
				return _metadata;
			}
		}
		/// <summary>
		/// Reads the "wtag" entry on every access and returns null when there is no metadata.
		/// </summary>
		public string tag {
			get {
				if (_metadata == null)
					return null;
				return _metadata.Get ("wtag");
			}
		}

        /// <summary>
        /// String == is an ordinal comparison here, and a null tag simply gives false.
        /// </summary>
        public bool isPhoto {
            get {
                return tag == "photo";
            }
        }

        public bool isThumbnail {
            get {
                return tag == "thumbnail";
            }
        }

        // required for json serializer
        internal Metadata _metadata = new Metadata();

		/// <summary>
		/// Keeps the empty Metadata from the field initializer, so the wref getter has a map to
		/// read.
		/// </summary>
		public Ref (string name)
		{
			this.name = name;
		}
		
		/// <summary>
		/// With a null md the Ref keeps its empty Metadata and has no wref. Otherwise it builds its
		/// own Metadata from md and fills the wref cache from md's "wref" entry.
		/// </summary>
		public Ref (string name, Metadata md)
		{
			this.name = name;
			if (md != null) {
				_metadata = new Metadata (md);
				wref = md.Get ("wref");
			}
		}
		
		/// <summary>
		/// Used by Clone. Unlike the RefUpdate overload it also copies the cached Content, so a
		/// clone can serve UseContent without a new fetch. Reading that.wref may first fill the
		/// source's wref cache.
		/// </summary>
		protected Ref (Ref that)
		{
			name = that.name;
			if (that._metadata != null)
				_metadata = new Metadata (that._metadata);
			wref = that.wref;
			_content = that._content;
		}
		/// <summary>
		/// Takes name, wref and metadata from an update but attaches no Content, so the first
		/// UseContent call goes through the Api.
		/// </summary>
		internal Ref (RefUpdate that)
		{
			name = that.name;
			if (that.metadata != null)
				_metadata = new Metadata (that.metadata);
			wref = that.wref;
		}
		/// <summary>
		/// Virtual so derived Ref types can return a copy of their own type. The base version uses
		/// the protected copy constructor.
		/// </summary>
		internal virtual Ref Clone()
		{
			return new Ref(this);
		}
		
		//
		// accessors
		//
		
		public string GetString(string key)
		{
			// Same lookup as tag, but for any key. It returns null when metadata is absent.
			if (metadata == null)
				return null;
			return metadata.Get(key);
		}

		/// <summary>
		/// Calls fn at once with the cached Content when there is one. Otherwise, if the static Api
		/// is set, the request goes to its content logic. If the Api is not set, the method returns
		/// and fn is never called.
		/// </summary>
		public virtual void UseContent(Action<Ref,Content> fn)
		{
            if (_content != null) {
                // already have the content - provide it to the client
                fn.Invoke (this, _content);
				return;
			}
			if (Api.staticapi == null)
				return;
			Api.staticapi._contentLogic.RefUseContent(this, fn);
		}

		/// <summary>
		/// Cached Content for this Ref. ApplyTo clears it when the wref changes, and clones share
		/// it.
		/// </summary>
		internal Content _content;
	}
	
	//
	// RefUpdate: Serializable representation of a Ref
	//  (Interface required for a sparse update)
	//

	public class RefUpdate : IJsonSerializer, INameable
	{
		public string name;
		public string wref;
		/// <summary>
		/// Starts empty. DeserializeFromJson creates a new one if the field has been set to null.
		/// </summary>
		public Metadata metadata = new Metadata();
		
		internal RefUpdate(string name)
		{
			this.name = name;
		}
		public RefUpdate(string name, string wref) 
		{ 
			this.name = name;
			this.wref = wref;
		}
		internal RefUpdate(RefUpdate that)
		{
			name = that.name;
			wref = that.wref;
			if (that.metadata != null)
				metadata = new Metadata (that.metadata);
		}
		/// <summary>
		/// Captures a Ref as an update. Reading that.wref may fill the source Ref's wref cache from
		/// its metadata.
		/// </summary>
		internal RefUpdate(Ref that)
		{
			name = that.name;
			wref = that.wref;
			if (that.metadata != null)
				metadata = new Metadata (that.metadata);
		}
		
		//
		// INameable
		//
		
		public string GetName() {
			return name;
		}
		
		//
		// accessors
		//
		
		internal void ApplyTo(Api api, Ref dst)
		{
			// A new wref means the cached Content belongs to the old target, so it is dropped.
			// Unlike the constructors, this assigns the update's own Metadata instance rather than
			// building a new one from it.
			if (dst.wref != wref)
				dst._content = null;
			dst.wref = wref;
			dst._metadata = metadata;
		}

		//
		// IJsonSerializable
		//

		public virtual JSONNode SerializeToJson()
		{
			// Writes wref first and then every metadata entry, so a "wref" metadata key replaces
			// it: wref "a" with metadata wref "b" gives {"wref":"b"}. A null or empty wref is left
			// out.
			JSONNode node = new JSONClass();
			if (!string.IsNullOrEmpty(wref))
				node["wref"] = wref;
			if (metadata != null)
			{
				foreach(var kv in metadata._data)
					node [kv.Key] = kv.Value;
			}
			return node;
		}
		
		public virtual void DeserializeFromJson(JSONNode n)
		{
			// A null node, or one that is not a JSON object, leaves the update unchanged.
			if (n == null)
				return;
			JSONClass node = n.AsObject;
			if (node == null)
				return;
			
			// Every key, "wref" included, is also stored in metadata. The existing metadata is not
			// cleared first, so keys missing from the node keep their earlier values.
			foreach (var kv in node)
			{
				if (kv.Key == "wref")
					wref = (string)kv.Value;
				if (metadata == null)
					metadata = new Metadata ();
				metadata.Set(kv.Key, (string)kv.Value);
			}


			//
			// HACK - At has some incosistent data going into
			// its db. Fix it clientside.
			//
			if (!string.IsNullOrEmpty(wref) 
				&& !string.IsNullOrEmpty(name) 
				&& name == "itga" 
				&& !Port.Parse.StringExtensions.StartsWithFast(wref, "a.")
				&& metadata != null)
			{
				// Example: name "itga", wref "x" and wkey "k" turn wref into "a.k-x". The result
				// is also written to the "wref" metadata entry, so a later SerializeToJson emits
				// the new value. A wref already starting with "a.", or an empty wkey, is left as
				// it is.
				string srckey = metadata.Get ("wkey");
				if (!string.IsNullOrEmpty(srckey))
				{
					wref = "a." + srckey + "-" + wref;
					metadata.Set ("wref", wref);
				}
			}
		}
    }

    //
    //  Representation of an analytics log
    //

    public class Report
    {
        /// <summary>
        /// Both lists are created on the first add and hold pairs, so duplicate keys are kept in
        /// insertion order.
        /// </summary>
        private List<KeyValuePair<string, string>> _tags;
        private List<KeyValuePair<string, object>> _extra;
        /// <summary>
        /// Major has the same value as Error (3), so the two compare equal.
        /// </summary>
        public enum Level : short
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3,
            Fatal = 4,
            Major = Error,
        }
        public Level level { get; set; }
        public string message { get; set; }
        public Exception exception { get; set; }
        internal bool hasTags
        {
            get
            {
                return _tags != null && _tags.Count > 0;
            }
        }
        /// <summary>
        /// Shared read-only empty list returned when no tag was ever added, so tags is never null
        /// and nothing is allocated.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> emptyTags = new List<KeyValuePair<string, string>>();
        private static readonly IList<KeyValuePair<string, string>> emptyReadTags = emptyTags.AsReadOnly();
        public IList<KeyValuePair<string, string>> tags
        {
            get
            {
                // AsReadOnly wraps the live list, so tags added later by AddTag also show up
                // through a wrapper obtained earlier.
                if (_tags != null)
                {
                    IList<KeyValuePair<string, string>> readonlytags = _tags.AsReadOnly();
                    return readonlytags;
                }
                return emptyReadTags;
            }
        }
        internal bool hasExtra
        {
            get
            {
                return _extra != null && _extra.Count > 0;
            }
        }
        private static readonly List<KeyValuePair<string, object>> emptyExtras = new List<KeyValuePair<string, object>>();
        private static readonly IList<KeyValuePair<string, object>> emptyReadExtras = emptyExtras.AsReadOnly();
        public IList<KeyValuePair<string, object>> extra
        {
            get
            {
                // Same pattern as tags: a live read-only view, or the shared empty one.
                if (_extra != null)
                {
                    IList<KeyValuePair<string, object>> readextras = _extra.AsReadOnly();
                    return readextras;
                }
                return emptyReadExtras;
            }
        }
        /// <summary>
        /// A message report defaults to Debug, while the exception constructor below defaults to
        /// Error.
        /// </summary>
        public Report(string message, Level level = Level.Debug)
        {
            this.message = message;
            this.level = level;
        }
        public Report(Exception exception, Level level = Level.Error)
        {
            this.exception = exception;
            this.level = level;
        }
        /// <summary>
        /// Returns this so calls can be chained, e.g. new
        /// Report(msg).AddTag("a","b").AddExtra("n",1).
        /// </summary>
        public Report AddTag(string key, string value)
        {
            if (_tags == null)
                _tags = new List<KeyValuePair<string, string>>();
            _tags.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        public Report AddExtra(string key, object value)
        {
            if (_extra == null)
                _extra = new List<KeyValuePair<string, object>>();
            _extra.Add(new KeyValuePair<string, object>(key, value));
            return this;
        }
    }

    //
    // Surface
    //

    public struct DocumentResponse
    {
        public readonly Exception exception;
        public readonly Document document;
        internal DocumentResponse(Exception exception, Document document)
        {
            this.exception = exception;
            this.document = document;
        }
    }

    public struct GeneratePinResponse
    {
        public readonly Exception exception;
        public readonly string pin;
        public readonly string secret;
        public bool isValid
        {
            get
            {
                // Valid only when both pin and secret are non-empty.
                return !string.IsNullOrEmpty(pin) && !string.IsNullOrEmpty(secret);
            }
        }
        internal GeneratePinResponse(Exception exception, string pin, string secret)
        {
            this.exception = exception;
            this.pin = pin;
            this.secret = secret;
        }
    }

    //
    // Teams
    //

    public struct TeamChangeResponse
    {
        public readonly Exception exception;
        public readonly string requestedTeamId;
        public readonly Overflow overflow;
        public readonly Team team;
        public bool isTimeout
        {
            get
            {
                // Decided from the exception alone, by asking Port.Exceptions.IsHttpStatus about
                // HTTP 408.
                return Port.Exceptions.IsHttpStatus(exception, System.Net.HttpStatusCode.RequestTimeout);
            }
        }
        internal static TeamChangeResponse NewError(Exception exception, string requestedTeamId, Overflow overflow, Team team)
        {
            return new TeamChangeResponse(exception, requestedTeamId, overflow, team);
        }
        /// <summary>
        /// The requested id comes from team.id, so team must not be null. Exception and overflow
        /// are left null.
        /// </summary>
        internal static TeamChangeResponse NewOk(Team team)
        {
            return new TeamChangeResponse(null, team.id, null, team);
        }
        private TeamChangeResponse(Exception exception, string requestedTeamId, Overflow overflow, Team team)
        {
            this.exception = exception;
            this.requestedTeamId = requestedTeamId;
            this.overflow = overflow;
            this.team = team;
        }
    }

    //
    // Content
    //

    public struct QueryContentResponse
    {
        public readonly string contentid;
        public readonly Content content;
        public readonly Error error;
        public QueryContentResponse(string id, Content c, Error e)
        {
            contentid = id;
            content = c;
            error = e;
        }
    }

    public struct QueryContentChildrenResponse
    {
        string _parentContentid;
        public string parentContentid
        {
            get
            {
                return _parentContentid;
            }
            internal set
            {
                _parentContentid = value;
            }
        }
        public readonly IList<Content> content;
        public readonly Error error;
        /// <summary>
        /// Chaining to this() zero-initialises every field, so the parentContentid setter can run
        /// before content and error are assigned.
        /// </summary>
        internal QueryContentChildrenResponse(string id, IList<Content> c, Error e) : this()
        {
            parentContentid = id;
            content = c;
            error = e;
        }
    }

    public struct GetRecentsResponses
    {
        public readonly Exception exception;
        public readonly GetRecentsResponse[] responses;
        internal GetRecentsResponses(Exception ex, GetRecentsResponse[] responses)
        {
            exception = ex;
            this.responses = responses;
        }
    }

    public struct GetRecentsResponse
    {
        public readonly GetRecentsInput request;
        public readonly Exception exception;
        public readonly Content[] content;
        internal GetRecentsResponse(GetRecentsInput request, Exception ex, Content[] content)
        {
            this.request = request;
            exception = ex;
            this.content = content;
        }
    }

    //
    // TypedDocument
    //
    public struct SessionSettingsResponse
    {
        public readonly string sessionId;
        public readonly TypedDocument doc;
        public readonly Exception exception;
        internal SessionSettingsResponse(string sessionId, TypedDocument doc, Exception ex)
        {
            this.sessionId = sessionId;
            this.doc = doc;
            this.exception = ex;
        }
    }

    public struct UserSettingsResponse
    {
        public readonly TypedDocument doc;
        public readonly Exception exception;
        internal UserSettingsResponse(TypedDocument doc, Exception ex)
        {
            this.doc = doc;
            this.exception = ex;
        }
    }

    //
    // GetTeamMembers
    //
    public struct GetTeamMembersResponse
    {
        public readonly UserList users;
        public readonly Exception exception;
        /// <summary>
        /// Each constructor sets exactly one of users and exception and leaves the other null.
        /// </summary>
        internal GetTeamMembersResponse(UserList users)
        {
            this.users = users;
            exception = null;
        }
        internal GetTeamMembersResponse(Exception exception)
        {
            users = null;
            this.exception = exception;
        }
    }
}
