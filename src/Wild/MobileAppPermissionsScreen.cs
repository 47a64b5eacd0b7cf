/*
 * Gate screen shown until mobile permissions are granted. It checks the permission level on Init,
 * about every three seconds in Update, and right after each user action. GRANTED hides the screen
 * through ScreenUI, DENIED shows the no-permissions page, and any other level shows the prompt
 * page.
 */
using UnityEngine;

namespace Wild
{
    public class MobileAppPermissionsScreen : WildspaceComponent
    {
        public GameObject promptScreen;
        public GameObject noPermissionsScreen;

        float lastCheckTime;

        ScreenUI ui;

        public void Init(ScreenUI ui)
        {
            this.ui = ui;
            Debug.Log("USING DLL: " + MobileAppPermissions.RunDllCheck());
            CheckPermissions();
        }

        void Update()
        {
            // CheckPermissions updates lastCheckTime each time it runs, so manual checks also push
            // back the next poll.
            if (Time.time - lastCheckTime > 3.0f)
            {
                CheckPermissions();
            }
        }
        void Finish()
        {
            ui.HidePermissionsScreen();
        }

        void CheckPermissions()
        {
            lastCheckTime = Time.time;
            MobileAppPermissions.PermissionLevel level = MobileAppPermissions.GetPermissionLevel();
            if (level == MobileAppPermissions.PermissionLevel.GRANTED) {
                Finish();
            } else if (level == MobileAppPermissions.PermissionLevel.DENIED) {
                ShowScreen(noPermissionsScreen);
            } else {
                ShowScreen(promptScreen);
            }
        }

        /// <summary>
        /// Both pages are turned off first, so only the requested one is visible afterwards.
        /// </summary>
        void ShowScreen(GameObject screen)
        {
            promptScreen.SetActive(false);
            noPermissionsScreen.SetActive(false);
            screen.SetActive(true);
        }

        public void RequestAllPermissions()
        {
            MobileAppPermissions.RequestAllPermissions();
            CheckPermissions();
        }

        public void OpenSettingsPage()
        {
            MobileAppPermissions.OpenSettingsPage();
            CheckPermissions();
        }

        /// <summary>
        /// Hides the screen without checking the permission level.
        /// </summary>
        public void SkipPermissions()
        {
            Finish();
        }
    }
}
