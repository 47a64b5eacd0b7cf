/*
 * Publishes the local player's keyboard state to the network: an open flag, a login-layout flag
 * and a transform. The port messages for show, hide and move all edit one shared
 * KeyboardSerializer, and each change pushes it through playerOutput under the serializer's own
 * type key. Init registers the three handlers and sends the initial closed state, and OnDestroy
 * removes the same three handlers.
 */
using UnityEngine;

namespace Wild
{
    class KeyboardController : ControllerComponent
    {
        public override void Init(PlayerController pc)
        {
            base.Init(pc);

            port.msg.Add<Vector3, Quaternion, Vector3>( "ke_show", OnShow);
            port.msg.Add( "ke_hide", OnHide);
            port.msg.Add<Vector3, Quaternion, Vector3>( "ke_move", OnMove);

            data.open = false;
            UpdateNetwork();
        }

        void OnDestroy()
        {
            port.msg.Remove<Vector3, Quaternion, Vector3>( "ke_show", OnShow);
            port.msg.Remove( "ke_hide", OnHide);
            port.msg.Remove<Vector3, Quaternion, Vector3>( "ke_move", OnMove);
        }

        public Keyboard.Layout Layout
        {
            get
            {
                return this.layout;
            }
            set
            {
                if(layout != value)
                {
                    // Only the Login layout sets the login flag, and any other layout clears it.
                    // Because of the equality check, assigning the current layout again sends
                    // nothing.
                    data.login = value == Keyboard.Layout.Login;
                    this.layout = value;
                    UpdateNetwork();
                }
            }
        }

        private void OnShow(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            TransformSerializer trans = new TransformSerializer();
            trans.position = pos;
            trans.rotation = rot;
            trans.scale = scale;

            data.open = true;
            data.transform = trans;
            UpdateNetwork();
        }
        private void OnHide()
        {
            data.open = false;
            UpdateNetwork();
        }
        private void OnMove(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            // OnShow stores its values as given, but move converts position and rotation out of
            // the room's local space through the room transform. Scale is stored as received, and
            // all three are written into the transform object that OnShow created.
            data.transform.position = this.player.room.transform.TransformPoint(pos);
            data.transform.rotation = this.player.room.transform.TransformRotation(rot);
            data.transform.scale = scale;
            UpdateNetwork();
        }

        private void UpdateNetwork()
        {
            playerOutput.UpdateData(data.Type(), data);
        }

        private readonly KeyboardSerializer data = new KeyboardSerializer();
        private Keyboard.Layout layout;
    }
}
