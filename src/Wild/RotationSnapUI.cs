/*
 * Snap-turns the room around the head by a configured number of degrees. Left passes the negative
 * amount and right the positive one. Calls that come within the configured delay of the last
 * rotation are ignored. For example, with a 0.25 s delay, a call at 1.0 s rotates, one at 1.2 s is
 * dropped and one at 1.3 s rotates.
 */
using UnityEngine;

namespace Wild
{
  class SnapRotationAction
  {
    private static ConfigFloat configRotationDelay = Config.RegisterFloat("Config.Rotation.RotationDelay", 0.25f, 0f, 1.0f,
      "The amonut of seconds to wait between rotations if holding the button down.");

    private static ConfigFloat configRotationAmount = Config.RegisterFloat("Config.Rotation.RotationAmount", 45f, 0f, 180f,
      "The number of degrees to turn.");

    private float lastRotationTime = 0;

    private void RotateRoomAroundHead(RoomController room, float amt)
    {
      var now = Time.time;

      // The test is strict, so a call exactly one delay after the last rotation is dropped.
      if (now - lastRotationTime > configRotationDelay.Value)
      {
        lastRotationTime = now;
        room.RotateRoomAroundHead(amt, true);
      }
    }

    public void RotateLeft(RoomController room)
    {
      RotateRoomAroundHead(room, -configRotationAmount.Value);
    }

    public void RotateRight(RoomController room)
    {
      RotateRoomAroundHead(room, configRotationAmount.Value);
    }
  }
}
