// Stand-in for the Google Play Games plug-in (GooglePlayGames, .BasicApi, .BasicApi.SavedGame): the
// Play Games user signs in as the player id that the host gives and fails when it has none.
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
    public class PlayGamesPlatform
    {
        // Stand-in only: the player signed in to Play Games on this device, given by the host.
        public static string PlayerId { get; set; }

        public static void Activate() => Social.localUser = new PlayGamesLocalUser();
    }

    public class PlayGamesLocalUser : ILocalUser
    {
        public string id => PlayGamesPlatform.PlayerId;

        public void Authenticate(Action<bool> callback) => callback(id != null);
    }
}

namespace GooglePlayGames.BasicApi
{
    // The scripts only name this namespace.
    public class PlayGamesClientConfiguration
    {
    }
}

namespace GooglePlayGames.BasicApi.SavedGame
{
    // The scripts only name this namespace.
    public interface ISavedGameClient
    {
    }
}
