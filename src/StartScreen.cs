/*
 * Drives the login screen. Start reads the server address from remote settings, then StartImpl
 * prepares preferences, error marks and the connection-state callback before signing in to Google
 * Play Games. Either sign-in outcome produces a login, with the device GUID as password.
 * ConnectToServerFromNative connects the RcClient, or, if already connected, goes straight to
 * RcClient_OnChangeConnectState. On ESTABLISHED that handler sends the login request from
 * m_strLogin, m_strPassword and m_eLoginFrom, so those fields must be set before any connect.
 * Login_Response loads the SelectCharacter scene on success, or shows an error panel or reloads
 * this scene on failure.
 */
using MMO.Common.Operations.Login;
using Reseption;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using MMO.Common.Utils;
using Core;
using UnityEngine.Advertisements;
using UnityEngine.Analytics;
using MMO.Common;
using MMO.Client.Unity.Operations;
using Fabric.Answers;
using MMO.Client.Unity.Items;
using MMO.Client.Unity;
using MMO.Client.Unity.Reseption;
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityEngine.SocialPlatforms;
using GooglePlayGames.BasicApi.SavedGame;
using UI.Elements;

namespace UI
{
    // Google Play Game
    public class StartScreen : MonoBehaviour
    {
        public InputField m_login;
        public InputField m_password;
        public Transform m_startState;
        public Transform m_connectingState;
        public Transform m_loginFauled;
        public Transform m_optionsDlgPref;
        public Transform m_input;

        public Transform m_errorGc;
        public Transform m_errorPg;

        public Transform m_login2Pg;
        public Transform m_login2Gc;
        public Transform m_login2Reseption;
        public Transform m_invalidLogin;

        //v2
        public Transform m_enterForm;
        public Transform m_registrationForm;
        public InputField m_regLogin;
        public InputField m_regPassword;
        public InputField m_regPasswordCopy;
        public Transform m_errorEmail;
        public Transform m_errorPassword;
        public Transform m_message;
        public Text m_messageText;
        public Toggle m_savePassword;
        public Transform m_connectFauledDlg;

        public ProgressBar m_connectionProgress;
        public  Text m_log;
        private string m_email;

        private Utils.IAP m_inapp;

        public void OnPressLoginFromNative()
        {
            Debug.Log("OnPressLoginFromNative");
            StartCoroutine(OnUMConnect());            
        }

        /// <summary>
        /// Waits one frame, activates the Play Games platform and authenticates the local user. The
        /// callback only chooses the login identity, so both a successful and a failed sign-in
        /// still end in a server connection attempt.
        /// </summary>
        private IEnumerator OnUMConnect()
        {
            Debug.Log("OnUMConnect");
            yield return null;
            PlayGamesPlatform.Activate();
            Social.localUser.Authenticate
                ((bool success) => 
            {
                if (success)
                {
                    UM_OnPlayerConnected();
                }
                else
                {
                    UM_OnPlayerDisconnected();
                }
            });

        }

        
        /// <summary>
        /// Each of these form handlers leaves exactly one of the password input, enter form and
        /// registration form visible. Closing registration returns to the password input, not to
        /// the enter form.
        /// </summary>
        public void OnPressShowLoginFromPassword()
        {
            m_input.gameObject.SetActive(true);
            m_enterForm.gameObject.SetActive(false);
            m_registrationForm.gameObject.SetActive(false);
        }

        public void OnPressCloseLoginFromPassword()
        {
            m_input.gameObject.SetActive(false);
            m_enterForm.gameObject.SetActive(true);
            m_registrationForm.gameObject.SetActive(false);
        }

        public void OnPressOpenRegistration()
        {
            m_input.gameObject.SetActive(false);
            m_enterForm.gameObject.SetActive(false);
            m_registrationForm.gameObject.SetActive(true);
        }

        public void OnPressCloseRegistration()
        {
            m_input.gameObject.SetActive(true);
            m_enterForm.gameObject.SetActive(false);
            m_registrationForm.gameObject.SetActive(false);
        }

        public void OnPressCloseMessage()
        {
            m_message.gameObject.SetActive(false);
        }

        public void OnOpenEveryPlay()
        {
        }

