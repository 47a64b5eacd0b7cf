/*
 * Defines the small observer scheme the UI binds to: read-only view interfaces with an OnChanged
 * event, write-only controller interfaces, and holders that implement both. The value setters
 * raise OnChanged only when the value actually changes. Several holders take an optional
 * SharedRefCount that counts subscriptions, so a group of holders can share one referenced flag.
 * Adapters connect texture loaders and enum-valued sources to the uint interfaces that index-based
 * widgets use, and ListView copies whole lists and signals one change per copy.
 */
using System;
using Port;

namespace Wild {

public interface IView {
}

public interface IController {
}

public interface IBoolController {
  bool Value { set; }
  void Toggle();
}

public interface IBoolView : IView {
  event Action<bool> OnChanged;
  bool Value { get; }
}

/// <summary>
/// Counts subscriptions across every holder given this instance; referenced is true while the count
/// is above zero, and a DecRef at zero throws, so each removal must match an earlier add.
/// </summary>
public class SharedRefCount {
  long count;

  public bool referenced => count > 0;

  public void AddRef() {
    count++;
  }

  public void DecRef() {
    if (count > 0) {
      count--;
      return;
    }
    throw new InvalidOperationException("Refcount error");
  }
}

internal class BoolVC : IBoolView, IBoolController {
  readonly SharedRefCount watcherCount;
  bool value;
  Action<bool> onChanged;

  /// <summary>
  /// A holder without a shared count always reports that it has observers.
  /// </summary>
  public bool HasObservers => watcherCount == null ? true : watcherCount.referenced;

  /// <summary>
  /// The count moves on every add and remove call, whether or not that handler was actually
  /// attached.
  /// </summary>
  public event Action<bool> OnChanged {
    add {
      onChanged += value;
      watcherCount?.AddRef();
    }
    remove {
      onChanged -= value;
      watcherCount?.DecRef();
    }
  }
  public bool Value {
    get => value;
    set {
      if (this.value != value) {
        this.value = value;
        onChanged?.Invoke(value);
      }
    }
  }

  public BoolVC() {
  }

  public BoolVC(bool value) {
    this.value = value;
  }

  public BoolVC(SharedRefCount watcherCount) {
    this.watcherCount = watcherCount;
  }

  /// <summary>
  /// Unlike the Value setter, Toggle always notifies, since flipping always changes the value.
  /// </summary>
  public void Toggle() {
    value = !value;
    onChanged?.Invoke(Value);
  }
}

public interface IStringController {
  string Value { set; }
}

public interface IStringView : IView {
  event Action<string> OnChanged;
  string Value { get; }
}

internal class StringVC : IStringView, IStringController  {
  string value;
  Action<string> onChanged;

  public event Action<string> OnChanged {
    add => onChanged += value;
    remove => onChanged -= value;
  }
  public string Value {
    get => value;
    set {
      // Strings compare by content, so setting equal text, or null over null, raises nothing.
      if (this.value != value) {
        this.value = value;
        onChanged?.Invoke(value);
      }
    }
  }
}

public interface IValueController<T> where T : struct {
  T Value { set; }
}

public interface IValueView<T> where T: struct {
  event Action<T> OnChanged;
  T Value { get; }
}

internal class SimpleValueVC<T> : IValueView<T>, IValueController<T> where T: struct {
  T value;
  public event Action<T> OnChanged;
  public T Value {
    set {
      // Equality uses Equals on the struct, and the starting value is default(T), so setting
      // default first raises nothing.
      if (!this.value.Equals(value)) {
        this.value = value;
        OnChanged?.Invoke(value);
      }
    }
    get => value;
  }
}

/// <summary>
/// Subscriptions go straight to the loader's OnNewTexture, so handlers receive each texture the
/// loader produces.
/// </summary>
internal class TextureLoaderViewAdapter : ITextureView {
  readonly TextureLoader loader;

