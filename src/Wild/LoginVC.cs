/*
 * Controls one person's login panel, which offers either a generated PIN login or a username and
 * password login. Child switches reach it by message: "ws_loginkey" moves focus between the
 * fields, "ws_rememberme" flips the remember flag and "ws_slt" flips the mode. Key presses arrive
 * on a channel named for the person. Keys edit the focused field and show a next or login button,
 * depending on whether the other field is filled. A finished entry either moves focus or calls
 * port.Connect. Init binds the person and starts in PIN mode, and failed logins come back through
 * OnLoginStateChanged.
 */
using System;
using System.Threading;
using UnityEngine;
using TMPro;
using Port.Msg;

namespace Wild
{
    class LoginVC : WildspaceComponent
    {
        [SerializeField]
        LoginFieldSwitchVC usernameSwitch;
        [SerializeField]
        LoginFieldSwitchVC passwordSwitch;
        [SerializeField]
        RememberMeSwitchVC rememberMeSwitch;
        [SerializeField]
        LoginTypeSwitchVC loginTypeSwitch;
        [SerializeField]
        TextMeshPro versionText;
        [SerializeField]
        SpriteRenderer rememberMeSpriteOff;
        [SerializeField]
        SpriteRenderer rememberMeSpriteOn;
        [SerializeField]
        GameObject errorMessageObject;
        [SerializeField]
        TextMeshPro errorMessageText;
        [SerializeField]
        Sprite incorrectPassBgSprite;
        [SerializeField]
        Sprite noAccountBgSprite;
        [SerializeField]
        GameObject pinLoginObj;
        [SerializeField]
        GameObject textLoginObj;
        [SerializeField]
        TMP_Text pinText;
        [SerializeField]
        float buttonSpacing;

        /// <summary>
        /// Only USERNAME and PASSWORD take key presses. NONE, the starting value, means no field
        /// has focus.
        /// </summary>
        public enum Switch
        {
            USERNAME,
            PASSWORD,
            REMEMBERME,
            LOGINTYPE,
            NONE
        }

        /// <summary>
        /// Starts on. The two sprites are set to match it in Init and on each toggle.
        /// </summary>
        bool rememberLogin = true;

        string personId;
        const string kUsernameDefaultText = "Username";

        const string kPasswordDefaultText = "Password";

        PersonVC person;

        /// <summary>
        /// Key shared with the switch views. For example, person "p1" and PASSWORD give
        /// "p1_login_PASSWORD".
        /// </summary>
        public static string SwitchKey(string personId, Switch switchId)
        {
            return personId + "_login_" + switchId;
        }

        Switch activeSwitch = Switch.NONE;

        public bool PinLogin
        {
            get
            {
                return pinLogin;
            }
            // The setter always runs ToggleLoginType again, even when the value is unchanged.
            // Assigning true a second time refreshes the panel but does not start a second PIN
            // request.
            set
            {
                pinLogin = value;
                ToggleLoginType();
            }
        }

        bool pinLogin;

        public static ConfigString configLoginUsername = Config.RegisterString("Login.Username", "", "Login to server by pressing F10");

        public static ConfigString configLoginPassword = Config.RegisterString("Login.Password", "", "Login to server by pressing F10");


        /// <summary>
        /// Set when PIN mode starts a request and cleared only when text mode cancels it. While it
        /// is set, entering PIN mode again does not start another request.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Message handlers are bound here. The key-press handler waits for Init because its
        /// channel name needs the person id.
        /// </summary>
        void Awake()
        {
            port.OnLoginStateChanged += Port_LoginState;
            port.msg.Add<Switch>("ws_loginkey", SetActiveTextField);
            port.msg.Add("ws_rememberme", OnRememberMeToggled);
            port.msg.Add("ws_slt", OnLoginTypeToggled);
        }

        void Start()
        {
            pinText.text = string.Empty;
        }

        void OnDestroy()
        {
            port.OnLoginStateChanged -= Port_LoginState;
            port.msg.Remove<Switch>("ws_loginkey", SetActiveTextField);
            port.msg.Remove<Keyboard.KeyPress>("ke_key_" + personId, OnKeyPress);
            port.msg.Remove("ws_rememberme", OnRememberMeToggled);
            port.msg.Remove("ws_slt", OnLoginTypeToggled);
        }

