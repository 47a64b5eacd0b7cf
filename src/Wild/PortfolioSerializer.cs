/*
 * Holds the state of a portfolio view: position and rotation, flags and text fields, lists of
 * switches and team names, and nested records for audio, mode, UI and voice. It converts that
 * state to and from SimpleJSON and a keyed binary stream. SerializeToJson and DeserializeFromJson
 * walk the fields in alphabetical order, and Flatten and Unflatten wrap them as JSON text.
 * SerializeToBytes writes each field behind a key from 1 to 19 and then an end key, and
 * DeserializeFromBytes loops over keys until it reaches that end key. Each nested record is stored
 * with its Type() code, which reading passes to Port.Api.CreateSerializer to get the instance.
 */
using System.Collections.Generic;
using System;
using SimpleJSON;

namespace Wild
{
    public class PortfolioSerializer : Port.ISerializer, Port.IBinarySerializer
        {
            /// <summary>
            /// Every nested record and both lists start non-null, so a fresh instance can be
            /// serialized at once; the list loops in both serializers have no null check.
            /// </summary>
            public PortfolioSerializer()
            {
                this.audioMenu = new AudioManagerSerializer();
            this.mode = new PortfolioModeSerializer();
            this.switches = new List<SwitchSerializer>();
            this.teams = new List<string>();
            this.uiVC = new DynamicVCSerializer();
            this.voice = new VoiceBoxSerializer();
            }

            /// <summary>
            /// Type code for this class; subclasses return their own code from Type().
            /// </summary>
            public const string ClassType = "Pf";
            public virtual string Type()
            {
                return ClassType;
            }
            
            public AudioManagerSerializer audioMenu;
                public string currentTeam;
                public bool isViewer;
                public string labelText;
                public bool licenseGate;
                public bool licenseOverflow;
                public PortfolioModeSerializer mode;
                public string pathText;
                public bool portalVidOpen;
                /// <summary>
                /// pos and rot go through the shared Serializer helpers in both formats.
                /// </summary>
                public UnityEngine.Vector3 pos;
                public UnityEngine.Quaternion rot;
                public List<SwitchSerializer> switches;
                public bool switchesOpen;
                /// <summary>
                /// An int count stored as is, unlike the neighbouring bool fields.
                /// </summary>
                public int switchesVisible;
                public string targetContentId;
                public bool teamInactive;
                public List<string> teams;
                public DynamicVCSerializer uiVC;
                public VoiceBoxSerializer voice;
        

            public string Flatten(Port.IKeyFilter filter = null)
        {
            // Produces the JSON text of SerializeToJson; Unflatten parses such text back into this
            // object.
            return SerializeToJson(filter).ToString();
        }

        public void Unflatten(string data)
        {
            // Any exception from parsing or reading is caught here, so bad input can leave the
            // object partly updated and the caller gets no signal.
            try
            {
                DeserializeFromJson(JSON.Parse(data));
            }
            catch (Exception)
            {
            }
        }

        public JSONNode SerializeToJson(Port.IKeyFilter filter = null)
        {
            // Starts from an empty JSON object and lets the virtual SerializeDataToJson fill it,
            // so subclass overrides add their keys to the same node.
            var node = JSONNode.Parse("{}");
            SerializeDataToJson(node);
            return node;
        }
            
