/*
 * Wraps an AvatarDescription as both the view and the controller for avatar customization. Each
 * property setter writes one field of the wrapped description and then raises the update events.
 * Randomize picks random parts and palette colours from the global assets and raises a single
 * update at the end. Handlers added to OnUpdated are also attached to a static action. The nested
 * config-backed view fires that action when the custom-avatar flag changes, so legacy-avatar
 * toggles reach the listeners of every instance. That legacy-avatar view inverts the flag and sits
 * in one static field shared by all instances.
 */
using System;
using Jalvofen;
using Wild.Avatars;

namespace Wild
{

  internal class AvatarCustomizationUI : IAvatarSettingsView, IAvatarDescView, IAvatarSettingsController, IAvatarDescController
  {
    public AvatarCustomizationUI(AvatarDescription description)
    {
      this.description = description;
    }

    /// <summary>
    /// A handler added here is also registered on the static legacy-config action, so it fires on
    /// description edits and on config flag changes. Removal mirrors this; otherwise the static
    /// action would keep a reference to the handler.
    /// </summary>
    public event Action OnUpdated
    {
      add
      {
        onUpdated += value;
        onLegacyAvatarConfig += value;
      }
      remove
      {
        onUpdated -= value;
        onLegacyAvatarConfig -= value;
      }
    }

    /// <summary>
    /// Explicit interface event backed by OnDescChanged, which SignalDescUpdate raises with this
    /// instance as the view.
    /// </summary>
    event Action<IAvatarDescView> IAvatarDescView.OnChanged
    {
      add { OnDescChanged += value; }
      remove { OnDescChanged -= value; }
    }

    public string BodyId
    {
      get => description.body;
      set { description.body = value; SignalDescUpdate(); }
    }

    public string ClothingId
    {
      get => description.clothing;
      set { description.clothing = value; SignalDescUpdate(); }
    }

    public string HeadId
    {
      get => description.head;
      set { description.head = value; SignalDescUpdate(); }
    }

    public string EyesId
    {
      get => description.eyes;
      set { description.eyes = value; SignalDescUpdate(); }
    }

    public string BrowId
    {
      get => description.brow;
      set { description.brow = value; SignalDescUpdate(); }
    }

    public string MouthId
    {
      get => description.mouth;
      set { description.mouth = value; SignalDescUpdate(); }
    }

    public string HairId
    {
      get => description.hair;
      set { description.hair = value; SignalDescUpdate(); }
    }

    public string FacialHairId
    {
      get => description.facialHair;
      set { description.facialHair = value; SignalDescUpdate(); }
    }

    public string GlassesId
    {
      get => description.glasses;
      set { description.glasses = value; SignalDescUpdate(); }
    }

    public int SkinColor
    {
      get => description.skinColor;
      set { description.skinColor = value; SignalDescUpdate(); }
    }

    public int MouthColor
    {
      get => description.mouthColor;
      set { description.mouthColor = value; SignalDescUpdate(); }
    }

    public int HairColor
    {
      get => description.hairColor;
      set { description.hairColor = value; SignalDescUpdate(); }
    }

    public int ClothingColor
    {
      get => description.clothingColor;
      set { description.clothingColor = value; SignalDescUpdate(); }
    }

    public int GlassesColor
    {
      get => description.glassesColor;
      set { description.glassesColor = value; SignalDescUpdate(); }
    }

    /// <summary>
    /// Returns a random index into the palette, or -1 when the part has no palette. The int
    /// overload of Range excludes its max, so a palette of 5 colours gives 0 to 4.
    /// </summary>
    static int RandomColorFromPalette(ColorPalette colorPalette)
    {
      if (colorPalette != null)
      {
        return UnityEngine.Random.Range(0, colorPalette.Colors.Length);
      }
      return -1;
    }