        void OnRememberMeToggled()
        {
            rememberLogin = !rememberLogin;
            rememberMeSpriteOff.enabled = !rememberLogin;
            rememberMeSpriteOn.enabled = rememberLogin;
        }

        void OnLoginTypeToggled()
        {
            PinLogin = !PinLogin;
        }

        void ToggleLoginType()
        {
            pinLoginObj.SetActive(pinLogin);
            textLoginObj.SetActive(!pinLogin);

            // PIN mode shows the PIN panel, starts a PIN request if none is pending, hides any
            // error and returns both fields to their placeholders.
            if(pinLogin)
            {
                if(cancellationTokenSource == null)
                {
                    cancellationTokenSource = port.GeneratePinAndLogin(OnPin);
                }

                loginTypeSwitch.Text = "Log in with email & password";
                ClearErrorMessage();
                passwordSwitch.field.ResetText();
                usernameSwitch.field.ResetText();
            }
            else
            {
                // Leaving PIN mode cancels the pending request and blanks the PIN shown.
                if (cancellationTokenSource != null)
                {
                    cancellationTokenSource.Cancel();
                    cancellationTokenSource = null;
                }

                pinText.text = string.Empty;
                loginTypeSwitch.Text = "Pin Login";
            }

            // The label may have changed width through the Text setter, so the buttons are laid
            // out again.
            UpdateButtonLayout();
        }

        /// <summary>
        /// On failure the exception is logged and reported, but resp.pin is still written to the
        /// label.
        /// </summary>
        void OnPin(Port.GeneratePinResponse resp)
        {
            if(resp.exception != null)
            {
                Debug.LogException(resp.exception, this);
                port.Report(new Port.Report(resp.exception, Port.Report.Level.Error));
            }

            pinText.text = resp.pin;
        }

        void ShowNextButton(bool active)
        {
            port.msg.Send("ws_userui", active);
        }

        void ShowLoginButton(bool active)
        {
            port.msg.Send("ws_passui", active);
        }

        /// <summary>
        /// If a password is already typed, the username field's action is login; otherwise it is
        /// next.
        /// </summary>
        void UpdateUsernameAction(bool active)
        {
            if (!passwordSwitch.field.isInputClear)
            {
                ShowLoginButton(active);
            }
            else
            {
                ShowNextButton(active);
            }
        }

        /// <summary>
        /// Same choice as UpdateUsernameAction, but performs it: log in if a password exists, else
        /// move focus to the password field.
        /// </summary>
        void DoUsernameAction()
        {
            if (!passwordSwitch.field.isInputClear)
            {
                AttemptLogin();
            }
            else
            {
                SetActiveTextField(Switch.PASSWORD);
            }
        }

        void UpdatePasswordAction(bool active)
        {
            if (usernameSwitch.field.isInputClear)
            {
                ShowNextButton(active);
            }
            else
            {
                ShowLoginButton(active);
            }
        }

        void DoPasswordAction()
        {
            if (usernameSwitch.field.isInputClear)
            {
                SetActiveTextField(Switch.USERNAME);
            }
            else
            {
                AttemptLogin();
            }
        }

