/*
 * Browser content ("wb") and its update record: Browser reads its url, navurl and resolution from
 * the BrowserUpdate it wraps, while BrowserUpdate carries those four fields as UpdateValues. Merge
 * and ApplyTo pass fields on to another update of the same type after the base class has handled
 * its own, and the JSON methods write and read the keys "url", "navurl", "xres" and "yres".
 */
namespace Port
{
  public class Browser : ContentPainted
  {
    private readonly BrowserUpdate _browser;

    public string url { get { return _browser.url.value; } }
    public string navurl { get { return _browser.navurl.value; } }
    public int xres { get { return _browser.xres.value; } }
    public int yres { get { return _browser.yres.value; } }

    public BrowserUpdate browser { get { return _browser; } }

    /// <summary>
    /// The content holds the given update itself; Clone clones the update first, so clones do not
    /// share it.
    /// </summary>
    internal Browser(BrowserUpdate update) : base(update) { _browser = update; }
    internal Browser(Browser that, BrowserUpdate update) : base(that, update) { _browser = update; }

    public override Content Clone() { return new Browser(this, _browser.Clone() as BrowserUpdate); }
    public override string IdType() { return "wb"; }
  }

  public class BrowserUpdate : ContentPaintedUpdate
  {
    public UpdateValue<string> url;
    public UpdateValue<string> navurl;
    public UpdateValue<int> xres;
    public UpdateValue<int> yres;

    public BrowserUpdate() : base() { }
    public BrowserUpdate(string id) : base(id) { }
    public BrowserUpdate(BrowserUpdate that) : base(that)
    {
      // Each field is copied as a whole UpdateValue, together with its state.
      url = that.url;
      navurl = that.navurl;
      xres = that.xres;
      yres = that.yres;
    }

    internal override Content AsContent(Api api)
    {
      return new Browser(this);
    }

    public override ContentUpdate Clone() { return new BrowserUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new BrowserUpdate(); }

    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      // A destination of another type receives only the base-class fields.
      var dst = _dst as BrowserUpdate;
      if (dst == null)
        return;

      // Merge carries over every UpdateValue not flagged ignore, state included, whereas ApplyTo
      // below carries only values that are set.
      if (url.isNotIgnore)
        dst.url = url;
      if (navurl.isNotIgnore)
        dst.navurl = navurl;
      if (xres.isNotIgnore)
        dst.xres = xres;
      if (yres.isNotIgnore)
        dst.yres = yres;
    }

    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as BrowserUpdate;
      if (dst == null)
        return;

      if (url.isSet)
        dst.url = url.value;
      if (navurl.isSet)
        dst.navurl = navurl.value;
      if (xres.isSet)
        dst.xres = xres.value;
      if (yres.isSet)
        dst.yres = yres.value;
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      // Unset fields are left out of the JSON, and the integers go through AsInt.
      if (url.isSet)
        n["url"] = url.value;
      if (navurl.isSet)
        n["navurl"] = navurl.value;
      if (xres.isSet)
        n["xres"].AsInt = xres.value;
      if (yres.isSet)
        n["yres"].AsInt = yres.value;
      return n;
    }

    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      // Keys missing from the node leave their fields as they were.
      if ((child = n["url"]) != null)
        url.Set(child);
      if ((child = n["navurl"]) != null)
        navurl.Set(child);
      if ((child = n["xres"]) != null)
        xres.Set(child.AsInt);
      if ((child = n["yres"]) != null)
        yres.Set(child.AsInt);
    }
  }
}
