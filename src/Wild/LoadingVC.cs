/*
 * Drives a streaming-progress overlay. A progress report sets a target percentage and shows the
 * graphics, and a finished report schedules a hide three seconds later. SetProgress writes the
 * percentage text and stretches the bar along X.
 */
using Port;
using TMPro;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public class LoadingVC : VCComponent
    {

        #region Exposed Variables
        public GameObject graphicsHolder = null;
        public TextMeshPro remainingAmountTxt = null;
        public Transform progressBar = null;
        #endregion

        #region member variables
        private float currentAmount = 0;
        private float targetAmount = 0;
        public float visualizationSpeedMod = 1f;
        #endregion

        #region VC Life cycle
        /// <summary>
        /// The overlay starts hidden until a progress report shows it.
        /// </summary>
        public override void Init(SpaceVC space) {
            Hide();
        }
        private void OnEnable() {

        }

        private void OnDisable() {

        }

        private void Update() {

        }
        #endregion

        #region private calls
        private void OnAssetProgress(Port.ProgressReport progress) {
            // The report's fraction is turned into a percentage, so an amount of 0.42 becomes 42.
            targetAmount = progress.amount * 100;
            // Any pending delayed hide is cancelled first, so a hide scheduled by an earlier
            // finished report cannot hide the overlay while new progress arrives.
            CancelInvoke("Hide");
            if (progress.finished) {
                Invoke("Hide", 3);
            } else {
                Show();
            }
        }

        private void SetProgress(float percent) {
            currentAmount = percent;
            // The int cast truncates, so 42.9 is shown as "42%".
            remainingAmountTxt.text = "STREAMING ITEMS: " + ((int)percent).ToString("N0") + "%";
            // The bar's X scale is percent/100 clamped to 0..1, so 150 gives 1 and -5 gives 0.
            progressBar.localScale = new Vector3(Mathf.Clamp(percent / 100, 0, 1), 1, 1);
        }
        private void Show() {
            graphicsHolder.SetActive(true);
        }
        private void Hide() {
            // Cancelling here means a direct call also clears any scheduled hide.
            CancelInvoke("Hide");
            graphicsHolder.SetActive(false);
        }
        #endregion
    }
}
