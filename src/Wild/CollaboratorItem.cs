/*
 * A row in a collaborator list that shows one person's name, icon and device id and offers go-to
 * and gather buttons. Init binds a person view and controller, copies the view's fields into the
 * row and follows icon changes until OnDestroy detaches that handler. Awake wires the two buttons;
 * each click first raises the matching event with the stored id and then, when a controller was
 * given, asks it to act. Marking the row as the local user hides the go-to button and turns gather
 * into gather-all.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace Wild
{
    class CollaboratorItem : WidgetVC
    {
        const string TextYou = "<color=#8A8B8F>(you)</color>";
        const string TextGatherAll = "GATHER ALL";
        const string TextGather = "GATHER";

        [SerializeField] RawImage avatarIcon;
        [SerializeField] TextMeshProUGUI userNameText;
        [SerializeField] UIPanelButtonVC buttonGoTo;
        [SerializeField] UIPanelButtonVC buttonGather;

        /// <summary>
        /// Appends the marker to whatever name text is already shown, so UserNameText must be set
        /// before IsSelf for the marker to follow the name.
        /// </summary>
        public bool IsSelf
        {
            set
            {
                self = value;
                buttonGoTo.gameObject.SetActive(!value);
                if(value)
                {
                    userNameText.text = $"{userNameText.text} {TextYou}";
                    SetChildText(buttonGather.gameObject, TextGatherAll);
                } else
                {
                    SetChildText(buttonGather.gameObject, TextGather);
                }
            }
        }

        public string UserNameText
        {
            set
            {
                userNameText.text = value;
            }
        }

        public string DeviceId
        {
            get { return id; }
            set { id = value; }
        }

        public Texture TextureIcon
        {
            get { return avatarIcon.texture; }
            set { avatarIcon.texture = value; }
        }

        public event Action<string> OnGather;
        public event Action<string> OnGoTo;

        private IPersonView personView;
        private IPersonController personController;
        private string id;
        private bool self;

        /// <summary>
        /// When personView is null the controller is still stored, so the buttons keep working, but
        /// the row's name, id and icon are left as they were.
        /// </summary>
        public void Init(IPersonView personView, IPersonController personController)
        {
            this.personView = personView;
            this.personController = personController;

            if (personView == null) return;

            this.name = this.personView.DeviceId;
            this.DeviceId = this.personView.DeviceId;
            this.UserNameText = this.personView.FullName;
            this.TextureIcon = this.personView.UserIcon.Texture;

            this.personView.UserIcon.OnChanged += this.UserIconOnOnChanged;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (this.personView != null)
                this.personView.UserIcon.OnChanged -= this.UserIconOnOnChanged;
        }

        private void UserIconOnOnChanged(Texture iconTexture)
        {
            this.TextureIcon = iconTexture;
        }

        private void SetChildText(GameObject target, string text)
        {
            // Passing true includes inactive children, so every label under the button is
            // rewritten even if it is hidden.
            var tmpTexts = target.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach(var tmp in tmpTexts)
            {
                tmp.text = text;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            buttonGoTo.onClick.AddListener(OnGoToClick);
            buttonGather.onClick.AddListener(OnGatherClick);
        }

        void OnGoToClick()
        {
            OnGoTo?.Invoke(id);
            if(personController == null) return;
            personController.GoTo(id);
        }

        void OnGatherClick()
        {
            // The event fires even without a controller; with one, the local user's row gathers
            // everyone and any other row gathers just that id.
            OnGather?.Invoke(id);
            if (personController == null) return;
            if (self) personController.GatherAll();
            else personController.Gather(id);
        }
    }
}
