using UnityEngine;

namespace Elvatec.Content
{
    // Sternfarbe: MaterialVariation tauscht das Material des Hauptrenderers und nimmt damit die
    // Farbe der Sterne mit. Sitzt neben LevelEffects (Fauna.SetStars) und trägt Farbton,
    // Sättigung, Helligkeit und Leuchten aus Fauna.StarLooks wieder auf, sobald das Material
    // oder die Stufe wechselt.
    internal sealed class StarTint : MonoBehaviour
    {
        private LevelEffects levels;
        private Character character;
        private LevelEffects.LevelSetup[] looks;
        private Material applied;   //  das zuletzt eingefärbte Material
        private int appliedLevel;

        private void Awake()
        {
            levels = GetComponent<LevelEffects>();
            character = GetComponentInParent<Character>();
            if (character) Fauna.StarLooks.TryGetValue(Utils.GetPrefabName(character.gameObject), out looks);
        }

        // LateUpdate, damit ein Tausch im selben Bild schon geschehen ist.
        private void LateUpdate()
        {
            if (!levels || !character || looks == null || looks.Length == 0) return;
            var renderer = levels.m_mainRender;
            if (!renderer) return;
            int level = character.GetLevel();
            if (renderer.sharedMaterial == applied && level == appliedLevel) return;
            appliedLevel = level;
            // Stufe 1 hat keinen Stern; Eintrag 0 ist ein Stern (Stufe 2), Eintrag 1 zwei Sterne.
            if (level < 2)
            {
                applied = renderer.sharedMaterial;
                return;
            }
            var look = looks[Mathf.Min(level - 2, looks.Length - 1)];
            foreach (var material in renderer.materials)
            {
                if (!material) continue;
                if (material.HasProperty("_Hue")) material.SetFloat("_Hue", look.m_hue);
                if (material.HasProperty("_Saturation")) material.SetFloat("_Saturation", look.m_saturation);
                if (material.HasProperty("_Value")) material.SetFloat("_Value", look.m_value);
                if (look.m_setEmissiveColor && material.HasProperty("_EmissionColor"))
                    material.SetColor("_EmissionColor", look.m_emissiveColor);
            }
            applied = renderer.sharedMaterial;
        }
    }
}
