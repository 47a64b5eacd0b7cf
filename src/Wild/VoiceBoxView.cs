/*
 * Shows a person's voice box. UpdateData takes the voice box serializer and slides the panel in or
 * out through the Animator's "Show" bool, updating the text only while it is open. Start
 * subscribes to that person's walkie level messages, and their average level drives a smoothed
 * intensity on two wave materials set up from shaderParams. While the data is closed, levels count
 * as zero, and once the smoothed value falls to 0.0001 or below the panel hides, unless this is
 * the annotation tool. OnDestroy unsubscribes and destroys the materials.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using Port;
using Color = UnityEngine.Color;
using Port.Msg;
//using Port.Ext;

namespace Wild
{
    /// <summary>
    /// Animates voice box
    /// </summary>
    public class VoiceBoxVC : VCComponent
    {
        /// <summary>
        /// Shader settings for one wave; Start reads freq, speed and waveColor for entries 0 and 1.
        /// </summary>
        [Serializable]
        public struct VoiceShaderParams
        {
            [SerializeField]
            public float startIntensity;
            [SerializeField]
            public float freq;
            [SerializeField]
            public float speed;
            [SerializeField]
            public float offset;
            [SerializeField]
            public Color waveColor;
        }

        [Header("Variables")]
        public float maxVoiceAmount = 1.0f;
        public float amplitudeLerpMod = 10;

        [Header("References")]
        public TextMeshPro textMesh;
        public MeshRenderer[] waveRen;

        [SerializeField]
        private VoiceShaderParams[] shaderParams;

        /// <summary>
        /// The smoothed voice level that SetVoice moves toward each new target.
        /// </summary>
        private float value = 0;

        private VoiceBoxSerializer data = new VoiceBoxSerializer();
        private Animator anim;
        /// <summary>
        /// Tracks the animator state, so Show and Hide touch the bool only on a change.
        /// </summary>
        private bool open = false;

        /// <summary>
        /// When set, the panel is not auto-hidden after the level fades.
        /// </summary>
        [SerializeField]
        private bool isAnnotationTool;

        private void Start()
        {
            // Without a person, Start returns before the Animator and the level subscription are
            // set up.
            if (person == null)
            {
                Debug.LogError("VoiceBoxVC Needs a person attached");
                return;
            }

            anim = gameObject.GetComponent<Animator>();
            anim.SetTrigger("FoceClose");

            port.msg.Add<WalkieLevels>("ws_WalkieLevel_" + person.id, OnWalkieLevel);
            SetText("");


            // Needs at least two renderers and two shaderParams entries. Reading .material gives
            // each renderer its own material, which is why OnDestroy destroys them.
            if (waveRen != null)
            {
                Renderer wr1 = waveRen[0];
                wr1.material.SetFloat("_Frequency", shaderParams[0].freq);
                wr1.material.SetColor("_Color", shaderParams[0].waveColor);
                wr1.material.SetFloat("_Speed", shaderParams[0].speed);

                // Waves start flat until level messages arrive.
                wr1.material.SetFloat("_Intensity", 0.0f);

                Renderer wr2 = waveRen[1];
                wr2.material.SetFloat("_Frequency", shaderParams[1].freq);
                wr2.material.SetColor("_Color", shaderParams[1].waveColor);
                wr2.material.SetFloat("_Speed", shaderParams[1].speed);

                wr2.material.SetFloat("_Intensity", 0.0f);
            }
        }

        private void OnDestroy()
        {
            port.msg.Remove<WalkieLevels>("ws_WalkieLevel_" + person.id, OnWalkieLevel);

            // Destroys each renderer's material obtained through .material.
            for (int j = waveRen.Length - 1; j > -1; j--)
                Destroy(waveRen[j].material);
        }

        /// <summary>
        /// Data update normally
        /// </summary>
        /// <param name="newData"></param>
        public override void UpdateData(ISerializer newData)
        {
            base.UpdateData(newData);

            data = newData as VoiceBoxSerializer;
            // When closed, the panel hides and returns early, so the text keeps its last value.
            if (data.open)
            {
                Show();
            }
            else
            {
                Hide();
                return;
            }

            SetText(data.text);
        }

        /// <summary>
        /// Slides ui intro focus
        /// </summary>
        public void Show()
        {
            if (open) return;
            open = true;
            anim.SetBool("Show", true);
        }

        /// <summary>
        /// slides ui outro focus
        /// </summary>
        public void Hide()
        {
            if (!open) return;
            open = false;
            anim.SetBool("Show", false);
        }

        /// <summary>
        /// Determines if we should even bother visualizing on and doing a diff.
        /// </summary>
        /// <param name="levels"></param>
        private void OnWalkieLevel(WalkieLevels levels)
        {
            if (!data.open)
            {
                SetVoice(0);
                return;
            }

            // Scales the average level by 50 and clamps it to 0.1–1. For example, absAvg 0.01
            // gives 0.5, anything at or above 0.02 gives 1, and silence gives 0.1, so an open box
            // never fully flattens.
            float delta = Mathf.Clamp(50 * levels.absAvg, 0.1f, 1.0f);
            SetVoice(delta);
        }

        /// <summary>
        /// Applys diff to the wave intensity, and hides the ui once it is closed and the level has faded out
        /// </summary>
        /// <param name="delta"></param>
        private void SetVoice(float delta)
        {
            // Any exception during the update is swallowed.
            try
            {
                // Frame-rate-based smoothing: with amplitudeLerpMod 10 and deltaTime 0.016, the
                // value moves 16% of the way per call. Lerp clamps t to 1.
                value = Mathf.Lerp(value, delta, Time.deltaTime * amplitudeLerpMod);

                if (waveRen != null)
                {
                    foreach (MeshRenderer ren in waveRen)
                        ren.material.SetFloat("_Intensity", value * maxVoiceAmount * 0.04f);
                }

                // Hide returns at once if the panel is already closed.
                if (!data.open && value <= 0.0001f && !isAnnotationTool)
                {
                    Hide();
                }
            }
            catch { }
        }

        private void SetText(string text)
        {
            textMesh.text = text;
        }
    }
}
