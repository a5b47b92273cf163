using System;
using MeldaRel.Networking;

namespace NetworkingExample {
    /// <summary>
    /// Usage: NetworkingExample.exe URL [PATTERN] [path=value ...]
    /// Opens the shared dictionary at URL, prints every change under PATTERN (default "*"),
    /// sets the path=value pairs, then runs until Enter is pressed.
    /// </summary>
    static class Program {
        static void Main(string[] args) {
            if (args.Length < 1) {
                Console.WriteLine("usage: NetworkingExample.exe tcp://localhost:name [pattern] [path=value ...]");
                return;
            }
            int next = 1;
            string pattern = "*";
            if (args.Length > 1 && args[1].IndexOf('=') < 0) pattern = args[next++];

            using (SharedDictionary sd = new SharedDictionary()) {
                sd.Url = args[0];
                sd.Open();
                Subscription sub = new Subscription();
                sub.Notified += delegate(object sender, SubscriptionEventArgs e) {
                    Console.WriteLine("{0} {1} = {2}", e.Reason, e.Path, e.Value);
                };
                sub.Pattern = pattern;
                sub.Dictionary = sd;
                for (; next < args.Length; next++) {
                    int eq = args[next].IndexOf('=');
                    sd[args[next].Substring(0, eq)] = args[next].Substring(eq + 1);
                }
                Console.ReadLine();
            }
        }
    }
}
