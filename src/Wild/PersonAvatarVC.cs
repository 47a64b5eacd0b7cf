/*
 * Drives a person's visible avatar: which avatar implementation is loaded, its colors, its name
 * tag, voice bars and which graphics set is shown. An incoming avatar description chooses the
 * implementation: a legacy description swaps in the legacy prefab and a custom description the
 * custom one, destroying the old avatar, running InitAvatar and pointing the settings view at the
 * new avatar's description view. Shown graphics follow the platform mode and the room's viewpoint
 * state. Colors are cached so identical color sets are skipped, and the cache is cleared whenever
 * graphics change so the next set is reapplied.
 */
using Jalvofen;
using Port;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;
using Wild.Unity;

namespace Wild
{
    public class PersonAvatarVC : VCComponent, IOnRenderNotify, IAvatarSettingsView
    {
        // SerializeFields
        [SerializeField] private Transform nameHolder;
        [SerializeField] private Transform voiceBarParent;
        [SerializeField] private TextMeshPro nameText;

        /// <summary>
        /// Toggled together as one group when the platform mode is AR.
        /// </summary>
        [SerializeField] private GameObject[] ARGraphics;

        [SerializeField] private SpriteRenderer[] voiceBars;
        [SerializeField] private Transform voiceVisualzation;

        /// <summary>
        /// A speech parameter below this value hides the voice bars.
        /// </summary>
        private const float MINVOICELEVEL = 3f;

        /// <summary>
        /// Current platform mode; reset to NONE while the component is disabled.
        /// </summary>
        WildspaceController.PlatformMode platformMode = WildspaceController.PlatformMode.NONE;

        /// <summary>
        /// Saved in OnDisable and restored in OnEnable with a forced SetPlatform.
        /// </summary>
        WildspaceController.PlatformMode lastPlatformMode = WildspaceController.PlatformMode.NONE;

        private bool isSelf => person.isSelf;
        private bool isClone => person.isClone;
        /// <summary>
        /// Set only by UpdateGraphics in AR mode and cleared by SetPlatform just before it calls
        /// UpdateGraphics; SetHeadActive reads it.
        /// </summary>
        private bool isAr;

        /// <summary>
        /// The loaded avatar implementation; null until the first avatar description arrives, which
        /// is why several calls on it are null-checked.
        /// </summary>
        BaseAvatarVC baseAvatarVC;

        /// <summary>
        /// Cached room state; it starts false, so the first check in Init redraws only if the room
        /// already reports viewpoint participation.
        /// </summary>
        bool viewpointParticipant;

        // Avatar Vis
        #region VISUALS

        private void UpdateGraphics()
        {
            // Avatar graphics, name tag and voice bars are shown only when the room does not
            // report viewpoint participation.
            bool viewingState = !viewpointParticipant;

            switch (platformMode)
            {
                // AR mode shows the AR objects and hides the desktop avatar; any other mode, NONE
                // included, shows the desktop avatar and hides the AR objects.
                case (WildspaceController.PlatformMode.AR):
                    SetARGraphics(viewingState);
                    SetDesktopGraphics(false);
                    isAr = true;
                    break;

                default:
                    SetARGraphics(false);
                    SetDesktopGraphics(viewingState);
                    break;
            }

            nameHolder.gameObject.SetActive(viewingState);
            voiceBarParent.gameObject.SetActive(viewingState);
            // Clearing the cache makes the next SetAvatarColor reapply its colors even if they
            // match the previous ones.
            _colorCache.Clear();
        }

        public override void Init(PersonVC person)
        {
            // base has to be called at the start of Init
            base.Init(person);
            // Subscribing and then calling the handler once syncs the cached viewpoint state right
            // away; OnDestroy removes the subscription.
            person.roomVC.OnViewpointStateChanged += Room_OnViewpointStateChanged;
            Room_OnViewpointStateChanged();

            SetAvatarInfo();
        }

