using DvergrWorkers.Beds;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers
{
    // What a worker does when the tasks run out: it walks to its bed and sleeps there.
    internal sealed class WorkerSleep
    {
        // On the worker's ZDO, so the owner and every client read the same state.
        public const string AsleepKey = "DW_Asleep";

        /// <summary>
        /// Distance from the worker to the bed's nearest edge at which walking stops and sleep
        /// begins.
        /// </summary>
        const float ArriveDistance = 1.5f;

        // Retry, else a worker whose bed is out of reach stands
        // where it is until morning and reports "Sleeping" the whole time.
        const float WalkTimePerAttempt = 30f;
        const float RetryDelay = 60f;
        const int MaxRetries = 5;

        /// <summary>
        /// Applied to the model child, not the character, so the character's own rotation keeps
        /// facing along the bed.
        /// </summary>
        static readonly Quaternion LyingTilt = Quaternion.Euler(-90f, 0f, 0f);

        /// <summary>
        /// Metres the worker is moved sideways off the bed on waking.
        /// </summary>
        const float WakeStepOut = 1.4f;

        readonly ZNetView _nview;
        readonly Character _character;
        readonly MonsterAI _ai;
        readonly Rigidbody _body;
        readonly Collider _collider;
        readonly Transform _model;
        /// <summary>
        /// Captured only when the animator sits on a child; with it on the root, _model stays null
        /// and no lying pose is shown.
        /// </summary>
        readonly Vector3 _modelRestPosition;

        /// <summary>
        /// Set after MaxRetries failed walks; cleared only by WakeUp, so the worker stops trying
        /// for the rest of that night.
        /// </summary>
        bool _gaveUp;
        int _failedAttempts;
        float _retryAt;

        // How long it has been trying to get there.
        float _walkTime;
        bool _modelLying;
        bool _holding;
        readonly Humanoid _humanoid;

        Vector3 _holdPosition;
        Quaternion _holdRotation;

        readonly System.Collections.Generic.List<Collider> _ignored =
            new System.Collections.Generic.List<Collider>();

        // Stowed in place, not dropped: the gear goes back on at dawn.
        readonly System.Collections.Generic.List<ItemDrop.ItemData> _putAway =
            new System.Collections.Generic.List<ItemDrop.ItemData>();

        public WorkerSleep(ZNetView nview, Character character, MonsterAI ai, WorkerNavigator navigator)
        {
            _nview = nview;
            _character = character;
            _ai = ai;
            _humanoid = character as Humanoid;
            _body = character.GetComponent<Rigidbody>();
            _collider = character.GetComponent<Collider>();

            var animator = character.GetComponentInChildren<Animator>();
            _model = animator != null ? animator.transform : null;
            if (_model != null && _model != character.transform)
                _modelRestPosition = _model.localPosition;
            else
                _model = null;
        }

        public bool IsAsleep
        {
            get { return _nview.IsValid() && _nview.GetZDO().GetBool(AsleepKey, false); }
        }

        // Anchors to the loaded bed itself; if it is gone, the worker wakes up.
        public bool Rest(float dt, string bedId, out string status)
        {
            status = "Sleeping";
            var bed = WorkerBed.FindLoaded(bedId);
            if (bed == null || !bed.TryGetSleepSpot(out var bedPosition, out var axis, out var halfLength))
            {
                // Vector3.zero tells WakeUp not to step the worker off a bed that no longer
                // exists.
                WakeUp(Vector3.zero);
                return false;
            }

            // Sleeps along the mattress, toward the head.
            Vector3 spot = bedPosition + axis * 0.7f;

            if (IsAsleep)
            {
                Hold(bed, spot, axis);
                return true;
            }
            // During a retry wait or after giving up, the status still reads "Sleeping" though the
            // worker is not in bed.
            if (_gaveUp || Time.time < _retryAt) return false;

            status = "Heading to bed";
            _walkTime += dt;
            // With 30 seconds per attempt, a 60-second wait and 5 retries, the worker gives up
            // after six failed walks, about 8.5 minutes in all.
            if (_walkTime > WalkTimePerAttempt)
            {
                _walkTime = 0f;
                if (++_failedAttempts > MaxRetries)
                {
                    _gaveUp = true;
                    DvergrWorkersPlugin.Log.LogWarning("Dvergr could not reach its bed; resting where it is tonight");
                }
                else
                    _retryAt = Time.time + RetryDelay;
                _ai.StopMoving();
                return false;
            }

            var edge = bed.NearestEdge(_character.transform.position, out var toEdge);
            if (edge > ArriveDistance)
            {
                _ai.MoveTo(dt, toEdge, 0.3f, false);
                return true;
            }

            _ai.StopMoving();

            // Written before the gear is stowed and the colliders ignored, so clients see the
            // worker asleep on the same frame the owner pins it.
            _nview.GetZDO().Set(AsleepKey, true);

            PutWeaponsAway();

            // The bed's colliders are ignored while the worker lies in it.
            var colliders = bed.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                var bedCollider = colliders[i];
                // Nothing is recorded when the worker has no collider, so ReleaseColliders has
                // nothing to undo.
                if (_collider != null)
                {
                    Physics.IgnoreCollision(_collider, bedCollider, true);
                    _ignored.Add(bedCollider);
                }
            }

            Hold(bed, spot, axis);
            return true;
        }

        // Steps off away from the bed when a bed position is given.
        public void WakeUp(Vector3 bedPosition)
        {
            // The retry counters are reset even if the worker never fell asleep, so the next night
            // starts with fresh attempts.
            _walkTime = 0f;
            _gaveUp = false;
            _failedAttempts = 0;
            _retryAt = 0f;

            if (!IsAsleep)
            {
                // Still run while awake, since a worker that was never marked asleep may hold
                // ignored colliders from an earlier state.
                ReleaseColliders();
                return;
            }

            _nview.GetZDO().Set(AsleepKey, false);
            _holding = false;

            TakeWeaponsBack();

            ReleaseColliders();
            if (_body != null) _body.useGravity = true;

            if (bedPosition != Vector3.zero)
            {
                Vector3 outward = Vector3.ProjectOnPlane(
                    _character.transform.position - bedPosition, Vector3.up);
                // A worker standing almost over the bed centre has no clear outward direction, so
                // it steps to its right instead.
                outward = outward.sqrMagnitude > 0.01f ? outward.normalized : _character.transform.right;
                // Up a touch, so a bed set against a wall can't push the worker into it.
                _character.transform.position += outward * WakeStepOut + Vector3.up * 0.3f;
            }
        }

        void PutWeaponsAway()
        {
            if (_humanoid == null) return;
            foreach (var held in new[] { _humanoid.m_rightItem, _humanoid.m_leftItem, _humanoid.m_utilityItem })
                if (held != null && WorkerEquipment.IsHeldWeapon(_humanoid, held)) _putAway.Add(held);
            // Collected first and unequipped after, so unequipping does not change the slots while
            // they are still being read.
            foreach (var item in _putAway) _humanoid.UnequipItem(item, false);
        }

        void TakeWeaponsBack()
        {
            if (_humanoid == null) return;
            // Only gear still in the inventory is put back on; anything lost during the night is
            // dropped from the list.
            foreach (var item in _putAway)
                if (_humanoid.GetInventory().ContainsItem(item))
                {
                    // Don't hand back a tool that is worn through and breaks again on the first swing.
                    if (item.m_shared.m_useDurability && item.m_durability <= 0f)
                        item.m_durability = item.GetMaxDurability();
                    _humanoid.EquipItem(item, false);
                }
            _putAway.Clear();
        }

        void ReleaseColliders()
        {
            foreach (var col in _ignored)
                if (col != null && _collider != null)
                    Physics.IgnoreCollision(_collider, col, false);
            _ignored.Clear();
        }

        void Hold(WorkerBed bed, Vector3 feet, Vector3 axis)
        {
            // Lifted 0.1 m so the pinned body rests on top of the mattress, not inside it.
            _holdPosition = feet + Vector3.up * 0.1f;
            _holdRotation = Quaternion.LookRotation(axis, Vector3.up);
            _holding = true;
            Pin();

            // A worker found already asleep has not put its gear away yet.
            if (_putAway.Count == 0) PutWeaponsAway();

            _character.SetLookDir(axis, 0f);

            if (_body != null)
            {
                _body.useGravity = false;
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
        }

        void Pin()
        {
            // transform first: the render reads this.
            _character.transform.position = _holdPosition;
            _character.transform.rotation = _holdRotation;
            if (_body != null)
            {
                // The rigidbody is set as well, or the physics step would move the transform back
                // to where the body was.
                _body.position = _holdPosition;
                _body.rotation = _holdRotation;
            }
        }

        public void ApplyPose()
        {
            bool asleep = IsAsleep;
            // Only the owner pins the position; other clients take it from the synced state and
            // only tilt the model.
            if (asleep && _holding && _nview.IsOwner()) Pin();

            if (_model == null) return;
            if (asleep)
            {
                _model.localRotation = LyingTilt;
                _model.localPosition = _modelRestPosition;
                _modelLying = true;
            }
            else if (_modelLying)
            {
                _model.localRotation = Quaternion.identity;
                _model.localPosition = _modelRestPosition;
                _modelLying = false;
            }
        }
    }
}
