// Stand-in for the WillMob.Stat statistics service, which can't be reached from here: a session is
// opened and ended, each printing one line; nothing is sent anywhere.
using System;

namespace WillMob.Stat
{
    public static class Service
    {
        private static string _session;

        public static void Startup(string appId, string version, int interval)
        {
            _session = appId + " " + version;
            Console.WriteLine("[WillMob.Stat] session opened: " + _session);
        }

        public static void Closing()
        {
            Console.WriteLine("[WillMob.Stat] session closed: " + _session);
            _session = null;
        }
    }
}
