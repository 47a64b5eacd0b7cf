/*
 * Keeps a cache of person entries keyed by device id and republishes the full people list from the
 * SDK's people collection whenever it may have changed. Init subscribes to CrowdManaged messages
 * and builds the first list, and OnDestroy removes that subscription, so the two calls belong
 * together. Added messages create or refresh an entry, and Removed messages dispose and drop it.
 * TryGetPerson builds entries on demand for ids not yet cached. Each rebuild walks the SDK people
 * in order, reuses cached entries and copies the result into the list view.
 */
using System.Collections.Generic;
using Jalvofen;
using Port;
using UnityEngine;

namespace Wild {
internal class PeopleListView : IPeopleListView {

  /// <summary>
  /// Icon loading is lazy: the loader exists only after the first UserIcon read; a folder id set
  /// earlier is applied when the loader is built, and later values go straight to it.
  /// </summary>
  class MyPerson : IPersonView, IView {
    TextureLoaderViewAdapter userIconLoaderView;
    string userFolderId;
    ContentTextureLoader userIconLoader;
    public string DeviceId { get; set; }
    public string FullName { get; set; }
    public ITextureView UserIcon {
      get {
        if (userIconLoaderView == null) {
          userIconLoaderView = new TextureLoaderViewAdapter(UserIconLoader);
        }
        return userIconLoaderView;
      }
    }
    public string UserFolderId {
      set {
        userFolderId = value;
        if (userIconLoader != null)
          userIconLoader.ContentId = value;
      }
    }

    ContentTextureLoader UserIconLoader {
      get {
        if (userIconLoader == null) {
          // Loads the tagged "thumbnail" content with bilinear filtering, mipmaps and 256 by 256
          // bounds, and uses the global fallback user icon from WildspaceController.
          userIconLoader = new TaggedRefLoader("thumbnail",
                                 new Assets.TextureParams {
                                   filter = FilterMode.Bilinear,
                                   mipmap = true,
                                   bounds = new UnityEngine.Vector2Int(256, 256)
                                 },
                                 Singleton<WildspaceController>.Instance.globalAssets.fallbackUserIcon);
          if (!string.IsNullOrEmpty(userFolderId)) {
            userIconLoader.ContentId = userFolderId;
          }
        }
        return userIconLoader;
      }
    }

    /// <summary>
    /// An entry whose icon was never read has no loader, so disposing it does nothing.
    /// </summary>
    public void Dispose() {
      if (userIconLoader != null)
        userIconLoader.Dispose();
    }
  }

  readonly List<IPersonView> collaboratorList;
  readonly ListView<IPersonView> collaboratorListView;
  /// <summary>
  /// An entry leaves this cache only when a Removed message arrives; rebuilds add entries but never
  /// drop them.
  /// </summary>
  Dictionary<string, MyPerson> peopleDictionary = new Dictionary<string, MyPerson>();

  public PeopleListView() {
    collaboratorList = new List<IPersonView>();
    // A null ref count means subscriptions to peopleList are not counted.
    collaboratorListView = new ListView<IPersonView>(null);
  }

  public void Init() {
    PortSdk.Instance.port.msg.Add<CrowdManaged>("_crowdman", OnCrowdManaged);

    UpdatePeopleList();
  }

  MyPerson CreatePersonEntry(Port.Person person) {
    return new MyPerson {DeviceId = person.Id, FullName = person.Name.ToString(), UserFolderId = person.GetUserFolderId()};
  }

  bool TryCreatePerson(string deviceId, out MyPerson entry) {
    var p = PortSdk.Instance.port.people.GetPerson(deviceId);
    if (p != null) {
      entry = CreatePersonEntry(p);
      return true;
    } else {
      entry = null;
      return false;
    }
  }

  public bool TryGetPerson(string deviceId, out IPersonView person) {
    // An id unknown to the SDK returns false and caches nothing; a newly created entry triggers a
    // full list rebuild.
    if (!peopleDictionary.TryGetValue(deviceId, out var entry)) {
      if (!TryCreatePerson(deviceId, out entry)) {
        person = null;
        return false;
      }
      peopleDictionary[deviceId] = entry;
      UpdatePeopleList();
    }
    person = entry;
    return true;
  }
  
  void OnCrowdManaged(CrowdManaged msg) {
    var person = msg.Person;
    switch (msg.Mode) {
      case CrowdManaged.Modes.Added:
        if (!peopleDictionary.TryGetValue(person.Id, out var entry))
          peopleDictionary[person.Id] = entry = CreatePersonEntry(person);
        // The folder id is refreshed even for an existing entry, which also retargets an icon
        // loader that was already created.
        entry.UserFolderId = person.GetUserFolderId();
        UpdatePeopleList();
        break;
      case CrowdManaged.Modes.Removed:
        if (peopleDictionary.TryGetValue(person.Id, out var person2)) {
          person2.Dispose();
          peopleDictionary.Remove(person.Id);
        }
        UpdatePeopleList();
        break;
    }
  }

  public void OnDestroy() {
    PortSdk.Instance.port.msg.Remove<CrowdManaged>("_crowdman", OnCrowdManaged);
  }

  public IListView<IPersonView> peopleList => collaboratorListView;

  /// <summary>
  /// collaboratorList is a scratch buffer that ListView.Set copies, so clearing it afterwards
  /// leaves the view intact; for example, three SDK people with one already cached add two entries
  /// and give a three-item view.
  /// </summary>
  void UpdatePeopleList() {
    var people = PortSdk.Instance.port.people;
    foreach (var p in people) {
      var deviceId = p.Id;
      if (!peopleDictionary.TryGetValue(deviceId, out var entry)) {
        peopleDictionary[deviceId] = entry = CreatePersonEntry(p);
      }
      collaboratorList.Add(entry);
    }

    collaboratorListView.Set(collaboratorList);
    collaboratorList.Clear();
  }

  void AddTestData() {
  }
}
}
