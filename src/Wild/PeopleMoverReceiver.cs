/*
 * Applies move commands sent to this player. Both entry points unpack a PersonMovingSerializer
 * into a space-local landing position and rotation plus a target id. MoveCommand teleports at once
 * and drops any preview. PreviewCommand acts only in desktop mode: if the target differs from the
 * player's current room it teleports at once; otherwise it stores the result, and Update glides
 * the player toward it each frame until within 0.1 units.
 */
using UnityEngine;
//using NamedPipe;
using Jalvofen;

namespace Wild
{
    public class PeopleMoverReceiver : WildspaceComponent
    {
        internal class ParseMoveResults {
            public Vector3 localLandingPos;
            public Quaternion localRot;
            public string targetId;
        }
        
        PlayerController player;
        ParseMoveResults previewResults;

        /// <summary>
        /// Lerp rate per second; at 60 frames per second, each step covers about 2.5/60 ≈ 0.042 of
        /// the remaining gap.
        /// </summary>
        const float lerpMod = 2.5f;

        public void Init(PlayerController player)
        {
            this.player = player;
        }

        private void Update()
        {
            if(previewResults != null)
            {
                AnimateToPreview();
            }
        }

        void AnimateToPreview()
        {
            // Starts from the head's position projected onto the room floor (y zeroed) and its yaw
            // only, both expressed in space-local coordinates to match the preview data.
            Vector3 newLocalPos = player.head.transform.localPosition;
            newLocalPos.y = 0;
            Vector3 startingPos = player.room.space.spaceTransform.InverseTransformPoint(player.room.transform.TransformPoint(newLocalPos));

            Vector3 localHeadEuler = player.head.transform.localRotation.eulerAngles;
            localHeadEuler.x = localHeadEuler.z = 0;
            Quaternion newLocalRot = player.room.space.spaceTransform.InverseTransformRotation(player.room.transform.TransformRotation(Quaternion.Euler(localHeadEuler)));
            Quaternion startingRot = newLocalRot;

            ParseMoveResults newResults = new ParseMoveResults();
            newResults.localLandingPos = Vector3.Lerp(startingPos, previewResults.localLandingPos, Time.deltaTime * lerpMod);
            newResults.localRot = Quaternion.Lerp(startingRot, previewResults.localRot, Time.deltaTime * lerpMod);
            newResults.targetId = previewResults.targetId;

            Teleport(newResults);

            // Only the position distance decides when the glide ends.
            if (Vector3.Distance(newResults.localLandingPos, previewResults.localLandingPos) <= .1f)
                previewResults = null;
        }

        public void PreviewCommand(string compressedData)
        {
            if (!player.inDesktopMode)
                return;

            previewResults = ParseMoveCommand(compressedData);
            // A room with no parent gives an empty id, so it compares equal to an empty target id.
            string currentRoomId = (player.room.currentParent == null) ? "" : player.room.currentParent.id;
            if (previewResults.targetId != currentRoomId)
            {
                Teleport(previewResults);
                previewResults = null;
            }
        }

        public void MoveCommand(string compressedData)
        {
            previewResults = null;
            Teleport(ParseMoveCommand(compressedData));
        }

        void Teleport(ParseMoveResults results)
        {
            port.msg.Send( "ws_forcetel" );

            // An empty target id means the workshop; if the player is already there, StepInto is
            // called with the empty id instead.
            if (string.IsNullOrEmpty(results.targetId) && !player.room.inWorkshop)
                player.room.TeleportToWorkshop();
            else
                player.room.StepInto(results.targetId);

            player.room.ForceNetworkUpdate();


            Vector3 worldPos = player.room.space.spaceTransform.TransformPoint(results.localLandingPos);
            Quaternion worldRot = player.room.space.spaceTransform.TransformRotation(results.localRot);

            Vector3 noPitchRoll = player.head.transform.localEulerAngles;
            noPitchRoll.x = noPitchRoll.z = 0;
            // Removes the head's local yaw from the target rotation, so that body rotation times
            // head yaw ends facing the sent direction.
            Quaternion bodyRotation = worldRot * Quaternion.Inverse(Quaternion.Euler(noPitchRoll));

            Debug.Log("Found world: " + worldPos + ", " + worldRot );
            player.room.TeleportStandingToWorld(results.targetId, worldPos, bodyRotation);

        }

        ParseMoveResults ParseMoveCommand(string compressedData)
        {
            PersonMovingSerializer serializer = new PersonMovingSerializer();
            serializer.Unflatten(compressedData);

            ParseMoveResults ret = new ParseMoveResults();
            ret.localLandingPos = serializer.landingTransform.position;
            ret.localRot = serializer.landingTransform.rotation;
            ret.targetId = serializer.targetId;

            Debug.Log("Recieved Move: " + ret.targetId + ", " + ret.localLandingPos + ", " + ret.localRot);
            return ret;
        }
    }
}
