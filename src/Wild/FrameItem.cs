/*
 * Drives one row in a list of tour frames: it shows the row's 1-based position and a thumbnail
 * loaded by asset id, and wires its up, down and delete buttons to an IToursController with the
 * row's index. A row can be rebound many times, because Bind always unbinds first. Unbinding
 * clears the button listeners and disposes the thumbnail loader, and OnDestroy does the same.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using Assets = Wild.Assets;

namespace Wild {
internal class FrameItem : RadioItemEventVC {
  [SerializeField] RawImage preview = null;
  [SerializeField] TextMeshProUGUI indexText = null;
  [SerializeField] UIPanelButtonVC buttonUp = null;
  [SerializeField] UIPanelButtonVC buttonDown = null;
  [SerializeField] UIPanelButtonVC buttonDelete = null;

  int thumbsIndex = -1;
  string assetId;
  IToursController toursController;

  AssetTextureLoader thumbnailLoader;

  public void Bind(int thumbsIndex, string assetId, IToursController toursController) {
    Unbind();

    this.thumbsIndex = thumbsIndex;
    this.assetId = assetId;
    this.toursController = toursController;

    // The stored index is 0-based, so index 0 is shown as "1".
    indexText.text = (this.thumbsIndex+1).ToString();
    LoadAsset(this.assetId);

    // With a null controller the row still shows its number and thumbnail, but its buttons get no
    // listeners.
    if (this.toursController == null)
      return;
    
    // The lambdas read this.thumbsIndex when clicked, so they use whatever index the last Bind
    // set.
    buttonUp.onClick.AddListener(() => this.toursController.MoveUp(this.thumbsIndex));
    buttonDown.onClick.AddListener(() => this.toursController.MoveDown(this.thumbsIndex));
    buttonDelete.onClick.AddListener(() => this.toursController.Delete(this.thumbsIndex));
  }

  public void Unbind() {
    buttonUp.onClick.RemoveAllListeners();
    buttonDown.onClick.RemoveAllListeners();
    buttonDelete.onClick.RemoveAllListeners();
    thumbnailLoader?.Dispose();
    thumbnailLoader = null;
  }

  protected override void OnDestroy() {
    base.OnDestroy();
    Unbind();
  }

  void LoadAsset(string assetId) {
    // Bind calls Unbind first, which nulls the loader, so each bind creates a new loader; an empty
    // or null asset id creates none and leaves the preview texture as it was.
    if (!string.IsNullOrEmpty(assetId) && thumbnailLoader == null) {
      thumbnailLoader = new AssetTextureLoader(
        new Assets.TextureParams {
          filter = FilterMode.Bilinear,
          wrapU = TextureWrapMode.Clamp,
          wrapV = TextureWrapMode.Clamp,
          mipmap = true,
        }, preview.texture as Texture2D);

      thumbnailLoader.OnNewTexture += OnNewThumbnail;
    }

    if (thumbnailLoader != null) {
      thumbnailLoader.AssetId = assetId;
    }
  }
  void OnNewThumbnail(Texture2D texture) {
    preview.texture = texture;
  }
}
}
