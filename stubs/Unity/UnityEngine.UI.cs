// Plain stand-in for Unity's UnityEngine.UI: Text, Slider, Toggle and Button, with listeners
// that the host can drive (set a slider's value or a toggle's isOn, invoke a button's onClick).
using System;
using UnityEngine.Events;

namespace UnityEngine.UI {
    public class Text : Behaviour {
        public string text = "";
    }

    public class Slider : Behaviour {
        /// <summary>
        /// A plain field, so changing minValue does not re-clamp value here. Unity's Slider has a
        /// minValue setter that clamps and updates the current value.
        /// </summary>
        public float minValue;
        [SerializeField] private float m_maxValue = 1f;
        [SerializeField] private float m_value;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        public float maxValue {
            get => m_maxValue;
            set { m_maxValue = value; m_value = Math.Clamp(m_value, minValue, m_maxValue); }
        }

        public float value {
            get => m_value;
            set {
                float old = m_value;
                SetValueWithoutNotify(value);
                if (m_value != old)
                    onValueChanged.Invoke(m_value);
            }
        }

        public void SetValueWithoutNotify(float input) => m_value = Math.Clamp(input, minValue, m_maxValue);
    }

    public class Toggle : Behaviour {
        [SerializeField] private bool m_isOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn {
            get => m_isOn;
            set {
                if (m_isOn == value)
                    return;
                m_isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_isOn = value;
    }

    public class Button : Behaviour {
        public UnityEvent onClick = new UnityEvent();
    }
}
