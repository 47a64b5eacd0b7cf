using System;
using System.Linq;
using System.Collections.Generic;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;
using Port;

/// <summary>
/// Get and Save Debug settings directly from unity UI for testing
/// </summary>
namespace Wild
{
    public static class WildspaceDebug
    {
        public const string ENTER_DEV_SPACE = "Wild/Enter Dev Space";
        public const string USE_SYNC = "Wild/Use Sync Server";
        public const string FAKE_HMD = "Wild/Fake HMD";
        public const string FAKE_HMD_POS_ROT = "Wild/Fake HMD Pos Rot";

        public static bool useSyncServer => GetBool(USE_SYNC, false);

        public static bool fakeHmd
        {
            get => GetBool(FAKE_HMD, false);
            set => SaveBool(FAKE_HMD, value);
        }

        public static PosRotSerializer fakeHmdPosRot
        {
            get 
            {
                var defaultValue = new PosRotSerializer();
                defaultValue.position.y = 1f;
                return GetPosRot(FAKE_HMD_POS_ROT, defaultValue);
            }
            set => SavePosRot(FAKE_HMD_POS_ROT, value);
        }

        static bool GetBool(string key, bool defaultValue)
        {
#if UNITY_EDITOR && WILD_DEVELOPMENT
            bool check = CheckCache(key, out bool v);
            if (check)
            {
                return v;
            }
            v = EditorPrefs.GetBool(key, defaultValue);
            SaveToCache(key, v);
            return v;
#else
            return defaultValue;
#endif
        }

        static void SaveBool(string key, bool val)
        {
#if UNITY_EDITOR && WILD_DEVELOPMENT
            EditorPrefs.SetBool(key, val);
            SaveToCache(key, val);
#endif
        }

        static void SavePosRot(string key, PosRotSerializer pr)
        {
#if UNITY_EDITOR && WILD_DEVELOPMENT
            EditorPrefs.SetString(key, JsonUtility.ToJson(pr));
            SaveToCache(key, pr);
#endif
        }

        static PosRotSerializer GetPosRot(string key, PosRotSerializer defaultValue)
        {
#if UNITY_EDITOR && WILD_DEVELOPMENT
            bool check = CheckCache(key, out PosRotSerializer pr);
            if (check)
            {
                return pr;
            }
            var str = EditorPrefs.GetString(key, JsonUtility.ToJson(defaultValue));
            pr = JsonUtility.FromJson<PosRotSerializer>(str);
            SaveToCache(key, pr);
            return pr;
#else
            return new PosRotSerializer();
#endif
        }
        static Dictionary<string, System.Object> cache = new Dictionary<string, System.Object>();
        static bool CheckCache<T>(string key, out T value)
        {
            value = default(T);
            System.Object valueAsObject;
            cache.TryGetValue(key, out valueAsObject);
            if (valueAsObject == null)
            {
                return false;
            }
            value = (T)(valueAsObject);
            return true;
        }
        static void SaveToCache(string key, System.Object value)
        {
            cache[key] = value;
        }


        public static void ClearRootObjects()
        {
            string defaultFolder = "Root Clear";

            var api = Wild.PortSdk.Instance.port;
            Debug.Log("CHECKING ROOT OBJECTS");
            foreach (var team in api.contentRoots)
            {
                string newFolderId = "";
                string errorLog = $"FOUND NON PROJECTS IN TEAM: {team.id}\n";
                var shouldFix = new List<string>();
                Debug.Log("CHECKING TEAM: " + team.id);
                foreach (var item in team.children)
                {
                    if (!item.IsProjectFolder())
                    {
                        errorLog += $"ID: {item.id} NAME: {item.name}\n";
                        shouldFix.Add(item.id);
                    }
                    else if (item.name == defaultFolder)
                    {
                        newFolderId = item.id;
                    }
                }
                if (shouldFix.Count > 0)
                {
                    Debug.LogWarning(errorLog);
                    if (String.IsNullOrEmpty(newFolderId))
                    {
                        var cu = new ProjectFolderUpdate();
                        cu.parentid = team.id;
                        cu.name = defaultFolder;
                        api.CreateContent(cu);
                        newFolderId = cu.id;
                    }
                }
            }
            Debug.Log("DONE CHECKING ROOTS");
        }
    }
}
