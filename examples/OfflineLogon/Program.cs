/*
 * A command-line tool whose mode is picked by the first argument together with the exact argument
 * count. "enrol" loads an OATH XML file into the user's offline OATH settings and stores the given
 * password in the user's password cache. "logon" checks a code against that offline data and
 * prints the cached password only when the code is accepted.
 */
using System;
using System.Xml;
using EvlaBex;

namespace OfflineLogon
{
    /// <summary>
    /// Does the logon provider's part in EvlaBex's offline jobs: enrol keeps a user's OATH seed and
    /// password after an online logon, logon checks a code offline and gives the cached password.
    /// </summary>
    internal class Program
    {
        private static void Usage()
        {
            Console.Out.WriteLine("Usage:");
            Console.Out.WriteLine("\tOfflineLogon enrol <user> <oath.xml> <password>");
            Console.Out.WriteLine("\tOfflineLogon logon <user> <code>");
        }

        private static void Enrol(string user, string oathFile, string password)
        {
            XmlDocument oathXml = new XmlDocument();
            oathXml.Load(oathFile);
            // The user's existing offline OATH settings are fetched first, the file's root element
            // is imported into them, and only then are they stored.
            OfflineOathSettings oath = OfflineOathSettings.GetOfflineOathForUser(user);
            oath.ImportFromXml(oathXml.DocumentElement);
            oath.Store();

            PasswordCache cache = PasswordCache.GetCacheForUser(user);
            cache.Password = password;
            cache.Store();
            Console.Out.WriteLine("Enrolled " + user);
        }

        private static void Logon(string user, string code)
        {
            OfflineOathAuthenticator authenticator = OfflineOathAuthenticator.GetOfflineOathForUser(user);
            // A null authenticator means the user was never enrolled, so the password cache is
            // never read for them.
            if (authenticator == null)
            {
                Console.Out.WriteLine(user + " has no offline data");
                return;
            }
            if (authenticator.Authenticate(code))
            {
                PasswordCache cache = PasswordCache.GetCacheForUser(user);
                // Load reads the stored cache before Password is printed; without it the value
                // would come from a cache that was never loaded.
                cache.Load();
                Console.Out.WriteLine("accepted, password: " + cache.Password);
            }
            else
            {
                Console.Out.WriteLine("rejected");
            }
        }

        private static void Main(string[] args)
        {
            // Any other combination prints the usage text, for example "logon user" with two
            // arguments.
            if (args.Length == 4 && args[0] == "enrol")
            {
                Enrol(args[1], args[2], args[3]);
            }
            else if (args.Length == 3 && args[0] == "logon")
            {
                Logon(args[1], args[2]);
            }
            else
            {
                Usage();
            }
        }
    }
}
