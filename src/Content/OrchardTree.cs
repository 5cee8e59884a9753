/*
 * Keeps a cloned orchard tree's size, toughness and felling drops in step with its growth, which
 * is read from the tree's networked ZDO. Awake caches the components and finds the wood by prefab
 * name. If the view is valid and a wood was found, Start applies the state at once and then every
 * 20 seconds, after a random 8 to 16 second delay. Only the owner stamps the planting time or
 * writes the maturity and health.
 */
using UnityEngine;

namespace Elvatec.Content
{
    // Growth stage and harvest state for cloned orchard trees. Young clones look small,
    // drop nothing, and stay easy to cut down; once ready, a tree keeps everything
    // vanilla felling of its wood gives and adds its fruit on top.
    internal sealed class OrchardTree : MonoBehaviour
    {
        private ZNetView view;
        private Destructible destructible;
        private DropOnDestroyed drop;
        private TreeBase treeBase;
        private OrchardWood wood;
        /// <summary>
        /// Captured on the first Apply, before any shrinking, so growth scales from the prefab's
        /// full size instead of compounding.
        /// </summary>
        private Vector3 fullScale;
        private bool haveScale;

        private static readonly DropTable EmptyDrops = new DropTable();

        public OrchardWood Wood => wood;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            destructible = GetComponent<Destructible>();
            drop = GetComponent<DropOnDestroyed>();
            treeBase = GetComponent<TreeBase>();
            wood = Orchard.OfTree(Utils.GetPrefabName(gameObject));
        }

        private void Start()
        {
            if (view == null || !view.IsValid() || wood == null)
            {
                return;
            }
            Apply();
            InvokeRepeating("Apply", Random.Range(8f, 16f), 20f);
        }

        public bool IsMature()
        {
            return Orchard.IsMature(view);
        }

        public void MarkPlanted()
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || !ZNet.instance)
            {
                return;
            }
            view.GetZDO().Set(Orchard.PlantedKey, ZNet.instance.GetTime().Ticks);
            Apply();
        }

        public void Apply()
        {
            if (view == null || !view.IsValid() || wood == null || destructible == null)
            {
                return;
            }
            if (!haveScale)
            {
                fullScale = transform.localScale;
                haveScale = true;
            }
            ZDO zdo = view.GetZDO();
            float g = Orchard.Growth(zdo);
            bool ready = g >= 1f;

            destructible.m_health = ready ? wood.Health : Orchard.YoungHealth;
            destructible.m_minToolTier = ready ? wood.ToolTier : 0;
            if (treeBase)
            {
                treeBase.m_health = ready ? wood.Health : Orchard.YoungHealth;
                treeBase.m_minToolTier = ready ? wood.ToolTier : 0;
                // A ready tree whose wood has no FruitOnly entry also gets the empty table.
                treeBase.m_dropWhenDestroyed = ready && Orchard.FruitOnly.TryGetValue(wood.Tree, out DropTable fruits)
                    ? fruits // ready trees keep the vanilla wood drop and add their fruit
                    : EmptyDrops; // young trees give nothing: you fell a sapling, not wood
            }
            // With a young scale of 0.5, growth 0.5 gives 0.75 of full size. Lerp clamps growth
            // above 1.
            Vector3 s = fullScale * Mathf.Lerp(Orchard.YoungScale, 1f, g);
            // Skips tiny differences so the repeating Apply leaves the transform alone.
            if ((transform.localScale - s).sqrMagnitude > 0.000001f)
            {
                transform.localScale = s;
            }
            if (ready && view.IsOwner() && !zdo.GetBool(Orchard.MatureKey, false))
            {
                zdo.Set(Orchard.MatureKey, true);
                // Raises health only while it is unset or still at young health, so damage taken
                // before maturing is kept.
                if (Mathf.Approximately(zdo.GetFloat(ZDOVars.s_health, Orchard.YoungHealth), Orchard.YoungHealth))
                {
                    zdo.Set(ZDOVars.s_health, wood.Health);
                }
            }
            if (ready && view.IsOwner())
            {
                OrchardGiants.GrowOld(view, wood);
            }
        }
    }
}
