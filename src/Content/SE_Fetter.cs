using System.Reflection.Emit;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Elvatec.Content;

/// <summary>Fußfessel-Statuseffekt: verlangsamt den Träger, Endgegner ausgenommen.</summary>
internal sealed class SE_Fetter : SE_Stats
{
    // Endgegner sind gegen die Verlangsamung immun.
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        // Bosses keep full speed. The check uses the effect's owner, not the character argument.
        if (m_character && m_character.IsBoss()) return;
        base.ModifySpeed(baseSpeed, ref speed, character, dir);
    }
}
