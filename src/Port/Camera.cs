/*
 * Builds a Camera view over a CameraUpdate that holds a menu flag and a CameraSettings object.
 * Both Camera constructors run InitCamera, which writes defaults into the update itself: menuOpen
 * becomes false, and settings gets a fresh CameraSettings when it is unset or null. CameraUpdate
 * follows the same Merge, ApplyTo and JSON pattern as the other updates, storing the flag under
 * "o" and the settings under "cs".
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Camera : Content3d
  {
    private readonly CameraUpdate _camera;

    public bool menuOpen { get { return _camera.menuOpen.value; } }
    public CameraSettings settings { get { return _camera.settings.value; } }

    public CameraUpdate camera { get { return _camera; } }

    internal Camera(CameraUpdate update) : base(update) { _camera = update; InitCamera(); }
    internal Camera(Camera that, CameraUpdate update) : base(that, update) { _camera = update; InitCamera(); }

    public override Content Clone() { return new Camera(this, _camera.Clone() as CameraUpdate); }
    public override string IdType() { return "z"; }

    /// <summary>
    /// This writes into the update passed to the constructor, so a caller that passed an empty
    /// CameraUpdate finds menuOpen and settings filled in afterwards.
    /// </summary>
    void InitCamera()
    {
      if (!_camera.menuOpen.isSet)
        _camera.menuOpen = false;
      if (!_camera.settings.isSet || _camera.settings.value == null)
        _camera.settings = (new CameraSettings());
    }

  }

  public class CameraUpdate : Content3dUpdate
  {
    public UpdateValue<bool> menuOpen;
    public UpdateValue<CameraSettings> settings;

    public CameraUpdate() : base() { }
    public CameraUpdate(string id) : base(id) { }
    /// <summary>
    /// The settings object is copied rather than shared, so edits through the clone leave the
    /// source's settings alone. A null settings value leaves this field at its default.
    /// </summary>
    public CameraUpdate(CameraUpdate that) : base(that)
    {
      menuOpen = that.menuOpen;
      if (that.settings.value != null)
      {
        settings = new CameraSettings(that.settings.value);
      }
    }

    internal override Content AsContent(Api api)
    {
      return new Camera(this);
    }

    public override ContentUpdate Clone() { return new CameraUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new CameraUpdate(); }

    /// <summary>
    /// For set fields the whole UpdateValue is copied here, keeping its action along with its
    /// value.
    /// </summary>
    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var cameraDst = _dst as CameraUpdate;
      if (cameraDst == null)
        return;

      if (menuOpen.isSet)
        cameraDst.menuOpen = menuOpen;

      if (settings.isSet)
        cameraDst.settings = settings;
    }

    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      var cameraDst = _dst as CameraUpdate;
      if (cameraDst == null)
        return;

      if (menuOpen.isNotIgnore)
        cameraDst.menuOpen = menuOpen;

      if (settings.isNotIgnore)
        cameraDst.settings = settings;

    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      if (menuOpen.isSet)
        n["o"] = SetBool(menuOpen.value);
      if (settings.isSet)
        n["cs"] = settings.value.SerializeToJson();
      return n;
    }

    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      if ((child = n["o"]) != null)
        menuOpen.Set(GetBool(child));
      if ((child = n["cs"]) != null)
        settings.Set(CameraSettings.FromJson(child));

    }
  }
}
