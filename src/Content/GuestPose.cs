/*
 * Drives a guest model's gaze through Animator IK and holds its shoulder bones at a fixed sideways
 * offset. Awake caches the animator, the parent GuestVisitor and VisEquipment, and both shoulder
 * bones. OnAnimatorIK eases the gaze toward the visitor's LookTarget on each IK pass. LateUpdate
 * rewrites the shoulder positions after animation has run.
 */
using UnityEngine;

namespace Elvatec.Content;

internal sealed class GuestPose : MonoBehaviour
{
    private Animator animator;
    private GuestVisitor guest;
    private VisEquipment vis;
    private Transform leftShoulder;
    private Transform rightShoulder;
    private Vector3 lookPosition;
    private float lookWeight;

    private void Awake()
    {
        animator = GetComponent<Animator>();
        guest = GetComponentInParent<GuestVisitor>();
        vis = GetComponentInParent<VisEquipment>();
        // Both bone names must be set, otherwise the shoulders stay null and LateUpdate returns at
        // once.
        if (!string.IsNullOrEmpty(Guest.LeftShoulder) && !string.IsNullOrEmpty(Guest.RightShoulder))
        {
            leftShoulder = Utils.FindChild(transform, Guest.LeftShoulder);
            rightShoulder = Utils.FindChild(transform, Guest.RightShoulder);
        }

        // The first gaze point is three units ahead and one up, so the first blends start in front
        // of the face rather than at the world origin.
        lookPosition = transform.position + transform.forward * 3f + Vector3.up;
    }

    /// <summary>
    /// Implementing this callback stops the Animator from applying root motion to the transform by
    /// itself.
    /// </summary>
    private void OnAnimatorMove()
    {
    }

    private void OnAnimatorIK(int layerIndex)
    {
        if (!animator || !guest)
        {
            return;
        }

        if (guest.LookTarget is Vector3 target)
        {
            lookPosition = Vector3.Lerp(lookPosition, target, 0.1f);
        }

        // Weight moves at one unit per second, so fading in to 0.7 takes 0.7 seconds and fading
        // out takes as long. Position keeps its last target while it fades.
        lookWeight = Mathf.MoveTowards(lookWeight, guest.LookTarget is null ? 0f : 0.7f, Time.deltaTime);
        animator.SetLookAtPosition(lookPosition);
        animator.SetLookAtWeight(lookWeight, 0.15f, 1f, 0f, 0.5f);
    }

    private void LateUpdate()
    {
        if (!leftShoulder || !rightShoulder || !vis)
        {
            return;
        }

        // Model index 1 picks the female offset and any other index the male one. The left bone
        // gets the negated value, so both sit symmetrically about the x axis.
        float offset = vis.GetModelIndex() == 1 ? Guest.FemaleShoulder : Guest.MaleShoulder;
        Vector3 left = leftShoulder.localPosition;
        left.x = -offset;
        leftShoulder.localPosition = left;
        Vector3 right = rightShoulder.localPosition;
        right.x = offset;
        rightShoulder.localPosition = right;
    }

    /// <summary>
    /// These methods give animation events of these names a receiver on this object.
    /// </summary>
    public void FootStep(AnimationEvent e)
    {
    }

    public void Stop(AnimationEvent e)
    {
    }

    public void Speed(float speedScale)
    {
    }

    public void FreezeFrame(float delay)
    {
    }

    public void Chain()
    {
    }

    public void ResetChain()
    {
    }

    public void Hit()
    {
    }

    public void OnAttackTrigger()
    {
    }

    public void Jump()
    {
    }

    public void Land()
    {
    }

    public void TakeOff()
    {
    }

    public void DodgeMortal()
    {
    }

    public void TrailOn()
    {
    }

    public void TrailOff()
    {
    }

    public void GPower()
    {
    }

    public void Die()
    {
    }
}