  public TextureLoaderViewAdapter(TextureLoader loader) {
    this.loader = loader;
  }

  public UnityEngine.Texture Texture => loader.Texture;

  public event Action<UnityEngine.Texture> OnChanged {
    add => loader.OnNewTexture += value;
    remove => loader.OnNewTexture -= value;
  }
}

#region enums and uint conversion

public interface IUIntController : IController {
  uint Value { set; }
}

public interface IUIntView : IView {
  event Action<uint> OnChanged;
  uint Value { get; }
}

internal class UIntVC : IUIntView, IUIntController {
  readonly SharedRefCount watcherCount;
  uint value;
  Action<uint> onChanged;

  public uint Value {
    get => value;
    set {
      if (this.value != value) {
        this.value = value;
        onChanged?.Invoke(value);
      }
    }
  }

  public event Action<uint> OnChanged {
    add {
      onChanged += value;
      watcherCount?.AddRef();
    }
    remove {
      onChanged -= value;
      watcherCount?.DecRef();
    }
  }

  public UIntVC() {}

  public UIntVC(SharedRefCount watcherCount) {
    this.watcherCount = watcherCount;
  }
}

// Not generic over uint, because the controller wants an enum and we don't want to do some crazy conversions
// between enums
internal class EnumToUIntControllerAdapter<T> : IUIntController where T : struct {
  IValueController<T> source;

  public IValueController<T> Source {
    set => source = value;
  }

  public uint Value {
    // Goes through object and int to reach the enum, for example 2 becomes the member with value
    // 2; T's underlying type must be int, or the unboxing cast throws, and Source must be set
    // first.
    set => source.Value = (T)(object)(int)value;
  }
}

// We don't want every enum to depend on UIntVC because then we get into a situation where every part that uses the enum
// needs to have a dependency on UIntVC. We also don't want to be precompiling UIntVC<T> everywhere. So, we provide
// these thin adapters
// Not generic over uint, because the view provides an enum and we don't want to do some crazy conversions between enums
internal class EnumToUIntViewAdapter<T> : IUIntView where T : struct, IConvertible {
  IValueView<T> source;
  public IValueView<T> Source {
    // Moves the handler from the previous source to the new one, and setting null detaches it;
    // Value still reads the source directly, so it needs one.
    set {
      if (source != null) {
        source.OnChanged -= OnSourceChanged;
      }
      source = value;
      if (value != null) {
        value.OnChanged += OnSourceChanged;
      }
    }
  }

  /// <summary>
  /// IConvertible.ToUInt32 throws OverflowException for negative enum values.
  /// </summary>
  public uint Value => source.Value.ToUInt32(null);

  public event Action<uint> OnChanged;

  void OnSourceChanged(T value) {
    OnChanged?.Invoke(value.ToUInt32(null));
  }
}
#endregion

public interface IListView<T> : IView {
  event Action OnChanged;
  T this[int index] { get; }
  int Count { get; }
}

internal class ListView<T> : IListView<T> {
  readonly SharedRefCount refCount;
  Action onUpdated;
  readonly System.Collections.Generic.List<T> store = new System.Collections.Generic.List<T>();

  public ListView(SharedRefCount refCount) {
    this.refCount = refCount;
  }

  public T this[int index] => store[index];

  public int Count => store.Count;

  public event Action OnChanged {
    add {
      onUpdated += value;
      refCount?.AddRef();
    }
    remove {
      onUpdated -= value;
      refCount?.DecRef();
    }
  }

  /// <summary>
  /// Every element is copied, so later edits to the passed list do not reach the view; then a
  /// single OnChanged fires for the whole list, even if the contents are unchanged.
  /// </summary>
  public void Set(System.Collections.Generic.IReadOnlyList<T> list) {
    store.Clear();

    for (int i = 0; i < list.Count; i++)
      store.Add(list[i]);

    onUpdated?.Invoke();
  }
}
}
