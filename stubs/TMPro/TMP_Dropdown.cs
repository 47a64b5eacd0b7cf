// Stand-in for TextMesh Pro's TMP_Dropdown and TMP_InputField: options, value and text are stored; setting
// the dropdown's value keeps it within the options and fires onValueChanged. No list, caption or caret is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text { get; set; }
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        int m_Value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // as Unity: an unchanged value or an empty list changes nothing
        public int value
        {
            get => m_Value;
            set
            {
                if (value == m_Value || options.Count == 0) return;
                m_Value = Mathf.Clamp(value, 0, options.Count - 1);
                onValueChanged.Invoke(m_Value);
            }
        }

        // shows the chosen option's text in the caption, which the stand-in doesn't draw
        public void RefreshShownValue() { }
        public void AddOptions(List<OptionData> options) => this.options.AddRange(options);
        public void ClearOptions() { options.Clear(); m_Value = 0; }
    }

    public class TMP_InputField : Selectable
    {
        string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
    }
}
