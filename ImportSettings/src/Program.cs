/*
 * Imports or exports the login settings held by the shared LoginSettings.Instance, to or from a
 * file that is either plain or encrypted with a password. Main turns the arguments into a
 * direction, an encryption choice, a filename and an optional password. When no -u, -e or -d
 * option is given, the ".enc" extension decides encryption. An encrypted run prompts for the
 * password unless one was passed or -d was given. Import loads the file into the shared instance
 * and then saves it; export writes that instance's current state out.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using EvlaBex;

namespace ImportSettings
{
    internal class Program
    {
        /// <summary>
        /// Taken from the running assembly's name so the usage line shows whatever the executable
        /// is called.
        /// </summary>
        private static string ProgramName
        {
        get => Assembly.GetExecutingAssembly().GetName().Name;
        }

        private static void Usage()
        {
            Console.Out.WriteLine("AuthControl Desktop Import Settings");
            Console.Out.WriteLine("===================================\n");
            Console.Out.WriteLine("Usage:");
            Console.Out.WriteLine(ProgramName + " [-i|-x] [-u|-e|-d] - <filename> <password>\n");
            Console.Out.WriteLine("\t-i import the settings from the named file. This is the default if neither -i not -x is given.");
            Console.Out.WriteLine("\t-x export the settings to the named file.");
            Console.Out.WriteLine("\t-u the file will be unencrypted. This is the default unless the file extension is \".enc\"");
            Console.Out.WriteLine("\t-e the file will be encrypted with the password given. If no password is given, it will be prompted for.");
            Console.Out.WriteLine("\t-d the file will be encrypted using the default password.");
            Console.Out.WriteLine("\nIf no filename is given, this message is shown");
        }

        /// <summary>
        /// Reads keys without echoing them until Enter. Each accepted character appears as "*".
        /// Backspace writes backspace, space, backspace to erase the last star, and only does so
        /// when there is something to delete. Characters below 32 are dropped, and so are those
        /// from 295 up. Typing "ab", Backspace, "c" returns "ac"; pressing Enter at once returns
        /// "", which the callers replace with the default password.
        /// </summary>
        private static string ReadPassword()
        {
            StringBuilder pwd = new StringBuilder();
            ConsoleKeyInfo next = Console.ReadKey(true);
            while (next.Key != ConsoleKey.Enter)
            {
                if (next.Key == ConsoleKey.Backspace)
                {
                    if (pwd.Length > 0)
                    {
                        pwd.Remove(pwd.Length-1, 1);
                        Console.Write(next.KeyChar);
                        Console.Write(" ");
                        Console.Write(next.KeyChar);
                    }
                }
                else if (((next.KeyChar >= 32) && (next.KeyChar < 295)))
                {
                    pwd.Append(next.KeyChar);
                    Console.Write("*");
                }
                next = Console.ReadKey(true);
            }
            return pwd.ToString();
        }

        /// <summary>
        /// A missing file only prints a message. Any exception from either load path is caught
        /// without its details, and the method returns before Save, so no half-loaded settings are
        /// saved.
        /// </summary>
        private static void ImportSettings(string filename, bool encrypted = false, string password = "")
        {
            if (!File.Exists(filename))
            {
                Console.Out.WriteLine("The file \"" + filename + "\" does not exist.");
                return;
            }
            LoginSettings settings = LoginSettings.Instance;
            if (encrypted)
            {
                // Covers both null and the empty string from a blank prompt.
                if (string.IsNullOrEmpty(password))
                {
                    password = "<DEFAULT_PASSWORD>";
                }
                try
                {
                    settings.LoadFromFileEncrypted(filename, password);
                }
                catch { Console.Out.WriteLine("Error decrypting settings: please check your password and try again"); return; }
            }
            else
            {
                try
                {
                    settings.LoadFromFile(filename);
                }
                catch { Console.Out.WriteLine("Error importing settings: please check that your file is valid"); return; }
            }
            // Save runs only when the load above succeeded: both catch blocks print a message and
            // return.
            settings.Save();
        }

        /// <summary>
        /// Unlike import, this checks nothing first and catches nothing, so a failed write surfaces
        /// as an exception from Main.
        /// </summary>
        private static void ExportSettings(string filename, bool encrypted = false, string password = "")
        {
            LoginSettings settings = LoginSettings.Instance;
            if (encrypted)
            {
                if (string.IsNullOrEmpty(password))
                {
                    password = "<DEFAULT_PASSWORD>";
                }
                settings.SaveToFileEncrypted(filename, password, false, true);
            }
            else
                settings.SaveToFile(filename, false, true);
        }

        /// <summary>
        /// Options may start with "-" or "/", and only their second character counts, so "/xyz"
        /// acts as -x. Unknown letters are ignored, and a later option overrides an earlier one.
        /// </summary>
        private static void Main(string[] args)
        {
            bool bExport = false;
            // Null means no -u, -e or -d was given; it is resolved from the extension further
            // down.
            bool? encrypted = null;
            bool bPrompt = true;
            string filename = null;
            string password = null;
            foreach (string arg in args)
            {
                // A bare "-" or "/" is skipped rather than taken as the filename.
                if (arg.StartsWith("-") || arg.StartsWith("/"))
                {
                    if (arg.Length <= 1) continue;
                    switch (arg[1])
                    {
                        case 'i':
                            bExport = false;
                            break;
                        case 'x':
                            bExport = true;
                            break;
                        case 'u':
                            encrypted = false;
                            break;
                        case 'e':
                            encrypted = true;
                            // Because this sets prompting back on, an -e placed after a password
                            // argument makes the prompt replace that password.
                            bPrompt = true;
                            break;
                        case 'd':
                            encrypted = true;
                            bPrompt = false;
                            break;
                        default:
                            break;
                    }
                    continue;
                }
                // The first non-option argument is the filename and the second is the password;
                // any more are ignored.
                if (string.IsNullOrEmpty(filename))
                {
                    filename = arg;
                    continue;
                }
                if (password == null)
                {
                    password = arg;
                    // A password on the command line means no prompt is needed.
                    bPrompt = false;
                }
            }
            if (string.IsNullOrEmpty(filename))
            {
                Usage();
                return;
            }
            if (encrypted == null)
            {
                // The check ignores case, so "settings.ENC" counts as encrypted.
                encrypted = filename.ToLower().EndsWith(".enc");
            }
            // Prompting only ever happens for encrypted files; a blank answer falls back to the
            // default password inside the import or export method.
            if (encrypted.Value && bPrompt)
            {
                Console.Out.WriteLine("Please enter password. Enter blank to use default:");
                password = ReadPassword();
            }
            if (bExport)
            {
                ExportSettings(filename, encrypted.Value, password);
            }
            else
            {
                ImportSettings(filename, encrypted.Value, password);
            }
        }
    }
}
