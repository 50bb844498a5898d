// Stand-in for Steamworks.NET: with no Steam client here, the local Steam user is the user of this machine.
using System;

namespace Steamworks
{
    public static class SteamFriends
    {
        public static string GetPersonaName()
        {
            return Environment.UserName;
        }
    }
}
