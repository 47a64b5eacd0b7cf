/*
 * Shows a person's virtual keyboard and the two mallets in their hands, driven by serialized
 * keyboard state. UpdateData applies the open flag, the login layout and the transform. Show
 * records whether the keyboard should be open, and UpdateVisibility combines that with the
 * viewpoint state. Key presses go out on a per-person channel, and username and password UI
 * messages relabel and enable the login key.
 */
using Normal.UI;
using Port;
using Port.Msg;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Wild
{
    public class KeyboardVC : VCComponent
    {
        KeyboardSerializer data = new KeyboardSerializer();
        [SerializeField] Color activeColor = Color.white;
        [SerializeField] Color inactiveColor = Color.gray;
        /// <summary>
        /// Requested visibility; the real active state also depends on viewpoint participation.
        /// </summary>
        bool showing = true;

        public KeyboardMallet malletTemplate = null;
        public Normal.UI.Keyboard keyboard = null;

        [SerializeField] KeyboardKey nextLoginKeyboardKey = null;

        KeyboardMallet[] mallets = null;

        void Awake()
        {
            port.msg.Add<bool>("ws_userui", OnUsernameUIActive);
            port.msg.Add<bool>("ws_passui", OnPasswordUIActive);
        }

        public override void Init(PersonVC person)
        {
            base.Init(person);
            person.roomVC.OnViewpointStateChanged += UpdateVisibility;
            keyboard.keyPressed += OnKeyPressed;
            // Keeps the keyboard hidden until data opens it.
            Show(false);
        }

        void UpdateVisibility()
        {
            // A viewpoint participant sees only its own keyboard; anyone else sees it whenever it
            // is open.
            var active = showing && (!person.roomVC.IsViewpointParticipant || person.isSelf);
            if (active != gameObject.activeSelf)
            {
                gameObject.SetActive(active);
                if (active)
                {
                    CreateMallets();
                }
                else
                {
                    DestroyMallets();
                }
                if (isMine)
                {
                    // Only the owner's keyboard reports the change on ws_CursorD.
                    port.msg.Send("ws_CursorD", active);
                }
            }
        }

        void OnKeyPressed(Normal.UI.Keyboard keyboard, string keyPress)
        {
            // The channel name carries the person id, so a listener can follow one person's keys.
            port.msg.Send("ke_key_" + person.id, new Keyboard.KeyPress(keyPress));
        }

        public override void UpdateData(ISerializer newData)
        {
            base.UpdateData(newData);

            data = (KeyboardSerializer)newData;
            Show(data.open);
            // Layout index 1 when logging in, 0 otherwise.
            keyboard.layout = (Normal.UI.Keyboard.Layout)(data.login ? 1 : 0);
            WildspaceUtils.ApplyDataToTransform(data.transform, transform, true);
        }

        public void Show(bool show)
        {
            showing = show;
            UpdateVisibility();
        }

        void CreateMallets()
        {
            // Calling this again keeps the mallets that already exist.
            if (mallets != null) return;
            mallets = new KeyboardMallet[2];
            for (int i = 0; i < 2; ++i)
            {
                // Mallet 0 goes on hand1 and mallet 1 on hand2, both set to the keyboard's layer.
                var parent = i == 0 ? person.hands.hand1.gameObject.transform : person.hands.hand2.gameObject.transform;
                mallets[i] = Instantiate(malletTemplate, parent, false);
                mallets[i].keyboard = keyboard;
                mallets[i].gameObject.SetLayerRecursively(gameObject.layer);
            }
        }

        void DestroyMallets()
        {
            if (mallets == null) return;
            for (int i = 0; i < 2; ++i) Destroy(mallets[i].gameObject);
            mallets = null;
        }

        void OnPasswordUIActive(bool enabled)
        {
            nextLoginKeyboardKey.SetText("LOG IN");
            nextLoginKeyboardKey.SetColor(enabled ? activeColor : inactiveColor);
            nextLoginKeyboardKey.SetEnabled(enabled);
        }

        void OnUsernameUIActive(bool enabled)
        {
            nextLoginKeyboardKey.SetText("NEXT");
            nextLoginKeyboardKey.SetColor(enabled ? activeColor : inactiveColor);
            nextLoginKeyboardKey.SetEnabled(enabled);
        }

        void OnDestroy()
        {
            port.msg.Remove<bool>("ws_userui", OnUsernameUIActive);
            port.msg.Remove<bool>("ws_passui", OnPasswordUIActive);
            // The handlers added in Init are removed only when person is set.
            if (person != null)
            {
                person.roomVC.OnViewpointStateChanged -= UpdateVisibility;
                keyboard.keyPressed -= OnKeyPressed;
            }
        }

    }
}