            protected virtual void SerializeDataToJson(JSONNode node)
            {
                // A present nested record is written under its name and also under name_t, which
                // holds its Type() code; a null record writes neither key.
                if (this.audioMenu != null)
                            {
                                node["audioMenu"] = this.audioMenu.SerializeToJson();
                                node["audioMenu_t"] = this.audioMenu.Type();
                            }
                            // Strings are left out when null or empty, while bools are always
                            // written, as the ints 1 or 0.
                            if(!string.IsNullOrEmpty(this.currentTeam))
                    {
                        node["currentTeam"] = this.currentTeam;
                    }
                node["isViewer"].AsInt = this.isViewer ? 1 : 0;

                    if(!string.IsNullOrEmpty(this.labelText))
                    {
                        node["labelText"] = this.labelText;
                    }
                node["licenseGate"].AsInt = this.licenseGate ? 1 : 0;

                node["licenseOverflow"].AsInt = this.licenseOverflow ? 1 : 0;

                    if (this.mode != null)
                                {
                                    node["mode"] = this.mode.SerializeToJson();
                                    node["mode_t"] = this.mode.Type();
                                }
                                if(!string.IsNullOrEmpty(this.pathText))
                    {
                        node["pathText"] = this.pathText;
                    }
                node["portalVidOpen"].AsInt = this.portalVidOpen ? 1 : 0;

                // Vector and quaternion values become JSON through the Serializer.JsonFrom
                // overloads and are read back by the matching FromJson helpers.
                node["pos"] = Serializer.JsonFrom(this.pos);

                node["rot"] = Serializer.JsonFrom(this.rot);

                    // switches becomes a JSON array of each switch's own object in list order; the
                    // list must not be null at this point.
                    var switchesJson = new JSONArray();
                        foreach (var subValue in this.switches)
                        {
                            switchesJson.Add("", subValue.SerializeToJson());
                        }
                        node["switches"] = switchesJson;
                    node["switchesOpen"].AsInt = this.switchesOpen ? 1 : 0;

                node["switchesVisible"].AsInt = this.switchesVisible;

                    if(!string.IsNullOrEmpty(this.targetContentId))
                    {
                        node["targetContentId"] = this.targetContentId;
                    }
                node["teamInactive"].AsInt = this.teamInactive ? 1 : 0;

                    // teams is written as an array of plain JSON strings in list order.
                    var teamsJson = new JSONArray();
                        foreach (var subValue in this.teams)
                        {
                            teamsJson.Add("", new JSONData(subValue));
                        }
                        node["teams"] = teamsJson;
                    if (this.uiVC != null)
                                {
                                    node["uiVC"] = this.uiVC.SerializeToJson();
                                    node["uiVC_t"] = this.uiVC.Type();
                                }
                                if (this.voice != null)
                                {
                                    node["voice"] = this.voice.SerializeToJson();
                                    node["voice_t"] = this.voice.Type();
                                }
                }

