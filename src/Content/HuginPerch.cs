using System;
using UnityEngine;

namespace Elvatec.Content
{
    /// <summary>
    /// Switches off the guide point on the same object while Hugin's tips are silent.
    /// </summary>
    internal sealed class HuginPerch : MonoBehaviour
    {
        private void Awake()
        {
            try
            {
                GuidePoint point = GetComponent<GuidePoint>();
                // Silent is read only once, at Awake. A later change does not switch the guide
                // point back on.
                if (point && Hugin.Silent)
                {
                    point.enabled = false;
                }
            }
            catch (Exception ex)
            {
                Hugin.LogOnce(ex);
            }
        }
    }
}
