// Stand-in for the game's chat: keeps every broadcast line.
using System.Collections.Generic;

namespace RoR2
{
    public static class Chat
    {
        // [driver-facing]
        public static readonly List<string> messages = new List<string>();

        public static void ServerAttemptBroadcastChat(string message)
        {
            messages.Add(message);
        }
    }
}