    /// <summary>
    /// A category whose list is empty is skipped and keeps its previous values. Brows, facial hair
    /// and eyes get a part but no colour. Fields are written directly rather than through the
    /// setters, so only one update is raised at the end instead of one per field.
    /// </summary>
    public void Randomize()
    {
      var globalAssets = Singleton<WildspaceController>.Instance.globalAssets;
      var partList = globalAssets.customAvatarParts;

      var bodyList = partList.bodyParts;
      if (bodyList.Count > 0)
      {
        var part = bodyList[UnityEngine.Random.Range(0, bodyList.Count)];
        description.body = part.Id;
        description.skinColor = RandomColorFromPalette(part.ColorPalette);
      }

      var clothingList = partList.clothingParts;
      if (clothingList.Count > 0)
      {
        var part = clothingList[UnityEngine.Random.Range(0, clothingList.Count)];
        description.clothing = part.Id;
        description.clothingColor = RandomColorFromPalette(part.ColorPalette);
      }

      var mouthList = partList.mouthParts;
      if (mouthList.Count > 0)
      {
        var part = mouthList[UnityEngine.Random.Range(0, mouthList.Count)];
        description.mouth = part.Id;
        description.mouthColor = RandomColorFromPalette(part.ColorPalette);
      }

      var hairList = partList.hairParts;
      if (hairList.Count > 0)
      {
        var part = hairList[UnityEngine.Random.Range(0, hairList.Count)];
        description.hair = part.Id;
        description.hairColor = RandomColorFromPalette(part.ColorPalette);
      }

      var glassesList = partList.glassesParts;
      if (glassesList.Count > 0)
      {
        var part = glassesList[UnityEngine.Random.Range(0, glassesList.Count)];
        description.glasses = part.Id;
        description.glassesColor = RandomColorFromPalette(part.ColorPalette);
      }

      var browList = partList.browsParts;
      if (browList.Count > 0)
      {
        var part = browList[UnityEngine.Random.Range(0, browList.Count)];
        description.brow = part.Id;
      }

      var facialHairList = partList.facialHairParts;
      if (facialHairList.Count > 0)
      {
        var part = facialHairList[UnityEngine.Random.Range(0, facialHairList.Count)];
        description.facialHair = part.Id;
      }

      var eyesList = partList.eyesParts;
      if (eyesList.Count > 0)
      {
        var part = eyesList[UnityEngine.Random.Range(0, eyesList.Count)];
        description.eyes = part.Id;
      }

      SignalDescUpdate();
    }

    /// <summary>
    /// Raises the parameterless update first, then the description-changed event carrying this
    /// view.
    /// </summary>
    void SignalDescUpdate()
    {
      SignalUpdate();
      this.OnDescChanged?.Invoke(this);
    }

    void SignalUpdate()
    {
      this.onUpdated?.Invoke();
    }

    /// <summary>
    /// Both interface accessors return the same static config-backed object, so every instance
    /// reads and writes the same config flag.
    /// </summary>
    IBoolController IAvatarSettingsController.UseLegacyAvatar
    {
      get
      {
        return _useLegacyAvatar;
      }
    }

    IAvatarDescController IAvatarSettingsController.AvatarDescController
    {
      get
      {
        return this;
      }
    }

    IBoolView IAvatarSettingsView.UseLegacyAvatar {
      get {
        return _useLegacyAvatar;
      }
    }

    IAvatarDescView IAvatarSettingsView.AvatarDescView
    {
      get {
        return this;
      }
    }

    AvatarDescription description;
    private Action onUpdated;
    private Action<IAvatarDescView> OnDescChanged;
    static Action onLegacyAvatarConfig;

    /// <summary>
    /// Adapts the custom-avatar config flag, inverted, to the bool view and controller interfaces.
    /// </summary>
    class ConfigUseLegacyAvatarView : IBoolView, IBoolController
    {
      static ConfigBool customAvatarActive = Config.GetVariable("Config.Avatar.CustomAvatar") as ConfigBool;

      public ConfigUseLegacyAvatarView()
      {
        customAvatarActive.OnChanged += OnConfigChanged;
      }

      /// <summary>
      /// The finalizer is the only place that unsubscribes, and the single instance is held in a
      /// static field, so in practice the subscription lasts as long as that field does.
      /// </summary>
      ~ConfigUseLegacyAvatarView()
      {
        customAvatarActive.OnChanged -= OnConfigChanged;
      }

      /// <summary>
      /// Notifies bool listeners with the new inverted value, then every OnUpdated subscriber of
      /// any AvatarCustomizationUI through the static action.
      /// </summary>
      void OnConfigChanged()
      {
        OnChanged?.Invoke(Value);
        onLegacyAvatarConfig?.Invoke();
      }

      /// <summary>
      /// True means the legacy avatar, that is, the custom-avatar flag is off. Setting true writes
      /// false to the flag.
      /// </summary>
      public bool Value
      {
        get { return !customAvatarActive.Value; }
        set { customAvatarActive.Value = !value; }
      }

      public void Toggle()
      {
        customAvatarActive.Value = !customAvatarActive.Value;
      }

      public event Action<bool> OnChanged;
    }

    static ConfigUseLegacyAvatarView _useLegacyAvatar = new ConfigUseLegacyAvatarView();
  }
}