        /// <summary>
        /// Each key type is handled only while a field has focus; for any other activeSwitch every
        /// branch falls through. Input and Backspace change the action button only when the field
        /// crosses between empty and non-empty. For example, typing "a" into an empty field shows
        /// the button, and backspacing that "a" away hides it.
        /// </summary>
        void OnKeyPress(Keyboard.KeyPress key)
        {
            if (key.type == Keyboard.KeyPress.KeyType.Input)
            {
                switch (activeSwitch)
                {
                    case Switch.USERNAME:
                        var usernameText = usernameSwitch.field;
                        if (usernameText.isInputClear)
                        {
                            UpdateUsernameAction(true);
                        }
                        usernameText.Append(key.value);
                        return;
                    case Switch.PASSWORD:
                        var passwordText = passwordSwitch.field;
                        if (passwordText.isInputClear)
                        {
                            UpdatePasswordAction(true);
                        }
                        passwordText.Append(key.value);
                        return;
                }
            }

            if (key.type == Keyboard.KeyPress.KeyType.Backspace)
            {
                switch (activeSwitch)
                {
                    case Switch.USERNAME:
                        var usernameText = usernameSwitch.field;
                        usernameText.Backspace();
                        if (!usernameText.isInputClear)
                        {
                            return;
                        }
                        UpdateUsernameAction(false);
                        return;
                    case Switch.PASSWORD:
                        var passwordText = passwordSwitch.field;
                        passwordText.Backspace();
                        if (!passwordText.isInputClear)
                        {
                            return;
                        }
                        UpdatePasswordAction(false);
                        return;
                }
            }

            if (key.type == Keyboard.KeyPress.KeyType.Clear)
            {
                switch (activeSwitch)
                {
                    case Switch.USERNAME:
                        usernameSwitch.field.ClearInput();
                        UpdateUsernameAction(false);
                        return;
                    case Switch.PASSWORD:
                        passwordSwitch.field.ClearInput();
                        UpdatePasswordAction(false);
                        return;
                }
            }

            // Close acts like pressing the field's action button: it moves to the empty other
            // field or logs in.
            if (key.type == Keyboard.KeyPress.KeyType.Close)
            {
                switch (activeSwitch)
                {
                    case Switch.USERNAME:
                        DoUsernameAction();
                        return;
                    case Switch.PASSWORD:
                        DoPasswordAction();
                        return;
                }
            }
        }

        /// <summary>
        /// The credentials are the fields' raw input texts, and the remember flag goes along in the
        /// options.
        /// </summary>
        void AttemptLogin()
        {
            var loginOpts = new Port.LoginOpts();

            var username = usernameSwitch.field.inputText;
            var password = passwordSwitch.field.inputText;

            loginOpts.RememberMe = rememberLogin;

            port.Connect(Port.CredentialFactory.Basic(username, password), loginOpts, false);
        }

        void ShowErrorMessage(string text)
        {
            errorMessageText.text = text;
            errorMessageObject.SetActive(true);
        }

        void ClearErrorMessage()
        {
            errorMessageObject.SetActive(false);
        }

        /// <summary>
        /// Only LoginFailed is handled. The port is disconnected first, and then an error is shown
        /// in text mode.
        /// </summary>
        void Port_LoginState(Port.LoginState loginState)
        {
            if (loginState.state == Port.LoginState.State.LoginFailed)
            {
                port.Disconnect();

                if (pinLogin) { return; } //The UI for pin login does not have a way to display login errors

                var errorText = "";

                var statusCodeEx = loginState.exception as Port.StatusCodeException;

                // The message is looked up in the localized text under "error/" plus the status
                // string. A missing status code, a failed lookup or an empty text falls back to
                // "Login failed".
                if (statusCodeEx != null && Location.Text.TryGetAt("error/" + statusCodeEx.StatusString(), out string str))
                {
                    errorText = str;
                }

                if (string.IsNullOrEmpty(errorText))
                {
                    errorText = "Login failed";
                }

                ShowErrorMessage(errorText);
            }
        }

        /// <summary>
        /// Order matters. The key channel and the switches need personId, the username focus is set
        /// before PinLogin = true, and that last assignment starts the PIN request and resets both
        /// fields to their placeholders.
        /// </summary>
        public void Init(PersonVC person)
        {
            this.gameObject.SetLayerRecursively(person.layer);
            personId = person.id;

            this.person = person;

            // Each person has its own key channel, so only this person's keyboard reaches
            // OnKeyPress.
            port.msg.Add<Keyboard.KeyPress>("ke_key_" + personId, OnKeyPress);

            rememberMeSwitch.Init(person);
            usernameSwitch.Init(person, kUsernameDefaultText);
            passwordSwitch.Init(person, kPasswordDefaultText);
            loginTypeSwitch.Init(person);

            versionText.text = "Version " + Version.userVersion;

            rememberMeSpriteOff.enabled = !rememberLogin;
            rememberMeSpriteOn.enabled = rememberLogin;

            SetActiveTextField(Switch.USERNAME);

            PinLogin = true;
        }

