/*
 * Runs a visiting NPC whose state lives in its networked ZDO, so every client derives the same
 * walk, pose and dialogue, while only the owner changes that state. A spawner calls Setup and then
 * Approach on the owner. Each frame, every client replays the walk from the stored start time and
 * poses the animator, and the owner ticks every half second to greet, send the guest away or
 * despawn it. Players serve a wished item, sell goods to a herbalist or hit the guest; each action
 * is an RPC to the owner, which checks it again and answers with a reply or a broadcast line.
 * Vanish ends every path by destroying the network object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Extensions;
using UnityEngine;

namespace Elvatec.Content;

internal sealed class GuestVisitor : MonoBehaviour, Hoverable, Interactable, IDestructible
{
    /// <summary>
    /// Filled and emptied by OnEnable and OnDisable, so it holds only guests that are active right
    /// now on this client.
    /// </summary>
    public static readonly List<GuestVisitor> Instances = new List<GuestVisitor>();
    /// <summary>
    /// State values kept under StateKey. Only Waiting lets a guest sit, chatter, take items or show
    /// hover options; the other three each start a despawn timer in OwnerTick.
    /// </summary>
    public const int Waiting = 0;
    public const int Served = 1;
    public const int Leaving = 2;
    public const int Offended = 3;
    /// <summary>
    /// Seconds from reaching Served, Leaving or Offended until Vanish.
    /// </summary>
    public const float ThanksTime = 12f;
    public const float FarewellTime = 7f;
    public const float OffendedTime = 2.2f;
    /// <summary>
    /// Kinds sent through SayRpc; RPC_Say picks the line pool and animation by this number.
    /// </summary>
    private const int SayArrive = 0;
    private const int SayThanks = 1;
    private const int SayLeave = 2;
    private const int SayOuch = 3;
    private const int SayDoor = 4;
    private const string ServeRpc = "KM_GuestServe";
    private const string ReplyRpc = "KM_GuestReply";
    private const string SayRpc = "KM_GuestSay";
    private const string SongRpc = "KM_GuestSong";
    private const string OffendRpc = "KM_GuestOffend";
    private const string SellRpc = "KM_GuestSell";
    private const string SoldRpc = "KM_GuestSold";
    /// <summary>
    /// Hashed ZDO keys, so every client reads the same stored values.
    /// </summary>
    private static readonly int WishKey = "KM_gWish".GetStableHashCode();
    private static readonly int LookKey = "KM_gLook".GetStableHashCode();
    private static readonly int TierKey = "KM_gTier".GetStableHashCode();
    private static readonly int LeaveKey = "KM_gLeave".GetStableHashCode();
    private static readonly int StateKey = "KM_gState".GetStableHashCode();
    private static readonly int GreetedKey = "KM_gGreeted".GetStableHashCode();
    private static readonly int PurseKey = "KM_gPurse".GetStableHashCode();
    private static readonly int SeedKey = "KM_gSeed".GetStableHashCode();
    private static readonly int PaidKey = "KM_gPaid".GetStableHashCode();
    private static readonly int FromKey = "KM_gFrom".GetStableHashCode();
    private static readonly int SeatKey = "KM_gSeat".GetStableHashCode();
    private static readonly int FacingKey = "KM_gFacing".GetStableHashCode();
    private static readonly int WalkKey = "KM_gWalk".GetStableHashCode();
    private static readonly int OnGround = Animator.StringToHash("onGround");
    private static readonly int EmoteSit = Animator.StringToHash("emote_sit");
    private static readonly int EmoteStop = Animator.StringToHash("emote_stop");
    private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
    /// <summary>
    /// Owner-side only: doors on the path not yet opened, and doors this guest opened that still
    /// need closing. Both are filled by Approach and OpenDoorsAhead on the owner.
    /// </summary>
    private readonly List<Door> doorsAhead = new List<Door>();
    private readonly List<Door> doorsOpened = new List<Door>();
    private ZNetView view;
    private Animator animator;
    /// <summary>
    /// Local timers in Time.time seconds; unlike the ZDO values, they are not shared across
    /// clients.
    /// </summary>
    private float born;
    private float arrivedAt;
    private bool wasWalking;
    private bool saidDoor;
    /// <summary>
    /// The guest stays standing until this time; the greeting, the arrival and the wave each push
    /// it later.
    /// </summary>
    private float standUntil;
    private float ownerTimer;
    /// <summary>
    /// Negative means no despawn time has been set yet; OwnerTick and RPC_Offend set it once.
    /// </summary>
    private float goneAt = -1f;
    private float nextChatter;
    private float nextLook;
    private Vector3? lookAt;
    private bool sitting;
    private bool posed;
    private bool noticed;
    /// <summary>
    /// Emote trigger suffix that UpdatePose fires once Time.time reaches emoteAt.
    /// </summary>
    private string pendingEmote;
    private float emoteAt;
    public bool Herbalist;
    public bool Dvergr;
    /// <summary>
    /// Minimum number of idle lines in a dvergr's opening monologue; Introduce adds 0 to 3 more.
    /// </summary>
    public const int DvergrMonologue = 5;

    public bool Sitting => sitting;

    public string LastSaid { get; private set; } = string.Empty;

    public List<string> LastGifts { get; private set; } = new List<string>();

    /// <summary>
    /// Null when the view is missing or invalid, so every property below falls back to its default.
    /// </summary>
    private ZDO Zdo
    {
        get
        {
            if (!view || !view.IsValid())
            {
                return null;
            }
            return view.GetZDO();
        }
    }

    public string Wish => Zdo?.GetString(WishKey, "") ?? string.Empty;

    public int State => Zdo?.GetInt(StateKey, Waiting) ?? Waiting;

    public int LookIndex => Zdo?.GetInt(LookKey, 0) ?? 0;

    /// <summary>
    /// A stored 0 or a missing ZDO both end up as tier 1 after the clamp to 1..9.
    /// </summary>
    public LootTier Tier => (LootTier)Mathf.Clamp(Zdo?.GetInt(TierKey, 0) ?? 1, 1, 9);

    /// <summary>
    /// Epoch time in whole seconds, compared with Guest.Now in OwnerTick. The walk start, by
    /// contrast, is kept in milliseconds.
    /// </summary>
    public long LeaveAt => Zdo?.GetLong(LeaveKey, 0L) ?? 0L;

    public string NameToken => "$" + (Dvergr ? Guest.DvergrNameToken(LookIndex) : (Herbalist ? HerbTrade.NameToken(LookIndex) : Guest.NameToken(LookIndex)));

    public int Purse => Zdo?.GetInt(PurseKey, 0) ?? 0;

    public int PriceSeed => Zdo?.GetInt(SeedKey, 0) ?? 0;

    /// <summary>
    /// Computed from tier and the stored price seed on each access, so every client gets the same
    /// list without it being stored.
    /// </summary>
    public List<string> Favourites => HerbTrade.PickFavourites(Tier, PriceSeed);

    private string WishText => Herbalist ? FavouritesText(prices: false) : Guest.ItemName(Wish);

    public string DisplayName => Localization.instance == null ? NameToken : Localization.instance.Localize(NameToken);

    public bool IsOwner
    {
        get
        {
            if (view)
            {
                return view.IsValid() && view.IsOwner();
            }
            return false;
        }
    }

    /// <summary>
    /// True until the replayed walk reaches the seat. It also reads false when no walk is stored.
    /// </summary>
    public bool Walking
    {
        get
        {
            Vector3 position;
            Vector3 direction;
            return WalkProgress(out position, out direction) < 1f;
        }
    }

    /// <summary>
    /// The seed makes prices the same on every client, and favourites are passed as a flag for
    /// their pricing.
    /// </summary>
    public int PriceOf(string item)
    {
        return HerbTrade.Price(item, PriceSeed, Favourites.Contains(item));
    }

    private string FavouritesText(bool prices)
    {
        return string.Join(", ", from f in Favourites
               select prices ? $"{Guest.ItemName(f)} ({PriceOf(f)})" : Guest.ItemName(f));
    }

    /// <summary>
    /// Rebuilds the walk from the ZDO instead of synced transforms: progress = seconds since start
    /// × WalkSpeed ÷ horizontal path length, clamped to 0..1. For example, 2 s elapsed on a 10 m
    /// path gives 2 × WalkSpeed ÷ 10. It returns 1 with the current transform when no walk is
    /// stored or the path is under 0.1 m.
    /// </summary>
    private float WalkProgress(out Vector3 position, out Vector3 direction)
    {
        ZDO zdo = Zdo;
        position = base.transform.position;
        direction = base.transform.forward;
        long walkStart = zdo?.GetLong(WalkKey, 0L) ?? 0L;
        if (walkStart == 0L)
        {
            return 1f;
        }
        Vector3 from = zdo.GetVec3(FromKey, position);
        Vector3 seat = zdo.GetVec3(SeatKey, position);
        Vector3 path = new Vector3(seat.x - from.x, 0f, seat.z - from.z);
        float length = path.magnitude;
        if (length < 0.1f)
        {
            return 1f;
        }
        direction = path / length;
        // The start is stored in milliseconds, so dividing by 1000 turns it back into seconds
        // before subtracting from Guest.Now.
        float progress = Mathf.Clamp01((float)(Guest.Now - (double)walkStart / 1000.0) * Guest.WalkSpeed / length);
        position = Vector3.Lerp(from, seat, progress);
        return progress;
    }

    /// <summary>
    /// Owner only. It stores the endpoints, the final facing and the start time; this write starts
    /// the walk on all clients. The door list stays local to the owner, which is the only client
    /// that opens doors.
    /// </summary>
    public void Approach(Vector3 from, Vector3 seat, Quaternion facing, List<Door> doors)
    {
        ZDO zdo = Zdo;
        if (zdo != null && view.IsOwner())
        {
            zdo.Set(FromKey, from);
            zdo.Set(SeatKey, seat);
            zdo.Set(FacingKey, facing);
            zdo.Set(WalkKey, (long)(Guest.Now * 1000.0));
            doorsAhead.Clear();
            doorsAhead.AddRange(doors);
        }
    }

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        animator = GetComponentInChildren<Animator>(includeInactive: true);
        // Without a network object the guest stays disabled, registers no RPCs and never runs
        // Update.
        if (!view || view.GetZDO() == null)
        {
            base.enabled = false;
            return;
        }
        view.Register<string>(ServeRpc, RPC_Serve);
        view.Register<bool, int>(ReplyRpc, RPC_Reply);
        view.Register<int, int, string>(SayRpc, RPC_Say);
        view.Register<int>(SongRpc, RPC_Song);
        view.Register(OffendRpc, RPC_Offend);
        view.Register<string, int>(SellRpc, RPC_Sell);
        view.Register<string, int, int, int>(SoldRpc, RPC_Sold);
        born = Time.time;
        arrivedAt = born;
        // The first idle line comes 30 to 50 s after spawning; later gaps are set in Chatter.
        nextChatter = Time.time + UnityEngine.Random.Range(30f, 50f);
        if (animator)
        {
            animator.logWarnings = false;
            // Position comes from WalkProgress, so root motion from the animation must not move
            // the body.
            animator.applyRootMotion = false;
        }
        // A guest not yet greeted stands for its first 4 s. After a reload of a guest that was
        // already greeted, this delay is skipped.
        if (!view.GetZDO().GetBool(GreetedKey))
        {
            standUntil = Time.time + 4f;
        }
    }

    private void OnEnable()
    {
        Instances.Add(this);
    }

    private void OnDisable()
    {
        Instances.Remove(this);
    }

    /// <summary>
    /// Owner only; returns false otherwise. Look indices are clamped into the chosen look table, so
    /// an index out of range picks the first or last look. A dvergr gets only hair and suit, while
    /// the others get a full outfit and, for herbalists, a purse and a price seed.
    /// </summary>
    public bool Setup(string wish, LootTier tier, int look, long leaveAt)
    {
        ZDO zdo = Zdo;
        if (zdo == null || !view.IsOwner())
        {
            return false;
        }
        zdo.Set(WishKey, wish);
        zdo.Set(TierKey, (int)tier);
        zdo.Set(LookKey, look);
        zdo.Set(LeaveKey, leaveAt);
        zdo.Set(StateKey, Waiting);
        if (Dvergr)
        {
            Guest.DvergrLook dvergrLook = Guest.DvergrLooks[Mathf.Clamp(look, 0, Guest.DvergrLooks.Length - 1)];
            Wear(zdo, ZDOVars.s_hairItem, dvergrLook.Hair);
            Wear(zdo, ZDOVars.s_chestItem, dvergrLook.Suit);
        }
        else
        {
            if (Herbalist)
            {
                zdo.Set(PurseKey, HerbTrade.Purse(tier));
                // Starts at 1, so a stored 0 can still mean no seed was set.
                zdo.Set(SeedKey, UnityEngine.Random.Range(1, int.MaxValue));
            }
            Guest.Look[] looks = (Herbalist ? HerbTrade.Looks : Guest.Looks);
            Guest.Look guestLook = looks[Mathf.Clamp(look, 0, looks.Length - 1)];
            zdo.Set(ZDOVars.s_modelIndex, guestLook.Model);
            zdo.Set(ZDOVars.s_hairColor, guestLook.HairColor);
            Wear(zdo, ZDOVars.s_hairItem, guestLook.Hair);
            Wear(zdo, ZDOVars.s_beardItem, guestLook.Beard);
            Wear(zdo, ZDOVars.s_helmetItem, guestLook.Helmet);
            Wear(zdo, ZDOVars.s_chestItem, guestLook.Chest);
            Wear(zdo, ZDOVars.s_legItem, guestLook.Legs);
            Wear(zdo, ZDOVars.s_shoulderItem, guestLook.Cape);
            Wear(zdo, ZDOVars.s_rightItem, guestLook.Hand);
        }
        return true;
    }

    /// <summary>
    /// Writes only items whose prefab exists in ObjectDB; an empty or unknown name leaves the slot
    /// as it was.
    /// </summary>
    private static void Wear(ZDO zdo, int slot, string item)
    {
        if (!string.IsNullOrEmpty(item) && ObjectDB.instance && ObjectDB.instance.GetItemPrefab(item))
        {
            zdo.Set(slot, item.GetStableHashCode());
        }
    }

    /// <summary>
    /// Walking and posing run on every client from shared data. Only the owner runs the state
    /// logic, throttled to twice a second. Notice and Chatter serve the local player only.
    /// </summary>
    private void Update()
    {
        if (!view || !view.IsValid())
        {
            return;
        }
        Walk();
        UpdatePose();
        if (view.IsOwner())
        {
            ownerTimer += Time.deltaTime;
            if (ownerTimer >= 0.5f)
            {
                ownerTimer = 0f;
                OwnerTick();
            }
        }
        Notice();
        Chatter();
    }

    /// <summary>
    /// When progress reaches 1 for the first time after walking, the guest snaps to the stored seat
    /// and facing, and the owner clears WalkKey. Clearing it makes other clients also read progress
    /// 1, and the owner then closes every door it opened.
    /// </summary>
    private void Walk()
    {
        Vector3 position;
        Vector3 direction;
        float progress = WalkProgress(out position, out direction);
        if (progress >= 1f)
        {
            if (wasWalking)
            {
                wasWalking = false;
                ZDO zdo = Zdo;
                base.transform.position = zdo.GetVec3(SeatKey, base.transform.position);
                base.transform.rotation = zdo.GetQuaternion(FacingKey, base.transform.rotation);
                arrivedAt = Time.time;
                // Arrival renews the 4 s standing time, so the guest does not sit down the moment
                // it stops.
                standUntil = Mathf.Max(standUntil, Time.time + 4f);
                if (animator)
                {
                    animator.SetFloat(ForwardSpeed, 0f);
                }
                if (view.IsOwner())
                {
                    zdo.Set(WalkKey, 0L);
                    zdo.SetPosition(base.transform.position);
                    zdo.SetRotation(base.transform.rotation);
                    CloseDoorsBehind(base.transform.position, direction, all: true);
                }
            }
            return;
        }
        wasWalking = true;
        // The walk data is horizontal only, so the height is taken from the ground under each
        // interpolated point.
        position.y = Guest.GroundAt(position);
        base.transform.position = position;
        // Turns at most 360 degrees per second instead of snapping to the walk direction.
        base.transform.rotation = Quaternion.RotateTowards(base.transform.rotation, Quaternion.LookRotation(direction), 360f * Time.deltaTime);
        if (animator)
        {
            animator.SetFloat(ForwardSpeed, Guest.WalkSpeed);
        }
        if (view.IsOwner())
        {
            OpenDoorsAhead(position, direction);
            CloseDoorsBehind(position, direction, all: false);
        }
    }

    /// <summary>
    /// Runs backwards so that RemoveAt does not skip entries. A door fires once it is within
    /// DoorReach horizontally and not behind the guest (dot product ≥ 0). It is removed from the
    /// list whether or not it was used.
    /// </summary>
    private void OpenDoorsAhead(Vector3 position, Vector3 direction)
    {
        for (int i = doorsAhead.Count - 1; i >= 0; i--)
        {
            Door door = doorsAhead[i];
            if (!door || !door.m_nview || !door.m_nview.IsValid())
            {
                doorsAhead.RemoveAt(i);
                continue;
            }
            Vector3 toDoor = door.transform.position - position;
            toDoor.y = 0f;
            if (!(toDoor.magnitude > Guest.DoorReach) && !(Vector3.Dot(toDoor, direction) < 0f))
            {
                doorsAhead.RemoveAt(i);
                // Only a door in state 0 is used and recorded. A door already in another state is
                // left alone, so it is not closed later either.
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                {
                    // The bool sent with UseDoor depends on whether the guest comes at the door
                    // from its front or its back.
                    door.m_nview.InvokeRPC("UseDoor", Vector3.Dot(door.transform.forward, -toDoor.normalized) < 0f);
                    doorsOpened.Add(door);
                    // The door line plays at most once for each guest instance.
                    if (!saidDoor)
                    {
                        saidDoor = true;
                        Broadcast(SayDoor, UnityEngine.Random.Range(0, 1000), string.Empty);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A door counts as behind once its projection on the walk direction is at or below -DoorReach;
    /// all = true closes every recorded door. Doors that are no longer in state 0 are used again to
    /// close them.
    /// </summary>
    private void CloseDoorsBehind(Vector3 position, Vector3 direction, bool all)
    {
        for (int i = doorsOpened.Count - 1; i >= 0; i--)
        {
            Door door = doorsOpened[i];
            if (!door || !door.m_nview || !door.m_nview.IsValid())
            {
                doorsOpened.RemoveAt(i);
                continue;
            }
            Vector3 toDoor = door.transform.position - position;
            toDoor.y = 0f;
            if (all || !(Vector3.Dot(toDoor, direction) > -Guest.DoorReach))
            {
                doorsOpened.RemoveAt(i);
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
                {
                    door.m_nview.InvokeRPC("UseDoor", true);
                }
            }
        }
    }

    /// <summary>
    /// Shown once per guest on each client, when the local player first comes within NoticeRange of
    /// a guest that is waiting and not walking.
    /// </summary>
    private void Notice()
    {
        if (noticed || State != Waiting || wasWalking)
        {
            return;
        }
        Player localPlayer = Player.m_localPlayer;
        if (!localPlayer || localPlayer.IsSleeping() || Vector3.Distance(localPlayer.transform.position, base.transform.position) > Guest.NoticeRange)
        {
            return;
        }
        noticed = true;
        localPlayer.Message(MessageHud.MessageType.Center, (!Dvergr) ? (Herbalist ? "$km_guest_herbalist_arrived" : "$km_guest_arrived") : "$km_guest_dvergr_arrived");
    }

    /// <summary>
    /// A dvergr never sits. Others sit only while waiting, not walking and past standUntil. The
    /// posed flag forces the first frame to push the pose, and EmoteStop fires only when the guest
    /// stands up from sitting.
    /// </summary>
    private void UpdatePose()
    {
        bool shouldSit = State == Waiting && !wasWalking && !Dvergr && Time.time >= standUntil;
        if (!animator)
        {
            sitting = shouldSit;
            return;
        }
        animator.SetBool(OnGround, true);
        if (!posed || shouldSit != sitting)
        {
            bool wasSitting = posed && sitting;
            posed = true;
            sitting = shouldSit;
            animator.SetBool(EmoteSit, shouldSit);
            if (shouldSit)
            {
                animator.ResetTrigger(EmoteStop);
            }
            else if (wasSitting)
            {
                animator.SetTrigger(EmoteStop);
            }
        }
        if (pendingEmote != null && Time.time >= emoteAt)
        {
            // Clearing EmoteStop first keeps a pending stop from cutting short the new emote.
            animator.ResetTrigger(EmoteStop);
            animator.SetTrigger("emote_" + pendingEmote);
            pendingEmote = null;
        }
    }

    /// <summary>
    /// Owner logic. A guest that is not waiting vanishes after the delay for its state. A waiting
    /// guest first checks its leave time, then mirrors its walk position into the ZDO, and finally
    /// greets once.
    /// </summary>
    private void OwnerTick()
    {
        ZDO zdo = Zdo;
        if (zdo == null)
        {
            return;
        }
        int state = State;
        if (state != Waiting)
        {
            // Set only once, so the countdown is not restarted; RPC_Offend may already have set
            // it.
            if (goneAt < 0f)
            {
                goneAt = Time.time + ((state == Served) ? ThanksTime : ((state == Leaving) ? FarewellTime : OffendedTime));
            }
            if (Time.time >= goneAt)
            {
                Vanish();
            }
            return;
        }
        // For example, LeaveAt 1000 with Now 1030 is 30 s late, so the guest switches to Leaving
        // and says goodbye. With Now 1150 it is 150 s late, past the 120 s limit, so it vanishes
        // at once with no farewell.
        double secondsLate = Guest.Now - (double)LeaveAt;
        if (secondsLate > 120.0)
        {
            Vanish();
        }
        else if (secondsLate >= 0.0)
        {
            zdo.Set(StateKey, Leaving);
            Broadcast(SayLeave, UnityEngine.Random.Range(0, 1000), string.Empty);
        }
        else if (wasWalking)
        {
            // Keeps the stored position up to date during the walk, so the ZDO sits near the guest
            // while it moves.
            zdo.SetPosition(base.transform.position);
        }
        else if (!zdo.GetBool(GreetedKey) && Time.time - arrivedAt >= 1.5f)
        {
            zdo.Set(GreetedKey, true);
            Broadcast(SayArrive, UnityEngine.Random.Range(0, 1000), string.Empty);
        }
    }

    /// <summary>
    /// The timer moves forward even when the line is suppressed. Dvergr speak every 15 to 25 s
    /// within 14 m, others every 50 to 90 s within 9 m. No line is said while this guest's chat
    /// dialog is open.
    /// </summary>
    private void Chatter()
    {
        if (Time.time < nextChatter)
        {
            return;
        }
        nextChatter = Time.time + (Dvergr ? UnityEngine.Random.Range(15f, 25f) : UnityEngine.Random.Range(50f, 90f));
        Player localPlayer = Player.m_localPlayer;
        if (State == Waiting && !wasWalking && localPlayer && !(Vector3.Distance(localPlayer.transform.position, base.transform.position) > ((!Dvergr) ? 9f : 14f)) && (!Chat.instance || !Chat.instance.IsDialogVisible(base.gameObject)))
        {
            Say("idle", UnityEngine.Random.Range(0, 1000), WishText, 7f);
        }
    }

    /// <summary>
    /// Rescans at most every 0.4 s for the closest player within 7 m and caches the eye point, or
    /// null when no player is near.
    /// </summary>
    public Vector3? LookTarget
    {
        get
        {
            if (Time.time >= nextLook)
            {
                nextLook = Time.time + 0.4f;
                Player closestPlayer = Player.GetClosestPlayer(base.transform.position, 7f);
                lookAt = (closestPlayer ? new Vector3?(closestPlayer.GetEyePoint()) : ((Vector3?)null));
            }
            return lookAt;
        }
    }

    /// <summary>
    /// Null text is sent as empty so the string parameter of the RPC always has a value.
    /// </summary>
    private void Broadcast(int kind, int variant, string what)
    {
        if (view && view.IsValid())
        {
            view.InvokeRPC(ZNetView.Everybody, SayRpc, kind, variant, what ?? string.Empty);
        }
    }

    /// <summary>
    /// A pool with a dvergr_ or herb_ prefix wins when it exists for that kind of guest. The
    /// variant picks an entry as |variant| mod count; for example, 1234 with 5 lines gives entry 4.
    /// Returns empty when the pool has no lines or localization is not ready.
    /// </summary>
    public string Line(string pool, int variant, params string[] inserts)
    {
        if (Dvergr && Guest.Lines.ContainsKey("dvergr_" + pool))
        {
            pool = "dvergr_" + pool;
        }
        else if (Herbalist && Guest.Lines.ContainsKey("herb_" + pool))
        {
            pool = "herb_" + pool;
        }
        int count = ((Guest.Lines.TryGetValue(pool, out var lines)) ? lines.Length : 0);
        if (count == 0 || Localization.instance == null)
        {
            return string.Empty;
        }
        return Localization.instance.Localize("$" + Guest.LineToken(pool, Mathf.Abs(variant) % count), inserts.Select((string i) => i ?? string.Empty).ToArray());
    }

    private void Say(string pool, int variant, string insert, float seconds)
    {
        Bubble(Line(pool, variant, insert), seconds);
    }

    private void Bubble(string text, float seconds)
    {
        // Recorded even when the text is empty or no chat UI exists to show it.
        LastSaid = text;
        if (!string.IsNullOrEmpty(text) && Chat.instance && Hud.instance)
        {
            // The bubble sits 1.5 m up while sitting, 1.75 m for a dvergr and 2.15 m otherwise.
            Chat.instance.SetNpcText(base.gameObject, Vector3.up * (sitting ? 1.5f : (Dvergr ? 1.75f : 2.15f)), 20f, seconds, NameToken, text, large: false);
            if (Dvergr)
            {
                Guest.DvergrTalk?.Create(base.transform.position + Vector3.up * 1.2f, Quaternion.identity);
            }
        }
    }

    private void Emote(string emote, float delay = 0f)
    {
        pendingEmote = emote;
        emoteAt = Time.time + delay;
    }

    /// <summary>
    /// Runs on every client. Most kinds first stop the running coroutine, so a reaction cuts off
    /// the intro or monologue; the door line does not.
    /// </summary>
    private void RPC_Say(long sender, int kind, int variant, string what)
    {
        switch (kind)
        {
        case SayArrive:
            standUntil = Mathf.Max(standUntil, Time.time + 2.5f);
            Emote("wave");
            StopAllCoroutines();
            StartCoroutine(Introduce(variant));
            break;
        case SayThanks:
            if (Dvergr)
            {
                StopAllCoroutines();
                // For a dvergr, the text carries a gift token that picks a matching line. Without
                // one, a line from the gift pool is used.
                Bubble((Localization.instance != null && !string.IsNullOrEmpty(what)) ? Localization.instance.Localize("$" + Guest.DvergrGiftToken(what)) : Line("gift", variant, string.Empty), 9f);
                break;
            }
            if (Herbalist)
            {
                StopAllCoroutines();
                Emote("bow", 0.5f);
                Say("gift", variant, string.Empty, 9f);
                break;
            }
            {
                StopAllCoroutines();
                Emote("bow", 0.5f);
                // The variant packs the reward as reward × 1000 plus a 0..999 pick (see Thank).
                // For example, reward 2 with pick 321 sends 2321, and 2321 / 1000 = 2 gets the
                // reward back. For these guests, the text names a status effect that is shown in
                // the line and is also the song passed to GuestSong.
                GuestReward guestReward = (GuestReward)Mathf.Clamp(variant / 1000, 0, 2);
                StatusEffect statusEffect = ((ObjectDB.instance && !string.IsNullOrEmpty(what)) ? ObjectDB.instance.GetStatusEffect(what.GetStableHashCode()) : null);
                Say((guestReward != GuestReward.Song) ? ((guestReward == GuestReward.Scroll) ? "scroll" : "gift") : "song", variant, (statusEffect && Localization.instance != null) ? Localization.instance.Localize(statusEffect.m_name) : string.Empty, 10f);
                if (guestReward == GuestReward.Song)
                {
                    // The look index is clamped into Guest.Looks before its model is read for the
                    // song.
                    GuestSong.Play(base.gameObject, what, Guest.Looks[Mathf.Clamp(LookIndex, 0, Guest.Looks.Length - 1)].Model);
                }
                break;
            }
        case SayLeave:
            StopAllCoroutines();
            Emote("shrug", 0.5f);
            Say("leave", variant, Guest.ItemName(Wish), 6.5f);
            break;
        case SayOuch:
            StopAllCoroutines();
            GuestSong.Stop(base.gameObject);
            Say("ouch", variant, string.Empty, 3f);
            break;
        case SayDoor:
            Say("door", variant, string.Empty, 4f);
            break;
        }
    }

    /// <summary>
    /// Says the arrival line, then 6 s later the wish, but only if the guest is still waiting.
    /// Using variant / 7 picks a wish line apart from the arrival choice.
    /// </summary>
    private IEnumerator Introduce(int variant)
    {
        Say("arrive", variant, string.Empty, 6f);
        yield return new WaitForSeconds(6f);
        if (State == Waiting)
        {
            Say("wish", variant / 7, WishText, Dvergr ? 9f : 12f);
            if (Dvergr)
            {
                // 5 to 8 idle lines, for example variant 10 gives 5 + 2 = 7. The first gap of 9 s
                // matches the 9 s wish bubble, and variant + i × 7 moves through the pool. The
                // loop stops as soon as the state leaves Waiting.
                int count = DvergrMonologue + Mathf.Abs(variant) % 4;
                for (int i = 0; i < count; i++)
                {
                    yield return new WaitForSeconds((i == 0) ? 9f : 7f);
                    if (State != Waiting)
                    {
                        yield break;
                    }
                    Say("idle", variant + i * 7, Guest.ItemName(Wish), 6.5f);
                }
                // Pushes the next chatter line out, so it does not follow straight after the
                // monologue.
                nextChatter = Time.time + UnityEngine.Random.Range(15f, 25f);
            }
        }
    }

    /// <summary>
    /// The variant is reduced to 0..999 so it fits in the lower three digits that RPC_Say separates
    /// from the reward.
    /// </summary>
    public void Thank(GuestReward reward, int variant, string song)
    {
        Broadcast(SayThanks, (int)reward * 1000 + Mathf.Abs(variant) % 1000, song);
    }

    /// <summary>
    /// Sent to every client; each applies the song only to its own local player if that player is
    /// within SongRange.
    /// </summary>
    public void Sing(int song)
    {
        if (view && view.IsValid())
        {
            view.InvokeRPC(ZNetView.Everybody, SongRpc, song);
        }
    }

    private void RPC_Song(long sender, int song)
    {
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer && !(Vector3.Distance(localPlayer.transform.position, base.transform.position) > Guest.SongRange))
        {
            Guest.ApplySong(localPlayer, song);
        }
    }

    public string GetHoverText()
    {
        string text = NameToken;
        // Talk/shop and give/sell hints appear only while the guest is waiting.
        if (State == Waiting)
        {
            text += (Herbalist ? "\n[<color=yellow><b>$KEY_Use</b></color>] $km_guest_shop\n[<color=yellow><b>1-8</b></color>] $km_guest_sell" : "\n[<color=yellow><b>$KEY_Use</b></color>] $km_guest_talk\n[<color=yellow><b>1-8</b></color>] $km_guest_give");
        }
        return Localization.instance.Localize(text);
    }

    public string GetHoverName()
    {
        return DisplayName;
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    /// <summary>
    /// Only the local player's press counts; a held press is refused. A waiting herbalist opens its
    /// Trader component. A waiting guest repeats its wish, with two hints from Guest.HowTo ("?"
    /// when unknown). A served guest says it is full. Leaving or offended guests do nothing, but
    /// the call still reports it was handled.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer)
        {
            return false;
        }
        if (State == Waiting && Herbalist)
        {
            Trader trader = GetComponent<Trader>();
            if (trader)
            {
                trader.Interact(user, hold, alt);
            }
            else
            {
                Jotunn.Logger.LogError("Kräuterhändlerin: Händler-Komponente fehlt");
            }
        }
        else if (State == Waiting)
        {
            (string, string)? howTo = Guest.HowTo(Wish, Player.m_localPlayer);
            string pool = "again";
            int variant = UnityEngine.Random.Range(0, 1000);
            string[] inserts = new string[3]
            {
                Guest.ItemName(Wish),
                (howTo.HasValue ? howTo.GetValueOrDefault().Item1 : null) ?? "?",
                (howTo.HasValue ? howTo.GetValueOrDefault().Item2 : null) ?? "?"
            };
            Bubble(Line(pool, variant, inserts), 11f);
        }
        else if (State == Served)
        {
            Say("full", UnityEngine.Random.Range(0, 1000), string.Empty, 5f);
        }
        return true;
    }

    /// <summary>
    /// Herbalists go through Offer. Other guests take only consumables from the local player and
    /// compare the item's prefab name to the wish. A match is sent to the owner as ServeRpc, which
    /// checks the state again there.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (Herbalist)
        {
            return Offer(user, item);
        }
        if (user != Player.m_localPlayer || item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        if (State != Waiting)
        {
            Say("full", UnityEngine.Random.Range(0, 1000), string.Empty, 5f);
            return true;
        }
        string wish = Wish;
        GameObject dropPrefab = item.m_dropPrefab;
        string itemName = (dropPrefab ? dropPrefab.name : string.Empty);
        // An empty wish refuses any item.
        if (wish.Length == 0 || itemName != wish)
        {
            Say("wrong", UnityEngine.Random.Range(0, 1000), Guest.ItemName(wish), 7f);
            return true;
        }
        view.InvokeRPC(ServeRpc, itemName);
        return true;
    }

    /// <summary>
    /// The owner checks again because the state may have changed since the client looked, for
    /// example after another player served first. The reply goes only to the sender and carries a
    /// random seed that is at least 1.
    /// </summary>
    private void RPC_Serve(long sender, string offered)
    {
        if (view.IsOwner())
        {
            bool accepted = State == Waiting && !string.IsNullOrEmpty(offered) && offered == Wish;
            if (accepted)
            {
                Zdo.Set(StateKey, Served);
            }
            view.InvokeRPC(sender, ReplyRpc, accepted, UnityEngine.Random.Range(1, int.MaxValue));
        }
    }

    /// <summary>
    /// On the serving client, a refusal plays the full line; acceptance hands reward handling to
    /// Guest.Serve.
    /// </summary>
    private void RPC_Reply(long sender, bool accepted, int seed)
    {
        Player localPlayer = Player.m_localPlayer;
        if (localPlayer)
        {
            if (!accepted)
            {
                Say("full", seed, string.Empty, 5f);
            }
            else
            {
                Guest.Serve(localPlayer, this, seed);
            }
        }
    }

    /// <summary>
    /// Items the herbalist does not buy are refused silently unless they are materials or
    /// consumables, which get the wrong-item line instead. The whole stack is offered, counted as
    /// at least 1.
    /// </summary>
    private bool Offer(Humanoid user, ItemDrop.ItemData item)
    {
        string itemName = ((item?.m_dropPrefab) ? item.m_dropPrefab.name : null);
        ItemDrop.ItemData.ItemType? itemType = item?.m_shared?.m_itemType;
        if (user != Player.m_localPlayer || itemName == null)
        {
            return false;
        }
        bool buys = HerbTrade.Buys(itemName);
        if (!buys && itemType != ItemDrop.ItemData.ItemType.Material && itemType != ItemDrop.ItemData.ItemType.Consumable)
        {
            return false;
        }
        if (State != Waiting)
        {
            Say("full", UnityEngine.Random.Range(0, 1000), string.Empty, 5f);
            return true;
        }
        if (!buys)
        {
            Say("wrong", UnityEngine.Random.Range(0, 1000), Guest.ItemName(itemName), 6f);
            return true;
        }
        view.InvokeRPC(SellRpc, itemName, Mathf.Max(1, item.m_stack));
        return true;
    }

    /// <summary>
    /// Owner only. It buys as many as the purse covers: with price 12, purse 50 and count 10,
    /// bought is min(10, 50 / 12) = 4 and the purse drops to 2. A price of 0, or a state other than
    /// Waiting, buys nothing. A reply always goes back to the seller.
    /// </summary>
    private void RPC_Sell(long sender, string item, int count)
    {
        if (!view.IsOwner())
        {
            return;
        }
        int price = ((State == Waiting) ? PriceOf(item) : 0);
        int purse = Purse;
        int bought = ((price > 0) ? Mathf.Min(count, purse / price) : 0);
        int gifts = 0;
        if (bought > 0)
        {
            purse -= bought * price;
            Zdo.Set(PurseKey, purse);
            // PaidKey adds up everything spent over this guest's life, so GiftsBetween can count
            // the gift thresholds that were crossed by this sale.
            int paid = Zdo.GetInt(PaidKey);
            gifts = HerbTrade.GiftsBetween(paid, paid + bought * price);
            Zdo.Set(PaidKey, paid + bought * price);
        }
        view.InvokeRPC(sender, SoldRpc, item, bought, price, gifts);
        // The guest leaves satisfied only when the purse reaches 0 exactly; any coins left over
        // keep it waiting.
        if (bought > 0 && purse <= 0)
        {
            Zdo.Set(StateKey, Served);
            Broadcast(SayThanks, UnityEngine.Random.Range(0, 1000), string.Empty);
        }
    }

    /// <summary>
    /// Runs on the seller's client. If nothing was bought, a price above 0 means the purse was
    /// short and the broke line shows the purse; otherwise it plays the full line. Coins are paid
    /// for the items actually taken from the inventory.
    /// </summary>
    private void RPC_Sold(long sender, string item, int take, int price, int gifts)
    {
        Player localPlayer = Player.m_localPlayer;
        if (!localPlayer)
        {
            return;
        }
        if (take <= 0)
        {
            if (price > 0)
            {
                Bubble(Line("broke", UnityEngine.Random.Range(0, 1000), Purse.ToString()), 6f);
            }
            else
            {
                Say("full", UnityEngine.Random.Range(0, 1000), string.Empty, 5f);
            }
            return;
        }
        int taken = HerbTrade.Take(localPlayer, item, take);
        if (taken > 0)
        {
            Patches.GiveReward(localPlayer, "Coins", taken * price);
        }
        List<string> giftTexts = new List<string>();
        // Gifts are rolled here on the seller's client with a new random seed, so other clients
        // never see the same rolls.
        System.Random rng = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
        for (int i = 0; i < gifts; i++)
        {
            (string gift, int amount) = HerbTrade.RollGift(localPlayer, Tier, rng);
            Patches.GiveReward(localPlayer, gift, amount);
            giftTexts.Add($"{amount}× {Guest.ItemName(gift)}");
        }
        LastGifts = giftTexts;
        string text = Line("sold", UnityEngine.Random.Range(0, 1000), $"{taken}× {Guest.ItemName(item)}", (taken * price).ToString());
        if (giftTexts.Count > 0)
        {
            text = text + " " + Line("extra", UnityEngine.Random.Range(0, 1000), string.Join(", ", giftTexts));
        }
        Bubble(text, (giftTexts.Count > 0) ? 10f : 7f);
    }

    /// <summary>
    /// Any hit sends the offend RPC to the owner.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (view && view.IsValid())
        {
            view.InvokeRPC(OffendRpc);
        }
    }

    /// <summary>
    /// None means no damage type applies to this object.
    /// </summary>
    public DestructibleType GetDestructibleType()
    {
        return DestructibleType.None;
    }

    /// <summary>
    /// Reacts only the first time. Setting goneAt here keeps OwnerTick from setting a different
    /// delay on its next tick.
    /// </summary>
    private void RPC_Offend(long sender)
    {
        if (view.IsOwner() && State != Offended)
        {
            Zdo.Set(StateKey, Offended);
            goneAt = Time.time + OffendedTime;
            Broadcast(SayOuch, UnityEngine.Random.Range(0, 1000), string.Empty);
        }
    }

    /// <summary>
    /// Only the owner may remove the guest; other clients get false.
    /// </summary>
    public bool Dismiss()
    {
        if (!IsOwner)
        {
            return false;
        }
        Vanish();
        return true;
    }

    /// <summary>
    /// Shows the puff effect and clears the chat bubble before destroying the network object.
    /// Destroying the object disables the component, which removes it from Instances.
    /// </summary>
    private void Vanish()
    {
        Guest.Puff?.Create(base.transform.position, base.transform.rotation);
        if (Chat.instance)
        {
            Chat.instance.ClearNpcText(base.gameObject);
        }
        view.Destroy();
    }
}
