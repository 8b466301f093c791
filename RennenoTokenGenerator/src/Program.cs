/*
 * Prompts for a word and prints the MD5 digest of its UTF-8 bytes as lowercase hexadecimal, or a
 * notice if no word was entered.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace RennenoTokenGenerator
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.Title = "Renneno Token Generator";
            Console.SetWindowSize(50, 15);
            Console.SetBufferSize(50, 15);

            Console.WriteLine("################################################");
            Console.WriteLine("#                                              #");
            Console.WriteLine("#            Renneno Token Generator            #");
            Console.WriteLine("#                                              #");
            Console.WriteLine("################################################");

            Console.Write("\nEnter the word: ");
            string word = Console.ReadLine();

            // ReadLine returns null once input has ended, so both null and an empty line skip
            // hashing, while a line of only spaces is still hashed.
            if (!string.IsNullOrEmpty(word))
            {
                string md5Hash = GetMd5Hash(word);
                Console.WriteLine("\nRenneno Token: " + md5Hash);
            }
            else
            {
                Console.WriteLine("\n############ TOKEN NOT CREATED #############");
            }
            Console.Write("\nPass any key to exit...");

            // Holds the window open until a key is pressed.
            Console.ReadKey();

        }

        /// <summary>
        /// The same input always yields the same 32-character string, because MD5 gives 16 bytes.
        /// </summary>
        private static string GetMd5Hash(string input)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder stringBuilder = new StringBuilder();
                byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
                for (int i = 0; i < data.Length; i++)
                {
                    // "x2" keeps a leading zero, so byte 10 becomes "0a", not "a".
                    stringBuilder.Append(data[i].ToString("x2"));
                }
                return stringBuilder.ToString();
            }
        }
    }
}