        void Room_OnViewpointStateChanged()
        {
            bool viewpointParticipant = person.roomVC.IsViewpointParticipant;

            if (viewpointParticipant != this.viewpointParticipant)
            {
                this.viewpointParticipant = viewpointParticipant;
                UpdateGraphics();
            }
        }

        // ---------------------------------
        // Layers

        private void UpdateLayer()
        {
            // The local non-clone person gets layer 1; every other avatar copies its parent's
            // layer.
            int layer = (isSelf && !isClone) ? 1 : transform.parent.gameObject.layer;

            if (layer != gameObject.layer)
            {
                gameObject.SetLayerRecursively(layer);
            }
        }

        public void SetHeadActive(bool headActive)
        {
            bool active;

            // In AR mode the self avatar's head stays hidden unless it is a clone, and other
            // persons are always shown; in other modes clones are always shown and everyone else
            // follows headActive.
            if(isAr)
            {
                active = !isSelf || isClone;
            }
            else
            {
                active = isClone || headActive;
            }

            gameObject.SetActive(active);
        }

        public void SetVisibility(bool visible, bool self)
        {
            gameObject.SetActive(visible);
            // The layer is re-synced after every visibility change so the avatar matches its
            // parent.
            UpdateLayer();
        }

        public void SetName(string newName)
        {
            if (newName != nameText.text)
            {
                nameText.text = newName;
            }
        }

        public void ToggleNametag(bool value)
        {
            nameHolder.gameObject.SetActive(value);
        }

        public void SetIKLOD(int level)
        {
            // Levels outside 0 to 2 are ignored and the current IK level of detail is kept.
            if (level >= 0 && level <= 2)
            {
                baseAvatarVC.ik.solver.LOD = level;
            }
        }

        #endregion

        #region PLATFORM

        public void SetPlatform(WildspaceController.PlatformMode platformMode, bool force = false)
        {
            // The same mode returns early unless forced; OnEnable forces it because OnDisable
            // switched both graphics sets off while leaving the stored mode at NONE.
            if (!force && this.platformMode == platformMode)
            {
                return;
            }

            this.platformMode = platformMode;

            // Cleared here and set again by UpdateGraphics if the new mode is AR.
            isAr = false;

            UpdateGraphics();
        }

        #endregion

        #region ENABLE/DISABLE

        void OnEnable()
        {
            SetPlatform(lastPlatformMode, true);
        }

        void OnDisable()
        {
            // Resetting to NONE means the forced SetPlatform in OnEnable always redraws, even when
            // the saved mode was NONE.
            lastPlatformMode = platformMode;
            platformMode = WildspaceController.PlatformMode.NONE;

            SetARGraphics(false);
            SetDesktopGraphics(false);
        }

        void OnDestroy()
        {
            if (person != null && person.roomVC != null)
                person.roomVC.OnViewpointStateChanged -= Room_OnViewpointStateChanged;
        }

        void SetDesktopGraphics(bool isOn)
        {
            if (baseAvatarVC)
            {
                // The avatar's visuals and its movable component are switched together.
                baseAvatarVC?.ShowVisuals(isOn);
                baseAvatarVC.personMoveable?.SetEnabled(isOn);
            }

            _colorCache.Clear();
        }

        void SetARGraphics(bool isOn)
        {
            foreach (GameObject go in ARGraphics)
            {
                go.SetActive(isOn);
            }
            _colorCache.Clear();
        }

        #endregion

        #region COLOR

        /// <summary>
        /// Holds the last colors applied to the avatar, so a color set equal to them can be
        /// skipped.
        /// </summary>
        class ColorCache
        {
            readonly List<Color> cache = new List<Color>();
            public IReadOnlyList<Color> colors => cache;