        /// <summary>
        /// Hides the two login2 panels, the reception panel and the password input before a
        /// connection attempt starts.
        /// </summary>
        private void ChangeState(ELoginState state)
        {
            m_login2Gc.gameObject.SetActive(false);
            m_login2Pg.gameObject.SetActive(false);

            m_login2Reseption.gameObject.SetActive(false);
            m_input.gameObject.SetActive(false);
        }
        /// <summary>
        /// Records which path started the login. Login_Response uses it to decide whether to store
        /// the typed login and which form to reopen on INVALID_LOGIN. Only OnPressLoginFromPassword
        /// assigns it in this class.
        /// </summary>
        private ELoginFrom m_eLoginFrom;
        private string m_strLogin;
        private string m_strPassword;
        public void OnPressLoginFromPassword()
        {
            m_eLoginFrom = ELoginFrom.FROM_LOGIN;
            m_strLogin = m_login.text;
            // Only the hash of the typed password is kept and sent. The same hash is what
            // Login_Response may store under "password_v2".
            m_strPassword = MMO.Common.Utils.String.Hash(m_password.text);
            ChangeState(ELoginState.TO_RC);
            // When the client is already connected, the ESTABLISHED handler is called directly so
            // the login request goes out over the existing connection. If Connect returns false,
            // the scene is reloaded to start the flow over.
            if(RcClient.Instance.ConnectState != MMO.Client.Unity.Reseption.ERcConnectState.ESTABLISHED)
            {
                if (!RcClient.Instance.Connect())
                    OnPressRefrash();
            }else
                RcClient_OnChangeConnectState(MMO.Client.Unity.Reseption.ERcConnectState.ESTABLISHED);
        }

        public void OnPressRefrash()
        {
            // Reloading the current scene resets the screen; Start then runs again and repeats the
            // whole sign-in and connect sequence.
            Application.LoadLevel(Application.loadedLevelName);
        }

        public void OnPressUpdate()
        {
            Application.OpenURL("https://play.google.com/store/apps/details?id=com.example.ClashOfTanks");
        }

        public void OnPressCancelLogin()
        {
            Application.LoadLevel(Application.loadedLevelName);
            RcClient.Instance.Disconnect();
        }

        public void ShowOptionsDlg()
        {
            Transform t = Instantiate(m_optionsDlgPref);
            t.SetParent(transform, false);
        }

        /// <summary>
        /// Hides the start panel while connecting and shows it otherwise. The two error marks are
        /// cleared only when a connection begins, so a disconnect leaves them as they were.
        /// </summary>
        private void SetConnectingState(bool bConnecting)
        {
            if (bConnecting)
            {
                m_errorGc.gameObject.SetActive(false);
                m_errorPg.gameObject.SetActive(false);
            }
            m_startState.gameObject.SetActive(!bConnecting);
            
        }
        
        private void SetConnectionProgress(string name, float progress)
        {
            m_connectionProgress.Text = name;
            m_connectionProgress.Value = progress;
        }

        /// <summary>
        /// Hooks the on-screen log first so every later message reaches m_log. It then clears
        /// RcClient.Instance and begins the chain CheckRouter, StartImpl, native sign-in.
        /// </summary>
        void Start()
        {
            Application.logMessageReceived += HandleLog;
            Debug.Log("Start");
            RcClient.Instance = null;

            SetConnectionProgress("Find server", .0f);
            CheckRouter();
        }

        /// <summary>
        /// Appends every Unity log message, without its stack trace, to m_log as a new line.
        /// OnDestroy removes this handler.
        /// </summary>
        void HandleLog(string logString, string stackTrace, LogType type)
        {
            m_log.text += "\n " + logString;
        }

        private void StartImpl()
        {
            Debug.Log("Start Impl");
            // If the connection-failed dialog is already showing, setup stops here: the
            // connection-state callback is not subscribed and sign-in is not started.
            if (m_connectFauledDlg.gameObject.activeInHierarchy) return;
            // Creates a per-install GUID once. It is reused as the password for every
            // account-based login.
            if (!PlayerPrefs.HasKey("GUID"))
            {
                PlayerPrefs.SetString("GUID", Guid.NewGuid().ToString());
                PlayerPrefs.Save();
            }

            // The toggle is on only when the stored flag equals 1; Login_Response writes the flag
            // back after a password or registration login.
            m_savePassword.isOn = PlayerPrefs.GetInt("savepassw", 0) == 1;

            Application.targetFrameRate = 60;
            
            // s_error is static, so an error mark chosen before a scene reload is still shown when
            // this screen starts again.
            if (s_error == EError.GC_DISCONNECT)
                m_errorGc.gameObject.SetActive(true);
            else if (s_error == EError.PG_DISCONNECT)
                m_errorPg.gameObject.SetActive(true);
            m_loginFauled.gameObject.SetActive(false);
            m_connectFauledDlg.gameObject.SetActive(false);

            // Init network callback reception        
            RcClient.Instance.OnChangeConnectState += RcClient_OnChangeConnectState;
            m_invalidLogin.gameObject.SetActive(false);
            m_errorEmail.gameObject.SetActive(false);
            StartCoroutine(CheckMessage());

            GameSettings.ApplySound();
            GameSettings.ApplyRenderQuality();

            OnPressLoginFromNative();

            
        }

