/*
 * Exercises the login screen and two battle views by driving a scripted host frame by frame with
 * Frames, each step advancing 0.05 seconds. LoginSceneTests runs one static GameServer for the
 * whole run: a game port for connections and a separate HTTP port for messages. RemoteSettings,
 * PlayerPrefs, RcClient.Instance, Game.Instance and Host are process-wide, which is why the
 * assembly disables test parallelization. Each login test starts from the constructor's reset,
 * loads the Login level and asserts on screen state or server accounts. BattleTests build
 * TeamListDlg and TankRoleParamsView directly and read back what their rows, fills and texts
 * display.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Core;
using Example;
using GooglePlayGames;
using MMO.Client.Unity.Items;
using MMO.Common;
using MMO.Common.World.Rules;
using Reseption;
using Rules;
using StaticData;
using Stubs;
using UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LoginSceneTests
    {
        /// <summary>
        /// Static field initializers run in textual order before the static constructor, so s_port
        /// and s_httpPort already hold their ports when ServeMessages runs.
        /// </summary>
        private static readonly GameServer s_server = new GameServer();
        private static readonly int s_port = s_server.Listen(0);
        private static readonly int s_httpPort = FreePort();

        static LoginSceneTests()
        {
            s_server.ServeMessages(s_httpPort);
        }

        /// <summary>
        /// xUnit builds a new instance per test, so this resets shared static state before every
        /// test: no saved prefs, no Play Games id, an open server, and settings aimed at the two
        /// loopback ports.
        /// </summary>
        public LoginSceneTests()
        {
            PlayerPrefs.DeleteAll();
            PlayGamesPlatform.PlayerId = null;
            s_server.m_closed = false;
            RemoteSettings.Values["Server"] = "127.0.0.1:" + s_port;
            RemoteSettings.Values["Messages"] = "http://127.0.0.1:" + s_httpPort + "/";
            Host.LevelBuilder = UnityPlayer.BuildLevel;
        }

        /// <summary>
        /// Port 0 asks the OS for any free loopback port; the listener is stopped at once, so the
        /// port is free again, and the failure test uses one to reach an address where nothing
        /// listens.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Time is simulated: 20 frames make one second, so Frames(40) advances 2.0 seconds.
        /// </summary>
        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Host.Step(0.05f);
        }

        /// <summary>
        /// The first frame lets the loaded scene create its objects so the StartScreen can be
        /// found; the three further frames let the start-up sign-in move on before the caller
        /// asserts.
        /// </summary>
        private static StartScreen LoadLogin()
        {
            Application.LoadLevel("Login");
            Frames(1);
            var screen = UnityEngine.Object.FindObjectOfType<StartScreen>();
            Frames(3);
            return screen;
        }

        // The account has another password: the sign-in on start is refused.
        private static StartScreen LoadRefused(string player)
        {
            // The stored value is the hash of "secret", which is also what the password test
            // expects to find saved in password_v2.
            s_server.m_accounts[player] = MMO.Common.Utils.String.Hash("secret");
            PlayGamesPlatform.PlayerId = player;
            return LoadLogin();
        }

        private static bool Active(Component component) => component.gameObject.activeInHierarchy;

        /// <summary>
        /// One digit per form in the order input, enter, registration; for example "100" means only
        /// the password input form is showing.
        /// </summary>
        private static string Forms(StartScreen s) => string.Concat(new Component[] { s.m_input, s.m_enterForm, s.m_registrationForm }.Select(f => Active(f) ? 1 : 0));

        [Fact]
        public void SignInOnStartLogsInAsThePlayerOrTheDevice()
        {
            // With a Play Games id the server account is keyed by that id; with none, the next
            // block expects it keyed by the uid saved in prefs.
            PlayGamesPlatform.PlayerId = "player-7";
            Assert.Equal("Enter to game", LoadLogin().m_connectionProgress.Text);
            Assert.Equal(PlayerPrefs.GetString("GUID"), s_server.m_accounts["player-7"]);

            PlayerPrefs.DeleteAll();
            PlayGamesPlatform.PlayerId = null;
            LoadLogin();
            Assert.Equal("SelectCharacter", Application.loadedLevelName);
            Assert.Equal(PlayerPrefs.GetString("GUID"), s_server.m_accounts[PlayerPrefs.GetString("uid")]);
        }

        [Fact]
        public void PasswordLoginRefusesAWrongPasswordAndSavesARightOne()
        {
            var screen = LoadRefused("alice");
            screen.m_login.text = "alice";
            screen.m_password.text = "wrong";
            // A wrong password keeps the input form open and adds the invalid-login notice rather
            // than leaving the screen.
            screen.OnPressLoginFromPassword();
            Assert.True(Active(screen.m_input) && Active(screen.m_invalidLogin));

            screen.m_password.text = "secret";
            screen.m_savePassword.isOn = true;
            screen.OnPressLoginFromPassword();
            Frames(1);
            Assert.Equal("SelectCharacter", Application.loadedLevelName);
            // After a saved login, prefs hold the login name, the server's stored hash rather than
            // the typed text, and savepassw set to 1.
            Assert.Equal("alice " + s_server.m_accounts["alice"] + " 1", PlayerPrefs.GetString("login_v2") + " " + PlayerPrefs.GetString("password_v2") + " " + PlayerPrefs.GetInt("savepassw"));
        }

        [Fact]
        public void AccountIdLoginEnters()
        {
            LoadRefused("bob").OnPress_AccountID("account-42");
            Frames(1);
            Assert.Equal("SelectCharacter", Application.loadedLevelName);
            Assert.Equal(PlayerPrefs.GetString("GUID"), s_server.m_accounts["account-42"]);
        }

        [Fact]
        public void FailuresShowLoginFailedOrTheStartStateOrRestart()
        {
            // A closed server makes the start-up sign-in fail, which must show the login-failed
            // panel.
            s_server.m_closed = true;
            var screen = LoadRefused("carol");
            Assert.True(Active(screen.m_loginFauled));

            screen.m_startState.gameObject.SetActive(false);
            RcClient.Instance.Disconnect();
            Assert.True(Active(screen.m_startState));

            s_server.m_closed = false;
            Assert.True(RcClient.Instance.Connect());
            // Closing the connection under a client that believes it is connected makes the next
            // login press fail; the screen must still be up after 39 frames (1.95 s) and gone
            // after 41 (2.05 s).
            RcClient.Instance.Rc.Close();
            screen.OnPressLoginFromPassword();
            Frames(39);
            Assert.True(Active(screen));
            Frames(2);
            Assert.False(Active(screen));

            // Pointing the server setting at a port with no listener must leave the freshly loaded
            // screen inactive.
            RemoteSettings.Values["Server"] = "127.0.0.1:" + FreePort();
            Assert.False(Active(LoadLogin()));
        }

        [Fact]
        public void MessageOfTheDayShowsAndCloses()
        {
            s_server.m_message = "Double gold";
            var screen = LoadRefused("dave");
            // The message arrives over HTTP outside the frame loop, so this polls up to five real
            // seconds, sleeping 10 ms and stepping one frame per pass until the panel shows.
            for (var clock = Stopwatch.StartNew(); !Active(screen.m_message) && clock.ElapsedMilliseconds < 5000; Frames(1))
                Thread.Sleep(10);
            Assert.Equal("Double gold", screen.m_messageText.text);
            screen.OnPressCloseMessage();
            Assert.False(Active(screen.m_message));
        }

        [Fact]
        public void ControlsSwitchFormsOpenOptionsCancelAndQuit()
        {
            var screen = LoadRefused("erin");
            screen.OnPressShowLoginFromPassword();
            Assert.Equal("100", Forms(screen));
            screen.OnPressOpenRegistration();
            Assert.Equal("001", Forms(screen));
            screen.OnPressCloseRegistration();
            Assert.Equal("100", Forms(screen));
            screen.OnPressCloseLoginFromPassword();
            Assert.Equal("010", Forms(screen));
            // A Tab key press on the next frame hides all three forms, giving "000".
            Host.KeyDown = KeyCode.Tab;
            Frames(1);
            Assert.Equal("000", Forms(screen));

            screen.ShowOptionsDlg();
            // Unity names instantiated copies with a "(Clone)" suffix, so this finds the options
            // dialog created under the screen.
            Assert.Contains(screen.GetComponentsInChildren<Transform>(), t => t.gameObject.name == "m_optionsDlgPref(Clone)");

            // Cancelling drops the client's connection at once; the screen itself goes inactive
            // only on the following frame.
            screen.OnPressCancelLogin();
            Assert.Null(RcClient.Instance.Rc);
            Frames(1);
            Assert.False(Active(screen));

            Host.KeyDown = KeyCode.Escape;
            Frames(1);
            Assert.True(Host.Quit);
            // Host.Quit is static, so it is cleared here to keep later tests from seeing a quit
            // request.
            Host.Quit = false;
        }

        [Fact]
        public void LogPanelShowsEveryLogLine()
        {
            var screen = LoadRefused("frank");
            UnityEngine.Debug.Log("hello");
            Assert.StartsWith("\n Start\n ServerAddress:", screen.m_log.text);
            Assert.EndsWith("\n hello", screen.m_log.text);
        }
    }

    public class BattleTests
    {
        private static AvatarItem Avatar(string name, int team)
        {
            var avatar = new AvatarItem();
            avatar.SetProperty(ItemPropertiesName.Name, name);
            avatar.SetProperty(ItemPropertiesName.Team, team);
            return avatar;
        }

        /// <summary>
        /// Each row renders as "name kills/deaths Llevel", joined with commas in hierarchy order.
        /// </summary>
        private static string Rows(RectTransform list)
        {
            return string.Join(",", list.GetComponentsInChildren<InGameTeamListElement>()
                .Select(row => row.m_name.text + " " + row.m_kills.text + "/" + row.m_death.text + " L" + row.m_level.text));
        }

        [Fact]
        public void TeamListRowsFollowTeamsKillsAndDestruction()
        {
            var rules = new CTF();
            Game.Instance.Rules = rules;
            var me = Avatar("me", 1);
            rules.SetLocalPlayer(me);
            var dlg = Host.Create<TeamListDlg>();
            var hunter = Avatar("bot_1", 1);
            var rookie = Avatar("bot_2", 2);
            hunter.SetProperty(ItemPropertiesName.Xp, 300);
            foreach (var avatar in new[] { me, hunter, rookie })
                dlg.OnConnectPlayer(avatar);
            // The expected rows show bot_1 as Hunter and bot_2 as Rookie, with 300 xp giving level
            // 3 and the default giving level 1.
            Assert.Equal("me 0/0 L1,Hunter 0/0 L3", Rows(dlg.m_myTeamList));
            Assert.Equal("Rookie 0/0 L1", Rows(dlg.m_enamyTeamList));

            hunter.SetProperty(CTF.Property_ItemKills, 4);
            hunter.SetProperty(CTF.Property_ItemDeads, 2);
            hunter.SetProperty(ItemPropertiesName.Xp, 1000);
            hunter.SetProperty(ItemPropertiesName.Name, "bot_2");
            // After the changes the renamed row shows Rookie at level 5 from 1000 xp and, with 4
            // kills, is listed ahead of me.
            Assert.Equal("Rookie 4/2 L5,me 0/0 L1", Rows(dlg.m_myTeamList));

            // Moving the local player to team 2 swaps the lists: my team now holds the team-2
            // avatars and the enemy list holds the former teammate.
            me.SetProperty(ItemPropertiesName.Team, 2);
            Assert.Equal("me 0/0 L1,Rookie 0/0 L1", Rows(dlg.m_myTeamList));
            Assert.Equal("Rookie 4/2 L5", Rows(dlg.m_enamyTeamList));

            // A destroyed avatar's row is removed only after a frame passes.
            rookie.Destroy();
            LoginSceneTests.Frames(1);
            Assert.Equal("me 0/0 L1", Rows(dlg.m_myTeamList));
        }

        [Fact]
        public void TeamListShowFadesInAndOut()
        {
            Game.Instance.Rules = new BattleRules();
            var dlg = Host.Create<TeamListDlg>();
            dlg.Show(false);
            LoginSceneTests.Frames(5);
            // Under BattleRules the enemy team section stays hidden; the fade reaches 0.6 alpha
            // after one frame and full alpha after nine more.
            dlg.Show(true);
            Assert.False(dlg.m_enamyTeam.gameObject.activeInHierarchy);
            LoginSceneTests.Frames(1);
            Assert.Equal(0.6f, dlg.m_group.alpha, 3);
            LoginSceneTests.Frames(9);
            Assert.Equal(1f, dlg.m_group.alpha);

            Game.Instance.Rules = new CTF();
            // Switching to CTF makes Show re-enable the enemy section, and nine frames of fading
            // out deactivate the whole dialog.
            dlg.Show(false);
            Assert.True(dlg.m_enamyTeam.gameObject.activeInHierarchy);
            LoginSceneTests.Frames(9);
            Assert.False(dlg.gameObject.activeInHierarchy);
        }

        // The shown parts: fills by name and amount, texts with their colour.
        private static string Shown(params Component[] parts)
        {
            // Text parts render as their text plus "g" when the colour has any green, else "r";
            // any other part is cast to Image and renders as name=fill with up to two decimals,
            // and inactive parts are skipped.
            return string.Join(" ", parts.Where(part => part.gameObject.activeInHierarchy).Select(part => part is Text text
                ? text.text + (text.color.g > 0 ? "g" : "r") : part.gameObject.name + "=" + ((Image)part).fillAmount.ToString("0.##")));
        }

        [Fact]
        public void TankParamsShowValuesDifferencesAndGoldBadge()
        {
            var view = Host.Create<TankRoleParamsView>();
            view.CurrVehicle = new vehicle { hardness = 1000, damage = 100, speed = 50, attackspeed = 40, gold_mult = 1.5f };
            view.DiffVehicle = new vehicle { hardness = 800, damage = 120, speed = 50, attackspeed = 40 };
            view.UpdateView();
            // Hardness 1000 shows as a 0.5 fill and attack speed 40 as 0.4, and gold_mult 1.5
            // shows the badge text x1.5.
            Assert.Equal("m_rpHpFill=0.5 1000r m_rpAttackSpeedFill=0.4 40r x1.5r",
                Shown(view.m_rpHpFill, view.m_rpHpValue, view.m_rpAttackSpeedFill, view.m_rpAttackSpeedValue, view.m_bonusX));
            // Hardness falling from 1000 to 800 uses the Sub fill and a green +200, while damage
            // rising from 100 to 120 uses the Add fill and a red -20; equal speeds show no
            // difference parts.
            Assert.Equal("m_rpHpFillSub=0.6 +200g", Shown(view.m_rpHpFillAdd, view.m_rpHpFillSub, view.m_rpHpValueAdd));
            Assert.Equal("m_rpDamageFillAdd=0.6 -20r", Shown(view.m_rpDamageFillAdd, view.m_rpDamageFillSub, view.m_rpDamageValueAdd));
            Assert.Empty(Shown(view.m_rpSpeedFillAdd, view.m_rpSpeedFillSub, view.m_rpSpeedValueAdd));

            // Clearing the gold multiplier must hide the bonus view on the next update.
            view.CurrVehicle.gold_mult = null;
            view.UpdateView();
            Assert.False(view.m_bonusView.gameObject.activeInHierarchy);
        }
    }
}