            public virtual void DeserializeFromJson(JSONNode node)
            {
                try
                {
                        // A nested record is rebuilt only when its key is present. A non-empty _t
                        // type code goes to Port.Api.CreateSerializer to obtain the instance,
                        // otherwise the base class is created directly; an absent key sets the
                        // field to null and replaces the constructor's default.
                        var audioMenuJson = node["audioMenu"];
                                if (audioMenuJson != null)
                                {
                                    var audioMenuTypeJson = (string) node["audioMenu_t"];
                                    if (!string.IsNullOrEmpty(audioMenuTypeJson))
                                    {
                                        this.audioMenu = Port.Api.CreateSerializer<AudioManagerSerializer>(audioMenuTypeJson);
                                    }
                                    else
                                    {
                                        this.audioMenu = new AudioManagerSerializer();
                                    }   
                                    // The new instance reads its own fields from the sub-node;
                                    // virtual dispatch runs the override of whatever instance the
                                    // factory returned.
                                    this.audioMenu.DeserializeFromJson(audioMenuJson);
                                }
                                else
                                {
                                    this.audioMenu = null;
                                }   
                    this.currentTeam = node["currentTeam"].Value;
                    // Bools read back as true for any integer above zero, matching the 1 written
                    // for true.
                    this.isViewer = node["isViewer"].AsInt > 0;

                    this.labelText = node["labelText"].Value;
                    this.licenseGate = node["licenseGate"].AsInt > 0;

                    this.licenseOverflow = node["licenseOverflow"].AsInt > 0;

                        var modeJson = node["mode"];
                                if (modeJson != null)
                                {
                                    var modeTypeJson = (string) node["mode_t"];
                                    if (!string.IsNullOrEmpty(modeTypeJson))
                                    {
                                        // For example, a mode_t of "Ps" is handed to the factory
                                        // here, and the DeserializeFromJson call below then
                                        // dispatches to the returned instance's own override.
                                        this.mode = Port.Api.CreateSerializer<PortfolioModeSerializer>(modeTypeJson);
                                    }
                                    else
                                    {
                                        this.mode = new PortfolioModeSerializer();
                                    }   
                                    this.mode.DeserializeFromJson(modeJson);
                                }
                                else
                                {
                                    this.mode = null;
                                }   
                    this.pathText = node["pathText"].Value;
                    this.portalVidOpen = node["portalVidOpen"].AsInt > 0;

                    this.pos = Serializer.Vector3FromJson(node["pos"]);

                    this.rot = Serializer.QuaternionFromJson(node["rot"]);

                        // Switches and teams are appended to the existing lists, which the
                        // constructor already created, so entries already in them stay in front of
                        // the ones read.
                        if (this.switches == null)
                                        {
                                            this.switches = new System.Collections.Generic.List<SwitchSerializer>();
                                        }
                                        var switchesJson = node["switches"];
                                        for (var i = 0; i < switchesJson.Count; i++)
                                        {
                                            var subValue = new SwitchSerializer();
                                            subValue.DeserializeFromJson(switchesJson[i]);
                                            this.switches.Add(subValue);
                                        }
                    this.switchesOpen = node["switchesOpen"].AsInt > 0;

                    this.switchesVisible = node["switchesVisible"].AsInt;

                    this.targetContentId = node["targetContentId"].Value;
                    this.teamInactive = node["teamInactive"].AsInt > 0;

                        if (this.teams == null)
                                        {
                                            this.teams = new System.Collections.Generic.List<string>();
                                        }
                                        var teamsJson = node["teams"];
                                        for (var i = 0; i < teamsJson.Count; i++)
                                        {
                                            // Each team is taken as the string value of its array
                                            // element.
                                            var subValue = (string) teamsJson[i].Value;
                                            this.teams.Add(subValue);
                                        }
                        var uiVCJson = node["uiVC"];
                                if (uiVCJson != null)
                                {
                                    var uiVCTypeJson = (string) node["uiVC_t"];
                                    if (!string.IsNullOrEmpty(uiVCTypeJson))
                                    {
                                        this.uiVC = Port.Api.CreateSerializer<DynamicVCSerializer>(uiVCTypeJson);
                                    }
                                    else
                                    {
                                        this.uiVC = new DynamicVCSerializer();
                                    }   
                                    this.uiVC.DeserializeFromJson(uiVCJson);
                                }
                                else
                                {
                                    this.uiVC = null;
                                }   
                                        // voice follows the same rule as audioMenu, mode and uiVC:
                                        // present key, optional type code, otherwise null.
                                        var voiceJson = node["voice"];
                                if (voiceJson != null)
                                {
                                    var voiceTypeJson = (string) node["voice_t"];
                                    if (!string.IsNullOrEmpty(voiceTypeJson))
                                    {
                                        this.voice = Port.Api.CreateSerializer<VoiceBoxSerializer>(voiceTypeJson);
                                    }
                                    else
                                    {
                                        this.voice = new VoiceBoxSerializer();
                                    }   
                                    this.voice.DeserializeFromJson(voiceJson);
                                }
                                else
                                {
                                    this.voice = null;
                                }   
                }
                catch (Exception)
                {
                }
            }
            
            public void SerializeToBytes(Port.ByteSerializer bs)
            {
                // The end key after the fields is what makes DeserializeFromBytes stop, which lets
                // this record's bytes sit inside a parent stream.
                SerializeDataToBytes(bs);
                bs.WriteEndKey();
            }

