namespace Elvatec.Content;

using UnityEngine;

/// Status effect whose speed change never applies to bosses.
internal sealed class SE_Fetter : SE_Stats
{
    /// <summary>
    /// Bosses keep their speed; every other character gets the base speed change.
    /// </summary>
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        if (m_character && m_character.IsBoss())
        {
            return;
        }

        base.ModifySpeed(baseSpeed, ref speed, character, dir);
    }
}
