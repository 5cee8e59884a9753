using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Elvatec.Content
{
    // Tiere, die selber etwas hervorbringen: ein gezähmtes, sattes Tier gräbt alle zwanzig bis
    // dreißig Minuten seine Beute aus.
    internal sealed class FaunaRule
    {
        public float CalmSeconds = 45f;    //  so lange ohne Treffer, dann vergisst ein Friedenstier den Angriff
        public float ShyCalmSeconds = 6f;  //  so lange nach dem letzten Wahrnehmen beruhigt sich ein Scheuer
        public bool Peaceful;              //  gilt Spielern nicht als Feind, solange es nicht gereizt ist
        public bool Shy;                   //  wahrgenommene Ziele schrecken es auf
        public string IdleTrigger;        //  Animations-Trigger in Ruhe (Wühlen, Stampfen, ...)
        public float IdleChance;           //  Anteil der Ticks, an denen das Tier das im Stand tut
        public float MinSeconds = 1200f;   //  Spanne zwischen zwei Funden
        public float MaxSeconds = 1800f;
        public string Item;                //  was das Tier hervorbringt; ohne Beute nur die Ruheregeln
        public int Cap = 4;                //  nicht mehr als so viel vom selben in der Nähe
        public float CapRange = 12f;
        public bool NeedsTrees;            //  nur graben, wenn ein Baum in Reichweite steht
        public float TreeRange = 12f;
        public string PickEffectsOf;       //  Schüttelgeräusch eines Objekts, in dem die Beute sitzt
        public string[] Effects = Array.Empty<string>(); //  Auftauch-Effekte unter dem Tier
        public float Forward = 0.8f;       //  wie weit sie vor dem Tier auftauchen
        // Hovertexte am gezähmten Tier, wenn es nichts hervorbringt
        public string HungryText;         //  hungrig
        public string NoTreesText;        //  gräbt nichts ohne Bäume in der Nähe
        public string FullText;           //  es liegt schon genug herum
    }

    // Hängt an jedem Fauna-Tier. Hat das Tier keine Regel, bleibt es untätig.
    // Läuft nur beim Besitzer, weil nur der das spawnt.
    internal sealed class FaunaAnimal : MonoBehaviour
    {
        public const float Interval = 10f;          //  Takt, in dem das Tier an sich denkt
        private const float WatchInterval = 0.5f;   //  Takt der Scheu
        private const float DigSeconds = 1.2f;      //  die Pause zwischen Kratzen und Frucht
        public static readonly int ProgressKey = "KM_produce".GetStableHashCode();  //  bisher gesammelte Zeit
        public static readonly int TargetKey = "KM_produceAt".GetStableHashCode();  //  wann es soweit sein soll
        private ZNetView view;
        private Character character;
        private Tameable tameable;
        private MonsterAI ai;
        private ZSyncAnimation animator;
        private FaunaRule rule;
        private bool digging;
        public FaunaRule Rule => rule;

        private void Awake()
        {
            view = GetComponent<ZNetView>();
            character = GetComponent<Character>();
            tameable = GetComponent<Tameable>();
            ai = GetComponent<MonsterAI>();  //  nicht jedes Tier hat eine
            animator = GetComponent<ZSyncAnimation>();  //  nicht jedes Tier hat eine
            if (!view || !character ||
                !Fauna.Rules.TryGetValue(Utils.GetPrefabName(gameObject), out rule))
            {
                rule = null;   //  Tier ohne Regel: untätig
                return;
            }
            if (rule.Peaceful) Fauna.Peaceful.Add(character);
            if (tameable && rule.Item != null)  //  nur Tiere mit Beute bekommen den eigenen Hovertext
                tameable.m_tameTextGetter = PetText;
            InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(5f, 15f), Interval);
            if (rule.Shy && ai) InvokeRepeating(nameof(Watch), UnityEngine.Random.Range(0f, WatchInterval), WatchInterval);
        }

        private void OnDestroy()
        {
            if (character) Fauna.Peaceful.Remove(character);
        }

        private bool Owner => rule != null && view && view.IsValid() && view.IsOwner();

        private void Tick()
        {
            try { Step(Interval, false); }  //  echter Ablauf über die Dauer des Spiels
            catch (Exception ex) { Fauna.LogOnce("Takt", ex); }
        }

        // Ein Schritt im Ablauf des Tiers; gibt zurück, wo es gerade steht.
        // instant: ohne Kratzen und Verzögerung hervorbringen, echter Ablauf kratzt erst.
        internal FaunaStep Step(float seconds, bool instant)
        {
            // Only the owner of the network object runs the cycle. Other clients return Idle so
            // the item is never spawned twice and the ZDO progress values are written by one side
            // only.
            if (!Owner) return FaunaStep.Idle;
            //  ein Friedenstier vergisst einen alten Angriff
            if (rule.Peaceful && ai && ai.IsAggravated() && !ai.IsAlerted() &&
                ai.m_timeSinceHurt > rule.CalmSeconds)
                ai.SetAggravated(false, BaseAI.AggravatedReason.Damage);
            if (ai && ai.IsAlerted()) return FaunaStep.Alerted;  //  aufgeschreckt: nichts hervorbringen
            // Without loot, a tameable component or taming, only the idle rules apply and no
            // progress is stored.
            if (rule.Item == null || !tameable || !character.IsTamed())
            {
                Root();
                return FaunaStep.Wild;
            }
            if (tameable.IsHungry()) return FaunaStep.Hungry;  //  nur Fressen, bis satt
            var zdo = view.GetZDO();
            float target = zdo.GetFloat(TargetKey, 0f);
            // A target of zero or less means none has been rolled yet, so the first find takes a
            // full span between MinSeconds and MaxSeconds.
            if (target <= 0f)  //  frisch gebändigt: bis zum ersten Fund dauert es eine volle Spanne
            {
                target = UnityEngine.Random.Range(rule.MinSeconds, rule.MaxSeconds);
                zdo.Set(TargetKey, target);
            }
            float progress = zdo.GetFloat(ProgressKey, 0f);
            // Progress is checked again after adding, so a step that crosses the target produces
            // in this same call. With Interval 10, a target of 1205 is reached on the 121st tick.
            if (progress < target)
            {
                progress += seconds;
                zdo.Set(ProgressKey, progress);
                if (progress < target)
                {
                    Root();
                    return FaunaStep.Waiting;
                }
            }
            // Progress is already full here, so a missing tree or a full area only holds
            // production back. The find comes on the first tick after the block clears.
            if (rule.NeedsTrees && !Fauna.TreeNear(transform.position, rule.TreeRange))
                return FaunaStep.NoTrees;  //  ohne Bäume in der Nähe gräbt es nicht
            if (Fauna.CountNearby(rule.Item, transform.position, rule.CapRange) >= rule.Cap)
                return FaunaStep.Full;   //  Deckel: erst wieder, wenn weniger herumliegt
            // This stops a second tick within DigSeconds from queueing another Produce while one
            // is already pending.
            if (digging) return FaunaStep.Waiting;  //  gerade am Kratzen: doppelte Funde gibt es nicht
            if (instant) Produce();
            else
            {
                digging = true;
                Animate();
                Invoke(nameof(Produce), DigSeconds);
            }
            return FaunaStep.Produced;
        }

        private void Produce()
        {
            // The flag is cleared first so that the early returns below do not leave the animal
            // stuck in Waiting.
            digging = false;
            if (!Owner || !ZNetScene.instance) return;  //  Besitz verloren: das Kratzen fällt aus
            var prefab = ZNetScene.instance.GetPrefab(rule.Item);
            if (!prefab) return;
            var zdo = view.GetZDO();
            // Progress and target are reset only when the item prefab exists. Without it, every
            // tick would try again.
            zdo.Set(ProgressKey, 0f);
            zdo.Set(TargetKey, UnityEngine.Random.Range(rule.MinSeconds, rule.MaxSeconds));
            // The drop point is slightly in front of the animal and raised 0.3 so the item does
            // not start inside the ground.
            Vector3 at = transform.position + transform.forward * rule.Forward + Vector3.up * 0.3f;
            foreach (string name in rule.Effects)
            {
                var effect = ZNetScene.instance.GetPrefab(name);
                if (effect) Instantiate(effect, at, Quaternion.identity);
            }
            if (rule.PickEffectsOf != null)  //  das Schüttelgeräusch des Objekts, in dem die Beute sitzt
            {
                var holder = ZNetScene.instance.GetPrefab(rule.PickEffectsOf);
                var pickable = holder ? holder.GetComponent<Pickable>() : null;
                if (pickable) pickable.m_pickEffector.Create(at, Quaternion.identity);
            }
            var rigidbody = Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f))
                .GetComponent<Rigidbody>();
            // VelocityChange ignores mass, so every item pops up with the same small toss.
            if (rigidbody) rigidbody.AddForce((Vector3.up + transform.forward * 0.3f) * 2.5f, ForceMode.VelocityChange);
        }

        private void Root()  //  im Ruhezustand: ab und zu die Ruhe-Animation
        {
            if (rule.IdleTrigger != null && UnityEngine.Random.value < rule.IdleChance &&
                character.GetVelocity().sqrMagnitude < 0.25f)  //  nur im Stand
                Animate();
        }

        private void Animate()  //  dieselbe Animation in Ruhe und beim Graben
        {
            if (animator && rule.IdleTrigger != null) animator.SetTrigger(rule.IdleTrigger);
        }

        // Takt der Scheu: hat ein Scheuer sein Ziel länger nicht wahrgenommen, beruhigt er sich;
        // sonst bleibt er aufgeschreckt.
        internal void Watch()
        {
            try
            {
                if (!Owner || !ai) return;
                if (!ai.m_targetCreature) return;
                // When the target has not been sensed for longer than ShyCalmSeconds, it is
                // dropped and the alert cleared. Otherwise the alert is forced back on every
                // WatchInterval.
                if (ai.m_timeSinceSensedTargetCreature > rule.ShyCalmSeconds)
                {
                    ai.m_targetCreature = null;
                    ai.SetAlerted(false);
                }
                else if (!ai.IsAlerted())
                    ai.SetAlerted(true);
            }
            catch (Exception ex) { Fauna.LogOnce("Scheu", ex); }
        }

        // Hovertext am gezähmten Tier: stockt es, nennt er den Grund; sonst null für den Vanilla-Text.
        private string PetText()
        {
            try
            {
                if (rule == null || !tameable || !character || !character.IsTamed()) return null;
                string reason = null;
                // This check order matches Step, so the text names the first reason that blocks
                // production.
                if (tameable.IsHungry()) reason = rule.HungryText;
                else if (rule.NeedsTrees && !Fauna.TreeNear(transform.position, rule.TreeRange)) reason = rule.NoTreesText;
                else if (Fauna.CountNearby(rule.Item, transform.position, rule.CapRange) >= rule.Cap) reason = rule.FullText;
                // A null return lets the vanilla tame text show. The reason is taken as a
                // localization token and prefixed with "$".
                return reason == null ? null : tameable.GetHoverName() + " " + Localization.instance.Localize("$" + reason);
            }
            catch (Exception ex) { Fauna.LogOnce("Streicheln", ex); return null; }
        }
    }

    // Harmony-Postfix: Friedenstiere gelten Spielern gegenüber als nicht feindlich, solange
    // sie nicht gereizt sind (IsAggravated); gereizt wehren sie sich wie jedes andere Tier.
    [HarmonyLib.HarmonyPatch]
    internal static class FaunaPatches
    {
        [HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
        [HarmonyLib.HarmonyPostfix]
        private static void PeacefulUnlessHurt(Character a, Character b, ref bool __result)
        {
            // This is a cheap early exit, since it runs for every enemy check. Only a true result
            // can be turned into false.
            if (!__result || Fauna.Peaceful.Count == 0) return;  //  die Liste ist fast immer leer
            try
            {
                // The result is softened only for a peaceful animal judging a player. Other pairs
                // keep their vanilla result.
                if (b.IsPlayer() && Fauna.Peaceful.Contains(a))
                {
                    var ai = a.GetBaseAI();
                    // An animal without BaseAI stays an enemy.
                    if (ai && !ai.IsAggravated()) __result = false;
                }
            }
            catch (Exception ex) { Fauna.LogOnce("Freund oder Feind", ex); }
        }
    }
}