            protected virtual void SerializeDataToBytes(Port.ByteSerializer bs)
            {
                                // Key 1 is followed by a presence marker: 1 for null, or 2
                                // followed by the Type() string and the record's own bytes, which
                                // end with their own end key.
                                bs.WriteKey(1);
                        if (this.audioMenu == null)
                            {
                                bs.WriteKey(1);
                            }
                            else
                            {
                                bs.WriteKey(2);
                                bs.Write(this.audioMenu.Type());
                                this.audioMenu.SerializeToBytes(bs);
                            }
                                    // Strings and bools are written without any check, so every
                                    // key from 1 to 19 appears in each stream this method writes.
                                    bs.WriteKey(2);
                bs.Write(this.currentTeam);
                    bs.WriteKey(3);
                bs.Write(this.isViewer);

                    bs.WriteKey(4);
                bs.Write(this.labelText);
                    bs.WriteKey(5);
                bs.Write(this.licenseGate);

                    bs.WriteKey(6);
                bs.Write(this.licenseOverflow);

                                    bs.WriteKey(7);
                        if (this.mode == null)
                            {
                                bs.WriteKey(1);
                            }
                            else
                            {
                                bs.WriteKey(2);
                                bs.Write(this.mode.Type());
                                this.mode.SerializeToBytes(bs);
                            }
                                    bs.WriteKey(8);
                bs.Write(this.pathText);
                    bs.WriteKey(9);
                bs.Write(this.portalVidOpen);

                    bs.WriteKey(10);
                // The Serializer helpers write the vector and quaternion; the matching FromBytes
                // helpers must read back exactly what they wrote, because no length is stored.
                Serializer.Vector3ToBytes(this.pos, bs);

                    bs.WriteKey(11);
                Serializer.QuaternionToBytes(this.rot, bs);

                        // Lists are stored as a count and then the elements; for example three
                        // switches give key 12, the int 3, then three switch records, each closed
                        // by its own end key.
                        bs.WriteKey(12);
                        bs.Write(this.switches.Count);
                        foreach (var subValue in this.switches)
                        {
                            subValue.SerializeToBytes(bs);
                        }
                    bs.WriteKey(13);
                bs.Write(this.switchesOpen);

                    bs.WriteKey(14);
                bs.Write(this.switchesVisible);

                    bs.WriteKey(15);
                bs.Write(this.targetContentId);
                    bs.WriteKey(16);
                bs.Write(this.teamInactive);

                        // teams uses the same count-then-items layout, with each entry written as
                        // a raw string.
                        bs.WriteKey(17);
                        bs.Write(this.teams.Count);
                        foreach (var subValue in this.teams)
                        {
                            bs.Write(subValue);
                        }
                            // uiVC and voice use the same null marker and type code layout as
                            // audioMenu and mode.
                            bs.WriteKey(18);
                        if (this.uiVC == null)
                            {
                                bs.WriteKey(1);
                            }
                            else
                            {
                                bs.WriteKey(2);
                                bs.Write(this.uiVC.Type());
                                this.uiVC.SerializeToBytes(bs);
                            }
                                    bs.WriteKey(19);
                        if (this.voice == null)
                            {
                                bs.WriteKey(1);
                            }
                            else
                            {
                                bs.WriteKey(2);
                                bs.Write(this.voice.Type());
                                this.voice.SerializeToBytes(bs);
                            }
                }

            public void DeserializeFromBytes(Port.ByteSerializer bs)
            {
                byte key;
                // Reads keys until EndKey and sends each one through the virtual handler, so a
                // subclass sees every key; the loop itself does not depend on the order of keys.
                while ((key = bs.ReadKey()) != bs.EndKey)
                {
                    DeserializeDataFromBytes(key, bs);
                }
            }

