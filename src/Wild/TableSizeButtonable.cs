/*
 * Turns vertical cursor velocity during a grab into a value clamped to minValue..maxValue, holding
 * a global space-size lock from grab down until grab up. On release it commits the value as the
 * table size when the setting is SPACESIZE.
 */
using System;
using UnityEngine;
using Port;

namespace Wild
{
    public class TableSizeButtonable : SpaceSettingButtonable
    {
        public float sensativity = 100;
        public float maxValue = 1;
        public float minValue = 0;

        float startY;
        float startValue;

        const float maxVelDeltaLimit = .02f;
        const float initialMaxVel = .3f;
        float maxVel;
        public override void Init(WorkspaceVC space, int buttonI, Space.Setting setting, float value, SwitchVC.SwitchType switchType)
        {
            base.Init(space, buttonI, setting, value, switchType);
        }

        public override void OnGrabDown(CursorController cursor)
        {
            SetStartPos(cursor);
            maxVel = initialMaxVel;

            base.OnGrabDown(cursor);
            port.Lock(Space.GetSpaceSizeLockKey(space.id), LockLevel.Global);
        }

        void SetStartPos(CursorController cursor)
        {
            startY = cursor.transform.position.y;
            startValue = value;
        }

        public override void OnGrabHold(CursorController cursor)
        {
            float delta = startY - cursor.transform.position.y;

            float velY = cursor.device.velocity.y;
            float absVelY = Math.Abs(velY);

            velY = Mathf.Clamp(velY, -maxVel, maxVel);

            // The speed cap rises by at most 0.02 per frame and falls to the current speed, so a
            // sudden jerk is clamped.
            maxVel = Mathf.Min(maxVel + maxVelDeltaLimit, absVelY);

            // Squared fraction of maxValue, floored at 0.02, so changes get finer near zero.
            float valQuotient = Mathf.Max(Mathf.Pow(value / maxValue, 2), maxVelDeltaLimit);

            // accelerate in said direction
            int sign = velY > 0 ? -1 : 1;
			if (Mathf.Abs(velY) < 0.0005f) {
				delta = 0;
			}
			else {
				float pow = Mathf.Pow(velY, 2);
				delta = sign * Mathf.Min(pow, 2);
			}

			// Steps add up from the current value: velY 0.1 upward with value 0.5, maxValue 1 and
			// sensativity 100 gives -0.01 * 100 * 0.25, a drop of 0.25.
			value = Mathf.Clamp(startValue + delta * sensativity * valQuotient, minValue, maxValue);
            SetStartPos(cursor);

            base.OnGrabHold(cursor);
        }

        public override void OnGrabUp(CursorController cursor)
        {
            base.OnGrabUp(cursor);
            if (setting == Space.Setting.SPACESIZE)
            {
                UpdateTableSize(value, false);
            }
            port.Unlock(Space.GetSpaceSizeLockKey(space.id));
        }
    }
}