        private void CheckRouter()
        {
            // Uses the remote "Server" value, falling back to the built-in address. It is set
            // before StartImpl leads to the first Connect call.
            RcClient.Settings.ServerAddress = RemoteSettings.GetString("Server", "203.0.113.10:5041");
            Debug.Log("ServerAddress:" + RcClient.Settings.ServerAddress);
            Debug.Log("DeterminatedServerAddress:" + RcClient.Settings.DeterminatedServerAddress);
            SetConnectionProgress("Initialize game services", .1f);
            StartImpl();
        }

        /// <summary>
        /// Polls until the request finishes, yielding once per loop. Only a body longer than one
        /// character is shown, so an empty or single-character reply leaves the message panel
        /// hidden.
        /// </summary>
        private IEnumerator CheckMessage()
        {
            WWW www = new WWW(RemoteSettings.GetString("Messages", "http://messages.example/rest/11/message"));
            while (!www.isDone)
            {
                yield return (www);
            }
            if (www.text.Length > 1)
            {
                m_message.gameObject.SetActive(true);
                m_messageText.text = www.text;
            }
            www.Dispose();
        }




        /// <summary>
        /// Logs in with the given id as login and the device GUID as password, using the same
        /// connect path as the Play Games flow.
        /// </summary>
        public void OnPress_AccountID(string uid)
        {
            m_strLogin = uid;
            m_strPassword = PlayerPrefs.GetString("GUID");
            ConnectToServerFromNative();
        }

        private void UM_OnPlayerConnected()
        {
            

            SetConnectionProgress("Initialize player data", .3f);
            Debug.Log("UM-Player Connected");
            string uid = Social.localUser.id;
            Debug.Log("GooglePlayManager.Instance.player.playerId = " + uid);
            // A previously stored uid takes priority over the Play Games id, so the device keeps
            // one login. For example, a stored "abc" and a player id "xyz" log in as "abc". The
            // chosen uid is then saved.
            uid = PlayerPrefs.GetString("uid", uid);
            m_strLogin = uid;
            m_strPassword = PlayerPrefs.GetString("GUID");
            PlayerPrefs.SetString("uid", uid);
            PlayerPrefs.Save();

            ConnectToServerFromNative();
        }

        private void UM_OnPlayerDisconnected()
        {
            Debug.Log("Game Center Disconnected");
            Debug.Log("Try connect without game center");
            SetConnectionProgress("Init player data", .3f);
            // Reuses the stored uid when one exists. On first run a fresh GUID becomes the uid and
            // is saved, so later runs log in as the same account.
            string dv = PlayerPrefs.GetString("uid", Guid.NewGuid().ToString());
            m_strLogin = dv;
            m_strPassword = PlayerPrefs.GetString("GUID");
            PlayerPrefs.SetString("uid", dv);
            PlayerPrefs.Save();
            ConnectToServerFromNative();
        }

        private void ConnectToServerFromNative()
        {
            Debug.Log("ConnectToServerFromNative");
            Analytics.CustomEvent("StartConnecting");
            // Same connect-or-reuse logic as the password path; a failed Connect call reloads the
            // scene.
            if (RcClient.Instance.ConnectState != MMO.Client.Unity.Reseption.ERcConnectState.ESTABLISHED)
            {
                SetConnectionProgress("Connecting to server", .7f);
                if (!RcClient.Instance.Connect())
                    OnPressRefrash();
            }
            else
                RcClient_OnChangeConnectState(MMO.Client.Unity.Reseption.ERcConnectState.ESTABLISHED);
        }

        /// <summary>
        /// Unsubscribes both handlers so this destroyed screen is no longer called back by the
        /// RcClient instance or the Unity log after a scene change.
        /// </summary>
        void OnDestroy()
        {
            RcClient.Instance.OnChangeConnectState -= RcClient_OnChangeConnectState;
            Application.logMessageReceived -= HandleLog;
        }

