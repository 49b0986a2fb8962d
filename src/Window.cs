using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TrainingDummy
{
    /// <summary>Keeps a button's label in its colour while the button can be clicked, and dims it
    /// while it cannot.</summary>
    internal sealed class TrainingButtonTint : MonoBehaviour
    {
        internal Button Target;
        internal TMPro.TMP_Text Label;
        internal Color Colour;

        private void Update()
        {
            if (Target == null || Label == null) return;
            Label.color = Target.interactable ? Colour : new Color(Colour.r * 0.5f, Colour.g * 0.5f, Colour.b * 0.5f, Colour.a);
        }
    }
}
