/*
 * Turns a held trigger into a voice comment placed in the space at the cursor. Trigger down starts
 * a speech-to-text session, and each transcription message overwrites the text held in the shared
 * serializer. Releasing the trigger, holding it past the configured duration, or opening the
 * portfolio finishes the session. Finishing creates an annotation content item only when some text
 * was heard, and then clears the session state. The serializer the tool edits is the one it
 * exposes through serializer, and AnnotationToolVC reads its voice state.
 */
using System;
using System.Collections.Generic;
using Port;
using UnityEngine;
using Wild.Speech;
using Wild.Location;

namespace Wild
{
    sealed class AnnotationToolController : ToolHeadController
    {
        /// <summary>
        /// Returns the same instance the tool edits, so voice and tooltip changes reach the base
        /// class through this property with no extra step.
        /// </summary>
        public override ISerializer serializer => data;
        private readonly AnnotationToolSerializer data = new AnnotationToolSerializer();

        /// <summary>
        /// Tooltip text that CommentTriggerAction puts on the trigger button when the action is
        /// bound.
        /// </summary>
        static LocalizedString commentTriggerTip = new LocalizedString("CommentTriggerTip");

        // Config
        static ConfigFloat configCommentToolSpeechDuration = Config.RegisterFloat("Config.CommentTool.SpeechDuration", 10f, 3f, 30f, "The max duration of a recording session when using the comment tool.");

        /// <summary>
        /// Time.time when the current recording started; the held-trigger branch measures elapsed
        /// time from it against configCommentToolSpeechDuration.
        /// </summary>
        float lastSpeechStartTime;

        /// <summary>
        /// Distance the comment is pushed out along the cursor's forward axis before the point is
        /// converted to space coordinates.
        /// </summary>
        const float zOffset = 0.017125f;

        // Speech to Text
        ToText speechToText;

        /// <summary>
        /// Created in Attach and removed in Detach; both calls must use this same instance.
        /// </summary>
        CommentTriggerAction commentTriggerAction;

        private class CommentTriggerAction : ButtonAction<float>
        {
            public override int Priority => 1;

            /// <summary>
            /// Runs when the action is bound to the trigger and sets the button tooltip.
            /// </summary>
            public override void OnBound(IButton<float> button)
            {
                button.Tooltip = commentTriggerTip;
            }
        }

        /// <summary>
        /// True only while no recording is open and the player's portfolio is closed; trigger down
        /// also checks that the grab has no focus before it starts a session.
        /// </summary>
        bool SpeechToTextAvailable
        {
            get
            {
                return !data.voice.open && player.portfolio.state == Portfolio.State.CLOSED;
            }
        }

        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);

            commentTriggerAction = new CommentTriggerAction();
            // Binds the action to the trigger axis; Detach removes this same instance.
            rootTool.AddAction(InputKey.TRIGGER_AXIS, commentTriggerAction);

            // Taken from the shared WildspaceController; the Start and Stop calls use ?. and are
            // skipped when it is null.
            speechToText = WildspaceController.Instance.speechToText;
            // Transcriptions arrive as "_speech2txt" messages, and OnSpeechToText writes each one
            // into the serializer.
            port.msg.Add<string>("_speech2txt", OnSpeechToText);
            port.msg.Add<string>("ws_CommentCreated", OnCommentCreatedEvent);
            port.msg.Add<Portfolio.State>(Portfolio.GetEventKey(player.Id, Portfolio.Events.UPDATE_STATE), OnPortfolioState);

