/*
 * HUD that uses the AR notification prefab, puts notifications under its own transform and clears
 * them when disabled.
 */
using Jalvofen;

namespace Wild
{
  class ARHud : PlayerHud
  {
    public override void Init(PlayerController _playerController)
    {
      base.Init(_playerController);

      notificationPrefab = Singleton<WildspaceController>.Instance.xrAssets.hudARNotificationPrefab;
      notificationTransform = transform;
    }

    void OnDisable()
    {
      ClearNotifications();
    }
  }
}