            protected virtual void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
            {
                // Holds the presence marker read after keys 1, 7, 18 and 19.
                byte classKey = 0;
                // Keys with no matching case are passed over without reading their value bytes.
                switch (key)
                {
                   case 1:
                                // Marker 1 means the record was null and 2 means a type string and
                                // the record's bytes follow; any other value throws, and this
                                // class does not catch that exception.
                                classKey = bs.ReadKey();
                            if (classKey == 1)
                            {
                                this.audioMenu = null;
                            }
                            else if (classKey == 2)
                            {
                                // The stored Type() code is passed to the factory, and the
                                // returned instance then reads its own fields up to its end key.
                                this.audioMenu = Port.Api.CreateSerializer<AudioManagerSerializer>(bs.ReadString());
                                this.audioMenu.DeserializeFromBytes(bs);
                            }
                            else
                            {
                                throw new Exception("Unknown null/not null key");
                            }
                                    break;
                        case 2:
                            this.currentTeam = bs.ReadString();
                            break;
                    case 3:
                this.isViewer = bs.ReadBool();
                                break;
                        case 4:
                            this.labelText = bs.ReadString();
                            break;
                    case 5:
                this.licenseGate = bs.ReadBool();
                                break;
                        case 6:
                this.licenseOverflow = bs.ReadBool();
                                break;
                        case 7:
                                classKey = bs.ReadKey();
                            if (classKey == 1)
                            {
                                this.mode = null;
                            }
                            else if (classKey == 2)
                            {
                                this.mode = Port.Api.CreateSerializer<PortfolioModeSerializer>(bs.ReadString());
                                this.mode.DeserializeFromBytes(bs);
                            }
                            else
                            {
                                throw new Exception("Unknown null/not null key");
                            }
                                    break;
                        case 8:
                            this.pathText = bs.ReadString();
                            break;
                    case 9:
                this.portalVidOpen = bs.ReadBool();
                                break;
                        case 10:
                this.pos = Serializer.Vector3FromBytes(bs);
                                break;
                        case 11:
                this.rot = Serializer.QuaternionFromBytes(bs);
                                break;
                        case 12:
                                // Reads the count written after key 12, then appends that many
                                // switches, each read up to its own end key.
                                var switchesCount = bs.ReadInt();
                                for (var i = 0; i < switchesCount; i++)
                                {
                                    var subValue = new SwitchSerializer();
                                    subValue.DeserializeFromBytes(bs);
                                    switches.Add(subValue);
                                }
                            break; 
                    case 13:
                this.switchesOpen = bs.ReadBool();
                                break;
                        case 14:
                this.switchesVisible = bs.ReadInt();
                                break;
                        case 15:
                            this.targetContentId = bs.ReadString();
                            break;
                    case 16:
                this.teamInactive = bs.ReadBool();
                                break;
                        case 17:
                                        // Appends the counted team strings to the existing teams
                                        // list in stream order.
                                        var teamsCount = bs.ReadInt();
                                        for (var i = 0; i < teamsCount; i++)
                                        {
                                            teams.Add(bs.ReadString());
                                        }
                                    break; 
                            case 18:
                                classKey = bs.ReadKey();
                            if (classKey == 1)
                            {
                                this.uiVC = null;
                            }
                            else if (classKey == 2)
                            {
                                this.uiVC = Port.Api.CreateSerializer<DynamicVCSerializer>(bs.ReadString());
                                this.uiVC.DeserializeFromBytes(bs);
                            }
                            else
                            {
                                throw new Exception("Unknown null/not null key");
                            }
                                    break;
                        case 19:
                                classKey = bs.ReadKey();
                            if (classKey == 1)
                            {
                                this.voice = null;
                            }
                            else if (classKey == 2)
                            {
                                this.voice = Port.Api.CreateSerializer<VoiceBoxSerializer>(bs.ReadString());
                                this.voice.DeserializeFromBytes(bs);
                            }
                            else
                            {
                                throw new Exception("Unknown null/not null key");
                            }
                                    break;
                }
            }
        }
}