            /// <summary>
            /// A null or empty source matches an empty cache; otherwise counts must match and each
            /// source entry must be non-null and equal to the cached color, e.g. a cache of red,
            /// blue matches red, blue but not red alone.
            /// </summary>
            public bool Has(List<ColorSerializer> src)
            {
                if (src == null || src.Count < 1)
                {
                    if (cache.Count < 1)
                    {
                        return true;
                    }
                }
                if (src.Count != cache.Count)
                {
                    return false;
                }
                for (int i = 0; i < src.Count; i++)
                {
                    if (src[i] == null || src[i].value != cache[i])
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Null entries are skipped, so the cache can be shorter than the source list.
            /// </summary>
            public void Set(List<ColorSerializer> src)
            {
                cache.Clear();
                if (src == null || src.Count < 1)
                {
                    return;
                }
                foreach (var serial in src)
                {
                    if (serial != null)
                    {
                        cache.Add(serial.value);
                    }
                }
            }

            public void Clear()
            {
                // Set with null leaves the cache empty.
                Set(null);
            }
        }

        private readonly ColorCache _colorCache = new ColorCache();

        public void SetAvatarColor(AvatarColorSerializer colorSet)
        {
            // The check runs before alpha is forced to 1 below, so a set whose colors have alpha
            // 0.5 never matches the cached alpha-1 copy and is always reapplied.
            if (_colorCache.Has(colorSet.colors))
            {
                return;
            }
            // Alpha is forced to 1 in place on the serializer's own entries, so the caller's color
            // set is changed too.
            foreach (var c in colorSet.colors)
            {
                var color = c.value;
                color.a = 1f;
                c.value = color;
            }
            if (baseAvatarVC is LegacyAvatarVC)
            {
                // Legacy avatars also tint the name tag and voice bars from the first two colors.
                SetNametagColor(colorSet.colors[0].value, colorSet.colors[1].value);
            }
            _colorCache.Set(colorSet.colors);
            // The avatar receives the cached list, which leaves out null entries.
            baseAvatarVC?.SetAvatarColors(_colorCache.colors);
        }

        void SetNametagColor(Color color1, Color color2)
        {
            // VertexGradient takes top-left, top-right, bottom-left, bottom-right, so color1 fills
            // the top of the name and color2 the bottom.
            VertexGradient faceColor = new VertexGradient(color1, color1, color2, color2);
            nameText.colorGradient = faceColor;

            foreach (SpriteRenderer renderer in voiceBars)
            {
                renderer.color = new Color(color1.r, color1.g, color1.b, 191.25f);
            }
        }

        #endregion

        #region CAMERA

        public void OnObjectWillRender(Transform target)
        {
            // Called per render of this object; only a camera carrying CameraBehavior changes the
            // tag orientation.
            if (space != null && space.playerVC != null)
            {
                var camera = RenderPipelineCamera.current;
                var cameraBehavior = camera.GetComponent<CameraBehavior>();
                if (cameraBehavior)
                {
                    if (cameraBehavior.attractNametags)
                    {
                        var dir = person.head.transform.position - camera.transform.position;
                        // A zero direction is skipped because LookRotation has no defined facing
                        // for it.
                        if (dir != Vector3.zero)
                        {
                            Quaternion rotation = Quaternion.LookRotation(dir);
                            // Zeroing the x and z components keeps the tag upright, turning it
                            // only about the vertical axis toward the camera.
                            rotation.x = rotation.z = 0f;
                            nameHolder.transform.rotation = rotation;
                            voiceVisualzation.transform.rotation = rotation;
                        }
                    }
                    else
                    {
                        // Without attraction the name tag and voice bars fall back to their
                        // parent's orientation.
                        nameHolder.transform.localRotation = Quaternion.identity;
                        voiceVisualzation.transform.localRotation = Quaternion.identity;
                    }
                }
            }
        }

        #endregion

        #region USER_AVATAR

        BaseAvatarVC InstantiateAvatarPrefab(GameObject prefab)
        {
            // The avatar is created as a child of this transform.
            var avatarObject = Instantiate(prefab, transform);
            var avatarVC = avatarObject.GetComponent<BaseAvatarVC>();
            if (!avatarVC)
            {
                UnityEngine.Debug.LogError("Avatar prefab has no BaseAvatarVC component");
                // Falls back to adding a LegacyAvatarVC, so callers always get a component to work
                // with.
                avatarVC = avatarObject.AddComponent<LegacyAvatarVC>();
            }
            return avatarVC;
        }

        void InitAvatar()
        {
            // Colors and speech parameter received before this avatar existed are reapplied from
            // the cache, then graphics, layer and name tag layout are refreshed for it.
            baseAvatarVC.Init(person);
            baseAvatarVC.SetAvatarColors(_colorCache.colors);

            // Clones do not initialise the movable component.
            if (!isClone)
            {
                baseAvatarVC.personMoveable?.Init(person.id, person.transform);
            }

            baseAvatarVC.SetSpeechParam(speechParam);

            UpdateGraphics();
            UpdateLayer();
            SetAvatarInfo();
        }

        public void SetAvatarInfo()
        {
            // Legacy and custom avatars get different name tag scales and positions; for any other
            // avatar type, or none yet, the layout is left unchanged.
            if (baseAvatarVC is LegacyAvatarVC)
            {
                nameText.transform.localScale = new Vector3(0.035f, 0.035f, 1);
                nameText.transform.localPosition = new Vector3(0, 0.26f, 0);
                voiceBarParent.localPosition = new Vector3(0, 12f, 0);

                // The legacy tag is recoloured only when exactly two colors are cached.
                if (_colorCache.colors.Count == 2)
                {
                    SetNametagColor(_colorCache.colors[0], _colorCache.colors[1]);
                }
            }
            if (baseAvatarVC is CustomAvatarVC)
            {
                nameText.transform.localScale = new Vector3(0.012f, 0.012f, 1);
                nameText.transform.localPosition = new Vector3(0, 0.3f, 0);
                voiceBarParent.localPosition = new Vector3(0, 12f, 0);
                SetNametagColor(Color.white, Color.white);
            }
        }

        /// <summary>
        /// The avatar is rebuilt only when the description type differs from the loaded avatar; two
        /// legacy descriptions in a row create the legacy avatar once and then just update it, and
        /// other serializer types go straight to the current avatar.
        /// </summary>
        public void OnAvatarDescription(ISerializer serializer)
        {
            if (serializer is LegacyAvatarDescSerializer)
            {
                if (!(baseAvatarVC is LegacyAvatarVC))
                {
                    if (baseAvatarVC)
                    {
                        Destroy(baseAvatarVC.gameObject);
                    }
                    baseAvatarVC = InstantiateAvatarPrefab(Singleton<WildspaceController>.Instance.globalAssets.legacyAvatarVC);
                    InitAvatar();

                    // Lets the settings view report which kind of avatar is active.
                    _useLegacyAvatar.Value = true;

                    baseAvatarVC.SetAvatarDescription(serializer);
                    // Repoints the switch so settings listeners follow the new avatar's
                    // description view without resubscribing.
                    avatarDescView.CurrentView = baseAvatarVC.AvatarDescView;
                    return;
                }
            }
            else if(serializer is CustomAvatarDescSerializer)
            {
                if (!(baseAvatarVC is CustomAvatarVC))
                {
                    if (baseAvatarVC)
                    {
                        Destroy(baseAvatarVC.gameObject);
                    }
                    baseAvatarVC = InstantiateAvatarPrefab(Singleton<WildspaceController>.Instance.globalAssets.customAvatarVC);
                    InitAvatar();

                    _useLegacyAvatar.Value = false;

                    baseAvatarVC.SetAvatarDescription(serializer);
                    avatarDescView.CurrentView = baseAvatarVC.AvatarDescView;
                    return;
                }
            }

            baseAvatarVC.SetAvatarDescription(serializer);
        }

        // Curent speechparam comes from PersonMouthVC
        float speechParam;

        public void SetSpeechParam(float param)
        {
            speechParam = param;
            baseAvatarVC?.SetSpeechParam(param);
            SetSpeechVisual(param);
        }

        void SetSpeechVisual(float param)
        {
            if (param >= MINVOICELEVEL)
            {
                voiceVisualzation.gameObject.SetActive(true);
                // For example, param 10 gives scale 6, so the first bar is 6 wide; each other bar
                // divides scale by half its x distance from centre plus a random 0 to 1 and adds
                // 1, so outer bars are narrower and flicker from call to call.
                float scale = 1 + ((param / 2));
                voiceBars[0].size = new Vector2(scale, 2);
                
                for (int i = 1; i < voiceBars.Length; i++)
                {
                    float cal = Mathf.Abs(voiceBars[i].transform.localPosition.x) / 2 + UnityEngine.Random.Range(0f, 1f);
                    voiceBars[i].size = new Vector2((scale / cal) + 1f, 2);
                }
            }
            else
            {
                voiceVisualzation.gameObject.SetActive(false);
            }
        }

        #endregion

        /// <summary>
        /// With the Conditional attribute, calls to these log methods are removed unless
        /// PERSON_AVATAR_VS_LOG is defined.
        /// </summary>
        [Conditional("PERSON_AVATAR_VS_LOG")]
        void Log(object message) { UnityEngine.Debug.Log(message); }
        [Conditional("PERSON_AVATAR_VS_LOG")]
        void LogWarning(object message) { UnityEngine.Debug.LogWarning(message); }

        BoolVC _useLegacyAvatar = new BoolVC();
        IBoolView IAvatarSettingsView.UseLegacyAvatar => _useLegacyAvatar;
        /// <summary>
        /// Fixed IAvatarDescView that forwards to whichever avatar's view is current, so
        /// subscribers keep one target across avatar swaps.
        /// </summary>
        class AvatarDescViewSwitch : IAvatarDescView
        {
            public IAvatarDescView currentView;
            public IAvatarDescView CurrentView
            {
                set
                {
                    // Switching moves the forwarding subscription from the old view to the new one
                    // and raises OnChanged once with the switch as sender.
                    if (value != currentView)
                    {
                        if (currentView != null)
                        {
                            currentView.OnChanged -= InvokeOnChanged;
                        }
                        currentView = value;
                        if (value != null)
                        {
                            value.OnChanged += InvokeOnChanged;
                        }
                        OnChanged?.Invoke(this);
                    }
                }
            }

            public string BodyId => currentView?.BodyId;
            /// <summary>
            /// With no current view, ids read as null and colors as -1.
            /// </summary>
            public int SkinColor => currentView?.SkinColor ?? -1;

            public string ClothingId => currentView?.ClothingId;

            public string HeadId => currentView?.HeadId;
            public string EyesId => currentView?.EyesId;
            public string BrowId => currentView?.BrowId;
            public string MouthId => currentView?.MouthId;

            public string HairId => currentView?.HairId;

            public string FacialHairId => currentView?.FacialHairId;

            public string GlassesId => currentView?.GlassesId;

            public int MouthColor => currentView?.MouthColor ?? -1;
            public int HairColor => currentView?.HairColor ?? -1;
            public int ClothingColor => currentView?.ClothingColor ?? -1;
            public int GlassesColor => currentView?.GlassesColor ?? -1;

            public event Action<IAvatarDescView> OnChanged;

            void InvokeOnChanged(IAvatarDescView descView)
            {
                // Re-raised with the switch as sender so listeners always see the same object.
                OnChanged?.Invoke(this);
            }
        }
        AvatarDescViewSwitch avatarDescView = new AvatarDescViewSwitch();
        IAvatarDescView IAvatarSettingsView.AvatarDescView => avatarDescView;
    }
}