        public void DeInit()
        {
            usernameSwitch.DeInit();
        }

        /// <summary>
        /// Focusing a field resets it, which throws away anything typed there before. The other
        /// field is reset only if it is empty, so its text survives. The focused switch view gets
        /// active and focused data, and the other gets inactive data.
        /// </summary>
        void SetActiveTextField(Switch switchId)
        {
            activeSwitch = switchId;
            switch (activeSwitch)
            {
                case Switch.USERNAME:
                    {
                        ClearErrorMessage();

                        var usernameText = usernameSwitch.field;
                        var passwordText = passwordSwitch.field;

                        usernameText.ResetText();
                        if (passwordText.isInputClear)
                        {
                            passwordText.ResetText();
                        }

                        usernameText.Select();

                        if (usernameText.isInputClear)
                        {
                            UpdateUsernameAction(false);
                        }

                        // This local hides the activeSwitch field for the rest of the block; the
                        // field was already set above.
                        var activeSwitch = new SwitchSerializer();
                        activeSwitch.active = true;
                        activeSwitch.focused = true;

                        usernameSwitch.UpdateData(activeSwitch);


                        var inactiveSwitch = new SwitchSerializer();
                        inactiveSwitch.active = false;
                        inactiveSwitch.focused = false;

                        passwordSwitch.UpdateData(inactiveSwitch);
                    }
                    return;
                case Switch.PASSWORD:
                    {
                        var usernameText = usernameSwitch.field;
                        var passwordText = passwordSwitch.field;

                        ClearErrorMessage();

                        passwordText.ResetText();
                        if (usernameText.isInputClear)
                        {
                            usernameText.ResetText();
                        }

                        passwordText.Select();

                        if (passwordText.isInputClear)
                        {
                            UpdatePasswordAction(false);
                        }

                        var inactiveSwitch = new SwitchSerializer();
                        inactiveSwitch.active = false;
                        inactiveSwitch.focused = false;

                        usernameSwitch.UpdateData(inactiveSwitch);

                        var activeSwitch = new SwitchSerializer();
                        activeSwitch.active = true;
                        activeSwitch.focused = true;

                        passwordSwitch.UpdateData(activeSwitch);
                    }
                    return;
            }
        }

        /// <summary>
        /// Lays out the visible remember-me and login-type buttons in a row centred on x = 0, at
        /// the remember-me button's y, with buttonSpacing between them. For widths 2 and 4 and
        /// spacing 0.5, the total width is 6.5, so remember-me starts at -3.25 and login-type at
        /// -0.75. Hidden buttons take no space and keep their rects.
        /// </summary>
        [ContextMenu("Update Button Layout")]
        void UpdateButtonLayout()
        {
            float width = 0;

            var rNetSize = rememberMeSwitch.rect;
            var loginTypeSize = loginTypeSwitch.rect;

            int visibleButtonCount = 0;

            if (rememberMeSwitch.gameObject.activeInHierarchy)
            {
                width += rNetSize.width;
                ++visibleButtonCount;
            }

            if (loginTypeSwitch.gameObject.activeInHierarchy)
            {
                width += loginTypeSize.width;
                ++visibleButtonCount;
            }

            // N visible buttons have N - 1 gaps; with none visible the margin is 0.
            var marginWidth = visibleButtonCount > 0 ? (visibleButtonCount - 1) * this.buttonSpacing : 0.0f;
            var totalWidth = width + marginWidth;
            var position = new Vector2(totalWidth * -0.5f, rNetSize.y);

            if (rememberMeSwitch.gameObject.activeInHierarchy)
            {
                rememberMeSwitch.rect = new Rect(position, rNetSize.size);
                position.x += rNetSize.width + this.buttonSpacing;
            }

            if (loginTypeSwitch.gameObject.activeInHierarchy)
            {
                loginTypeSwitch.rect = new Rect(position, loginTypeSize.size);
                position.x += loginTypeSize.width + this.buttonSpacing;
            }
        }
    }
}