        private void RcClient_OnChangeConnectState(ERcConnectState state)
        {
            switch (state)
            {
                case ERcConnectState.ESTABLISHED:
                    Analytics.CustomEvent("StartLogin");
                    SetConnectingState(true);
                    SetConnectionProgress("Login to server", .9f);
                    // The device string joins model, memory size in megabytes and OS with "|", for
                    // example "<model>|3000|<os>". The boolean argument is true for every login
                    // source except FROM_LOGIN.
                    MMO.Client.Unity.Operations.Login.SendRequest(RcClient.Instance.Rc, m_strLogin, m_strPassword,
                        m_email, string.Empty,
                        SystemInfo.deviceModel + "|" +
                        SystemInfo.systemMemorySize + "|" + SystemInfo.operatingSystem,
                         m_eLoginFrom, m_eLoginFrom != ELoginFrom.FROM_LOGIN, Login_Response);                    
                    break;
                case ERcConnectState.DISCONNECT:
                    SetConnectingState(false);
                    // A disconnect shows the start panel again and reports a failed login with the
                    // network reachability and system language.
                    Fabric.Answers.Answers.LogLogin("guid", false, new Dictionary<string, object>
                                {
                                    { "error", "DISCONNECT"},
                                    { "internet", Application.internetReachability.ToString()},
                                    { "location", Application.systemLanguage.ToString()},
                                });
                    break;
                case ERcConnectState.CONNECTING:
                    SetConnectingState(true);
                    break;
            }
        }

        private void Login_Response(MMO.Common.IOperationHandler handler, MMO.Common.EOpRet retCode)
        {
            var myHandler = handler as MMO.Client.Unity.Operations.Login.Handler;
            // Success needs both the operation return code and the server's login type to be
            // SUCCESS. Any other combination takes the failure branch, which also reads
            // myHandler.Response.
            if (retCode == MMO.Common.EOpRet.SUCCESS && myHandler.Response.m_eLoginType == MMO.Common.Operations.ELoginType.SUCCESS)
            {
                Analytics.CustomEvent("LoginSuccess");
                Debug.Log("Login SUCCESS");
                m_loginFauled.gameObject.SetActive(false);
                // Only password and registration logins persist credentials: the text of m_login,
                // plus either the hashed password or an empty string, depending on the toggle.
                if (m_eLoginFrom == ELoginFrom.FROM_LOGIN || m_eLoginFrom == ELoginFrom.FROM_REGISTER)
                {
                    PlayerPrefs.SetString("login_v2", m_login.text);

                    if (m_savePassword.isOn)
                        PlayerPrefs.SetString("password_v2", m_strPassword);
                    else
                        PlayerPrefs.SetString("password_v2", string.Empty);

                    PlayerPrefs.SetInt("savepassw", m_savePassword.isOn ? 1 : 0);
                    PlayerPrefs.Save();
                }
                SetConnectionProgress("Enter to game", 1f);
                Application.LoadLevel("SelectCharacter");
                gameObject.SetActive(false);
            }
            else
            {
                Analytics.CustomEvent("LoginFailed");
                SetConnectionProgress("Login failed", 0f);
                Debug.Log("Login FAULED, code:" + retCode.ToString());
                // INVALID_LOGIN reopens the form that was used, with its error mark. CLOSED shows
                // the login-failed panel. Every other failure reloads the scene after two seconds.
                if (myHandler.Response.m_eLoginType == MMO.Common.Operations.ELoginType.INVALID_LOGIN)
                {
                    if (m_eLoginFrom == ELoginFrom.FROM_LOGIN)
                    {
                        m_input.gameObject.SetActive(true);
                        m_invalidLogin.gameObject.SetActive(true);
                    }
                    else if (m_eLoginFrom == ELoginFrom.FROM_REGISTER)
                    {
                        m_registrationForm.gameObject.SetActive(true);
                        m_errorEmail.gameObject.SetActive(true);
                    }
                    SetConnectingState(false);
                }
                else if(myHandler.Response.m_eLoginType == MMO.Common.Operations.ELoginType.CLOSED)
                {
                    SetConnectingState(false);
                    m_loginFauled.gameObject.SetActive(true);
                }else
                    Invoke("RestartScene", 2f);
                Fabric.Answers.Answers
                    .LogLogin("guid", false, new Dictionary<string, object>
                            {
                                { "error", retCode.ToString()},
                                { "internet", Application.internetReachability.ToString()},
                            });
            }
        }

        private void RestartScene()
        {
            Application.LoadLevel(Application.loadedLevelName);
        }

        private static EError s_error = EError.DEFAULT;


        void Update()
        {
            // Escape quits the application. Tab flips the enter form based on activeInHierarchy,
            // so it is activated when it or any parent is inactive.
            if (Input.GetKeyDown(KeyCode.Escape))
                Application.Quit();
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                m_enterForm.gameObject.SetActive(!m_enterForm.gameObject.activeInHierarchy);
            }
             
        }
    }
}
