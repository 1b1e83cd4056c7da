// Plays the Unity player's part for the login scene: builds the level, runs frames in real time and
// takes the player's input from standard input, one line at a time (README.md).
using System;
using System.Diagnostics;
using System.Threading;
using GooglePlayGames;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class UnityPlayer
    {
        // The login level as saved: a StartScreen, its message text inside the message, dialogs hidden.
        public static void BuildLevel(string name)
        {
            // Any level but Login stays empty, so after loading it PrintScreen shows only the
            // level name.
            if (name != "Login")
                return;
            var screen = Host.Create<StartScreen>();
            // Create places every field's object under the screen. Moving the text under m_message
            // means hiding the message also hides its text, since activeInHierarchy follows
            // parents.
            screen.m_messageText.transform.SetParent(screen.m_message, false);
            foreach (var hidden in new Component[] { screen.m_connectFauledDlg, screen.m_message, screen.m_input, screen.m_registrationForm })
                hidden.gameObject.SetActive(false);
        }

        public static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Every other argument is key=value for RemoteSettings, split at the first '='
                // only, so a=b=c stores b=c under a. An argument without '=' throws at setting[1].
                string[] setting = args[i].Split('=', 2);
                if (args[i] == "--player")
                    PlayGamesPlatform.PlayerId = args[++i];
                else
                    RemoteSettings.Values[setting[0]] = setting[1];
            }
            // Must be set before the first Step, which runs the pending LoadLevel and calls this
            // builder.
            Host.LevelBuilder = BuildLevel;
            Application.LoadLevel("Login");
            // The line starts empty, so the first pass presses nothing and prints the opening
            // screen. The loop ends at end of input or once Application.Quit sets Host.Quit.
            for (string line = string.Empty; line != null && !Host.Quit; line = Console.ReadLine())
            {
                try
                {
                    Press(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Can't do '" + line + "': " + e.Message);
                }
                // Gives each input line about 500 ms of real time with each step a fixed 1/60 s,
                // so roughly 30 frames pass and short delays and coroutines can advance.
                for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 500 && !Host.Quit;)
                {
                    Thread.Sleep(1000 / 60);
                    Host.Step(1f / 60);
                }
                PrintScreen();
            }
        }

        private static void Press(string line)
        {
            var screen = UnityEngine.Object.FindObjectOfType<StartScreen>();
            string[] words = line.Split(' ', 2);
            string[] assignment = line.Split('=', 2);
            if (line.Length == 0)
                return;
            // A key press lasts one frame, since Step clears Host.KeyDown at its end.
            if (words[0] == "key")
                Host.KeyDown = Enum.Parse<KeyCode>(words[1]);
            else if (assignment.Length == 2 && !assignment[0].Contains(' '))
            {
                object field = typeof(StartScreen).GetField(assignment[0]).GetValue(screen);
                if (field is InputField input)
                    input.text = assignment[1];
                else
                    ((Toggle)field).isOn = bool.Parse(assignment[1]);
            }
            else
            {
                var method = typeof(StartScreen).GetMethod(words[0]);
                // A method with parameters gets the rest of the line as its one argument, so "Foo
                // a b" passes "a b".
                method.Invoke(screen, method.GetParameters().Length == 0 ? null : new object[] { words.Length > 1 ? words[1] : string.Empty });
            }
        }

        private static void PrintScreen()
        {
            var screen = UnityEngine.Object.FindObjectOfType<StartScreen>();
            if (screen != null)
                foreach (var t in screen.GetComponentsInChildren<Transform>())
                {
                    string text = t.GetComponent<Text>()?.text ?? t.GetComponent<InputField>()?.text;
                    Console.WriteLine("  " + t.gameObject.name + (string.IsNullOrEmpty(text) ? string.Empty : ": " + text.Replace("\n", " |")));
                }
            Console.WriteLine("level: " + Application.loadedLevelName);
        }
    }
}
