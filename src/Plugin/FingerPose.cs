using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore;
using ForgeVisual;
using ForgeSkin.Format;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using UnityEngine;

namespace ForgeSkin.Plugin {
    // fingers.<side>: fifteen Euler rows per hand, turned on the fingers of the body that holds
    // a skinned item.
    internal static partial class FingerPose {
        private const float FadePerSecond = 6f;

        /// <summary>
        /// Keyed by the item's native pointer. A later Set for the same item replaces the entry,
        /// and its log line is written again.
        /// </summary>
        private static readonly Dictionary<IntPtr, Worn> ByItem = new Dictionary<IntPtr, Worn>();
        private static bool _hooked;
        private static IntPtr _item;
        private static float _weight;

        // One worn item: its turns, the item when it is third-person, and the body that holds it.
        private sealed class Worn {
            public Quaternion[] Left, Right;
            public readonly Fingers Body = new Fingers();
            public ItemEquippable Third;
            public Transform ThirdTransform;
            public bool Said;
            public string Label = "";
        }

        private static readonly Fingers Arms = new Fingers();

        // label names the item in the log when its turns do not fit.
        public static void Set(ItemEquippable item, HandShapes hands, string label) {
            Worn worn = new Worn {
                Left = Read(hands.LeftFingers, label, "left"),
                Right = Read(hands.RightFingers, label, "right"),
                Third = item.m_isFirstPerson ? null : item,
                Label = label
            };

            // With neither hand turned, any earlier entry is dropped and its body released.
            if (worn.Left == null && worn.Right == null) { Clear(item.Pointer); return; }
            if (worn.Third != null) worn.ThirdTransform = item.transform;
            // An earlier entry's body is released before the new one replaces it.
            Clear(item.Pointer);
            ByItem[item.Pointer] = worn;
            Hook();
        }

        // Runs the first-person pass after the holder's late update and the third-person pass
        // on every late update.
        public static void Hook() {
            // The hooks are registered once for all items.
            if (_hooked) return;
            _hooked = true;
            GameHooks.FirstPersonHolderLateUpdate.After((FirstPersonItemHolder holder, bool _) => FirstPerson(holder));
            Frame.OnLateUpdate("ForgeSkin", ThirdPerson);
        }

        // Forgets the item and puts a third-person body's fingers back.
        public static void Clear(nint item) {
            // Weight zero releases any side the body still drives.
            if (ByItem.Remove(item, out Worn worn) && worn.Third != null) worn.Body.Turn(null, null, 0f);
        }

        // null: the hand keeps its authored fingers, for missing or all-zero rows. Rows of the
        // wrong shape are reported and skipped.
        private static Quaternion[] Read(float[][] rows, string label, string side) {
            if (rows == null) return null;
            // Fifteen rows of three are five fingers of three joints, Euler angles in degrees.
            if (rows.Length != 15 || rows.Any(r => r == null || r.Length != 3)) {
                ForgeSkinPlugin.Fail("skin-hand-fingers-skipped",
                    $"{label}: the {side} hand's finger turns are not {15} rows of three numbers; the hand keeps its shape");
                return null;
            }
            // All-zero rows count as no rows, so the hand keeps its authored pose.
            return rows.All(r => r[0] == 0f && r[1] == 0f && r[2] == 0f) ? null
                : rows.Select(r => Quaternion.Euler(r[0], r[1], r[2])).ToArray();
        }

        // Turns the first-person arms' fingers for the wielded skinned item, fading in and out at
        // FadePerSecond; a newly wielded item takes over once the last one has faded out. An inspect
        // that shapes the fingers has them to itself.
        private static void FirstPerson(FirstPersonItemHolder holder) {
            ItemEquippable item = holder.WieldedItem;
            IntPtr wielded = item != null && !item.WasCollected ? item.Pointer : IntPtr.Zero;
            bool shown = wielded == _item && ByItem.TryGetValue(wielded, out Worn held) && held.Third == null
                && !InspectFingers.Applied(true) && !InspectFingers.Applied(false);
            _weight = Math.Clamp(_weight + (shown ? FadePerSecond : -FadePerSecond) * Time.deltaTime, 0f, 1f);
            if (_weight <= 0f) _item = wielded;
            PlayerFPSBody arms = holder.FPSArms;
            if (arms == null || !Arms.On(arms.m_anim)) return;
            ByItem.TryGetValue(_item, out Worn worn);
            // Nothing worn and nothing driven: there is nothing to release.
            if (worn == null && !Arms.Turned) return;
            Arms.Turn(worn?.Left, worn?.Right, _weight);
        }

        // Turns the fingers of each body holding a third-person skinned item, and releases a body
        // that was turned but no longer holds it.
        private static void ThirdPerson() {
            foreach (Worn worn in ByItem.Values) {
                ItemEquippable item = worn.Third;
                // Skips wrappers whose native object is gone.
                if (item == null || item.WasCollected) continue;
                PlayerAgent wearer = item.Owner;
                if (wearer == null || !worn.Body.On(wearer.AnimatorBody)) continue;
                // The item counts as held only while it sits under the right-hand bone.
                bool held = worn.Body.RightHand != null && worn.ThirdTransform != null
                    && worn.ThirdTransform.IsChildOf(worn.Body.RightHand);
                // Neither held nor driven: there is nothing to release.
                if (!held && !worn.Body.Turned) continue;
                // A dropped item releases its body once. After that Turned is false, and the item
                // is skipped.
                worn.Body.Turn(worn.Left, worn.Right, held ? 1f : 0f);
                if (held && !worn.Said) {
                    worn.Said = true;
                    ForgeSkinPlugin.Info($"{worn.Label}: finger turns on the body that holds it");
                }
            }
        }

        // The two arm drives of one body.
        private sealed class Fingers {
            private IntPtr _animator;
            private ArmDrive _left, _right;
            public Transform RightHand;

            public bool Turned => (_left?.Driven ?? false) || (_right?.Driven ?? false);

            // Binds on first sight of an animator and keeps the binding.
            public bool On(Animator animator) {
                if (animator == null) return false;
                if (animator.Pointer == _animator) return true;
                // A non-human animator has no bone map, so it is not bound.
                if (!animator.isHuman) return false;
                _animator = animator.Pointer;
                _left = ArmDrive.Bind(animator, false, out string lProof);
                _right = ArmDrive.Bind(animator, true, out string rProof);
                RightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
                // A side that fails to bind stays null, and One skips it.
                if (_left == null || _right == null)
                    ForgeSkinPlugin.Note($"skin finger turns: {animator.name} lacks an arm ({(_right == null ? rProof : lProof)}); that hand keeps its shape");
                return true;
            }

            // An unbound side is skipped; weight zero or no turns releases a driven side.
            public void Turn(Quaternion[] left, Quaternion[] right, float weight) {
                One(_left, left, weight);
                One(_right, right, weight);
            }

            private static void One(ArmDrive arm, Quaternion[] turns, float weight) {
                if (arm == null) return;
                // An undriven arm is left alone, so release does not call Apply every frame.
                if (turns == null || weight <= 0f) { if (!arm.Driven) return; arm.Clear(); }
                else for (int bone = 0; bone < 15; bone++)
                    arm.Set(ArmJoint.Finger(bone / 3, bone % 3), turns[bone], Vector3.zero, weight);
                arm.Apply();
            }
        }
    }
}