            // Tooltips stay on until this userid has completed a comment once;
            // CompleteSpeechToText sets the learned flag.
            data.showTooltips = !PlayerController.GetCommentToolLearned(port.userid);
        }
        public override void Detach()
        {
            // With the field null, any later Start or Stop call is skipped by the ?. operator.
            speechToText = null;
            rootTool.RemoveAction(InputKey.TRIGGER_AXIS, commentTriggerAction);

            port.msg.Remove<string>("_speech2txt", OnSpeechToText);
            port.msg.Remove<string>("ws_CommentCreated", OnCommentCreatedEvent);

            base.Detach();
        }

        void OnSpeechToText(string txt)
        {
            // Each message replaces both fields and does not append to them, so the last
            // transcription received is the one CreateAnnotation copies from textAnnotation.
            data.textAnnotation = txt;
            data.voice.text = txt;
        }
        void CompleteSpeechToText()
        {
            // Empty text means nothing was recognised: no content is created and the learned flag
            // stays unset, but the session is still closed below.
            if (!string.IsNullOrEmpty(data.voice.text))
            {
                CreateAnnotation(data.voice.text);

                data.showTooltips = false;

                PlayerController.SetCommentToolLearned(true, port.userid);
            }
            // Must come after CreateAnnotation, because it clears textAnnotation, which
            // CreateAnnotation copies into the content.
            EndSpeechToText();
        }

        public override ToolController OnInputEvent(InputArgs args)
        {
            if (args.e.GetKey() == InputKey.TRIGGER_AXIS)
            {
                var axis = args.e as Axis1InputEvent;
                var focused = args.cursor.focus;
                if (axis.action == InputEvent.Action.Down)
                {
                    // The pointer ray is turned off for the whole press and turned back on at Up,
                    // whether or not a recording starts.
                    DisablePointerRay();

                    // Returning this consumes the press. When recording can't start, the event
                    // falls through to the base handler.
                    if (SpeechToTextAvailable && !rootTool.grab.hasFocus)
                    {
                        StartSpeechToText();
                        return this;
                    }
                }
                else if (axis.action == InputEvent.Action.HeldDown)
                {
                    if (data.voice.open)
                    {
                        // Example: recording starts at Time.time 5.0 with a limit of 10. At 15.1,
                        // dt is 10.1, so the session completes. Later HeldDown events find
                        // voice.open false and go to the base handler.
                        float dt = Time.time - lastSpeechStartTime;
                        if (dt > configCommentToolSpeechDuration.Value)
                        {
                            CompleteSpeechToText();
                        }

                        // While recording, held events are consumed even before the limit is
                        // reached.
                        return this;
                    }
                }
                else if (axis.action == InputEvent.Action.Up)
                {
                    EnablePointerRay();

                    // If the time limit already completed the session, voice.open is false here,
                    // so the release goes to the base handler instead.
                    if (data.voice.open)
                    {
                        CompleteSpeechToText();
                        return this;
                    }
                }
            }
            return base.OnInputEvent(args);
        }
        void StartSpeechToText()
        {
            // Clears the previous text so a stale transcription can't be posted if no new message
            // arrives.
            data.textAnnotation = "";
            data.voice.text = "";
            data.voice.open = true;
            data.voice.listening = true;

            speechToText?.Start();
            lastSpeechStartTime = Time.time;
        }
        void EndSpeechToText()
        {
            data.voice.open = false;
            data.voice.listening = false;
            // Stops the recogniser before the text is cleared. The text fields are reset so the
            // next session starts empty.
            speechToText?.Stop();
            data.voice.text = "";
            data.textAnnotation = "";
        }

        void SetAnnotationsVisible()
        {
            // Sets the comments visibility node on in the room's space.
            device.room.space.SetVisibility(Wildspace.VisibilityNodes.comments, true);
        }

        void CreateAnnotation(string text)
        {
            // Make sure any newly created comments are visible
            SetAnnotationsVisible();

            AnnotationUpdate annotationContent = new AnnotationUpdate();
            annotationContent.userId = port.userid;
            annotationContent.parentid = port.spaceid;
            annotationContent.deviceId = player.Id;
            // Moves the cursor position out by zOffset along the cursor's forward axis, then
            // converts it into the space's local coordinates.
            annotationContent.position = PortSdk.PortVec(
                player.room.space.spaceTransform.InverseTransformPoint(rootCursor.transform.position + zOffset * rootCursor.transform.forward));

            // Calc orientation
            Vector3 plumbLineRotation = rootCursor.transform.position;
            Vector3 eyePosition = player.head.vrCamera.transform.position;
            // Raising the cursor point to eye height leaves a purely horizontal direction from eye
            // to cursor. The look rotation below then has yaw only and faces away from the viewer.
            plumbLineRotation.y = eyePosition.y; // Get xz rotation only
            Quaternion plumbLineRotationQuat =
                Quaternion.LookRotation(plumbLineRotation - eyePosition, Vector3.up);
            // The cursor's rotation expressed relative to that yaw frame. It goes into the ref
            // metadata as initrot, while the content's own rotation gets only the yaw.
            Quaternion orientationOffsetQuat = Quaternion.Inverse(plumbLineRotationQuat) * rootCursor.transform.rotation;
            // Right-multiplying applies the 90° turn about x in the cursor's own local frame,
            // after the yaw-relative offset.
            orientationOffsetQuat *= Quaternion.AngleAxis(90, Vector3.right); // Adjust for VRUI
            // The yaw-only rotation converted into space-local terms; this is what
            // annotationContent.rotation stores.
            Quaternion relativePlumbLineRotation = player.room.space.spaceTransform.InverseTransformRotation(plumbLineRotationQuat);

            annotationContent.rotation = PortSdk.PortVec(relativePlumbLineRotation);

            // The room's world scale expressed in the space's local frame, so the comment keeps
            // the size it had at creation time relative to the space.
            annotationContent.scale = PortSdk.PortVec(
                player.room.space.spaceTransform.InverseTransformVector(player.room.transform.lossyScale));

            // Reads textAnnotation, which is still set here because EndSpeechToText runs only
            // after this method returns.
            annotationContent.text = data.textAnnotation;

            Ref dataRef = new Ref("b");
            Attributes dt = new Attributes();
            dt.SetVec4("initrot", PortSdk.PortVec(orientationOffsetQuat));
            dataRef.metadata.SetAttributes("initrot", dt);
            // Attaches the ref that carries the initrot attributes to the content before it is
            // sent.
            annotationContent.SetRef(dataRef);

            // Sends the content to the port; the ContentCreateAction below references the same id
            // and object.
            PortSdk.Instance.port.CreateContent(annotationContent, null);

            // Undo/redo event
            Wildspace.Events.SendUndoRedoAction(port.msg, new ContentCreateAction(annotationContent.id, annotationContent));
        }

        public void OnCommentCreatedEvent(string userId)
        {
            // Rumbles only when the message payload equals this player's Id and a device is
            // attached.
            if (device != null && userId == player.Id)
            {
                device.Rumble(800);
            }
        }

        public void OnPortfolioState(Portfolio.State state)
        {
            // Opening the portfolio during a recording posts whatever text was heard so far; other
            // states are ignored.
            if (data.voice.open && state == Portfolio.State.OPEN)
            {
                // Complete the comment
                CompleteSpeechToText();
            }
        }
    }
}
