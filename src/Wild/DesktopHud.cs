/*
 * HUD that uses the desktop notification prefab and clears its notifications when disabled.
 */
using Jalvofen;

namespace Wild
{
  class DesktopHud : PlayerHud
  {
    public override void Init(PlayerController _playerController)
    {
      base.Init(_playerController);

      notificationPrefab = Singleton<WildspaceController>.Instance.xrAssets.hudDesktopNotificationPrefab;
    }

    void OnDisable()
    {
      ClearNotifications();
    }
  }
}
