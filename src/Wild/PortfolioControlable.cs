/*
 * Grabbable portfolio control that only its owner can pick up. Instead of sending transforms, it
 * reports drag start and stop as true and false on the owner's UPDATE_LISTENING channel. Init
 * binds the owner id and channel and must run before cursors arrive.
 */
using System;
using System.Collections;

using Port.Msg;
using UnityEngine;

namespace Wild
{
    public class PortfolioControlable : Grabbable
    {
        string personId;
        Port.Msg.Router.Channel<bool> listeningChannel;

        public void Init(string personId)
        {
            this.personId = personId;

            listeningChannel = port.msg.GetChannel<bool>(Portfolio.GetEventKey(personId, Portfolio.Events.UPDATE_LISTENING));
        }

        /// <summary>
        /// Refuses the cursor when the base refuses, when it belongs to another player, when the
        /// root tool's grip is squeezed, or when any grab sub-tool is already dragging something.
        /// </summary>
        public override bool OnCursorEnter(CursorController cursor)
        {
            if (!base.OnCursorEnter(cursor)) { return false; }
            if (cursor.player.Id != personId) { return false; }
            if (cursor.tool.rootTool.squeezingGrip) { return false; }

            foreach (var currentTool in cursor.tool.subTools)
            {
                try
                {
                    // A sub-tool of another type makes this cast throw; the empty catch skips it
                    // and the loop continues.
                    var currentGrabTool = (GrabToolController)currentTool;
                    if (currentGrabTool != null)
                    {
                        foreach (var currentGrabObject in currentGrabTool.currentGrabbable)
                        {
                            if (currentGrabObject != null && currentGrabObject.dragging)
                            {
                                return false;
                            }
                        }
                    }
                } catch (Exception) { }
            }


            //These lines (the next 4) are used to trigger the old gesture for the lib button
            if (!PlayerController.GetLibraryButtonLearned(port.userid))
            {
                StartCoroutine(OldPortfolioGestureAlert(cursor.device));
            }

            return true;
        }

        /// <summary>
        /// Two strong rumbles a quarter second apart.
        /// </summary>
        IEnumerator OldPortfolioGestureAlert(DeviceController device)
        {
            device.Rumble(1000f);
            yield return new WaitForSeconds(0.25f);
            device.Rumble(1000f);
        }

        protected override void StartDrag()
        {
            base.StartDrag();
            if (currentCursor.player.Id != personId) { return; }
            listeningChannel.Send(true);
        }

        protected override void StopDrag(bool cancel = false)
        {
            // Read before base.StopDrag, so the owner check uses the cursor that was dragging
            // whatever the base call does to currentCursor.
            var cursor = currentCursor;
            base.StopDrag(cancel);
            if (cursor.player.Id != personId) { return; }
            listeningChannel.Send(false);
        }

        /// <summary>
        /// Left empty, so dragging sends no transform updates.
        /// </summary>
        protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale)
        {
        }
    }
}
