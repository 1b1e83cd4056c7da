/*
 * Keeps world objects as bags of named properties and raises events when one is set or the object
 * is destroyed. Avatars read their xp and their capture-the-flag kill and death counts from those
 * properties. BattleRules wraps an item as the local player and turns a change of that item's Team
 * property into onChangeLocalPlayerTeam. Game is a singleton that loads key=value strings from an
 * embedded resource and maps xp to a level number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MMO.Client.Unity.Items;
using MMO.Common;
using UnityEngine;

namespace MMO.Common
{
    public static class ItemPropertiesName
    {
        public const string Name = "Name";
        public const string Xp = "Xp";
        public const string Team = "Team";
    }
}

namespace MMO.Client.Unity.Items
{
    // An object of the world; its properties are kept by name and reach the client through SetProperty.
    public class Item
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public event Action<Item, string, object> PropertyChanged;
        public event Action<Item> OnDestroy;

        public string Name => GetProperty<string>(ItemPropertiesName.Name);
        public int Team => GetProperty<int>(ItemPropertiesName.Team);

        public T GetProperty<T>(string name)
        {
            // A missing name gives default(T), such as null or 0. A stored value of another type
            // throws InvalidCastException, so a boxed long read as int fails.
            return m_properties.TryGetValue(name, out object value) ? (T)value : default(T);
        }

        public void SetProperty(string name, object value)
        {
            m_properties[name] = value;
            // Raised after storing and on every call, even when the value is unchanged.
            PropertyChanged?.Invoke(this, name, value);
        }

        public void Destroy()
        {
            OnDestroy?.Invoke(this);
        }
    }

    public class AvatarItem : Item
    {
        public int Xp => GetProperty<int>(ItemPropertiesName.Xp);
        public int KillsStats => GetProperty<int>(MMO.Common.World.Rules.CTF.Property_ItemKills);
        public int DeathStats => GetProperty<int>(MMO.Common.World.Rules.CTF.Property_ItemDeads);
    }
}

namespace MMO.Common.World.Rules
{
    // Capture the flag: two teams.
    public class CTF : global::Rules.BattleRules
    {
        public const string Property_ItemKills = "CTF.Kills";
        public const string Property_ItemDeads = "CTF.Deads";

        public override bool HaveEnamyTeam => true;
    }
}

namespace Rules
{
    public class Player
    {
        public Player(Item item)
        {
            Item = item;
        }

        public Item Item { get; private set; }
    }

    // The rules of the battle that the player is in.
    public class BattleRules
    {
        public event Action onChangeLocalPlayerTeam;

        public Player LocalPlayer { get; private set; }
        public virtual bool HaveEnamyTeam => false;

        public void SetLocalPlayer(Item item)
        {
            LocalPlayer = new Player(item);
            item.PropertyChanged += (changed, name, value) =>
            {
                // A handler left on an earlier item stays subscribed but stops firing, because it
                // compares against the current LocalPlayer.Item.
                if (changed == LocalPlayer.Item && name == ItemPropertiesName.Team)
                    onChangeLocalPlayerTeam?.Invoke();
            };
        }
    }
}

namespace Core
{
    public class Game
    {
        // The xp that each level needs, from level 1.
        private static readonly int[] s_levelXp = { 0, 100, 300, 600, 1000, 1500, 2100, 2800, 3600, 4500 };
        private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

        private Game()
        {
            // If Strings.txt is not embedded, the stream is null and the StreamReader constructor
            // throws, so the first use of Game.Instance fails.
            using (var reader = new StreamReader(typeof(Game).Assembly.GetManifestResourceStream("Strings.txt")))
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    string[] pair = line.Split('=', 2);
                    // Lines without '=' are skipped, a later duplicate key wins, and a value may
                    // itself contain '='.
                    if (pair.Length == 2)
                        m_strings[pair[0]] = pair[1];
                }
        }

        public static Game Instance { get; } = new Game();

        // Null outside a battle.
        public global::Rules.BattleRules Rules { get; set; }

        public string LocalizeString(string key)
        {
            return key != null && m_strings.TryGetValue(key, out string text) ? text : key;
        }

        public static string Xp2LevelName(int xp)
        {
            // For 350 xp the entries 0, 100 and 300 are reached, giving "3". 0 xp gives "1", 4500
            // or more gives "10", and negative xp gives "0".
            return s_levelXp.Count(needed => xp >= needed).ToString();
        }
    }
}

namespace EntryPoint
{
    public static class AppEntry
    {
        public static void DestroyGameObject(GameObject go, float delay)
        {
            UnityEngine.Object.Destroy(go, delay);
        }
    }
}
