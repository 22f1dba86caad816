/*
 * Deletes a per-user application cache directory after asking at a console prompt. Main prints
 * instructions and treats a missing directory as already clean. Otherwise it asks
 * ShouldCleaningOccur for a yes/no keypress before deleting the whole directory tree. The path is
 * a static field built once from the user's profile location. Any deletion failure is caught into
 * a flag and reported as a message rather than thrown.
 */
using System;
using System.IO;

namespace TimesReaderCacheCleaner
{
    class Program
    {
        /// <summary>
        /// Removes the Times Reader cache directory.
        /// </summary>
        static private void Main(string[] args)
        {
            Console.WriteLine("");
            Console.WriteLine("The TimesReaderCacheCleaner is a simple tool that removes all data from your ");
            Console.WriteLine("Times Reader cache.  If you’re currently experiancing unstable behavior in ");
            Console.WriteLine("Times Reader you might have corrupted data in your cache.");
            Console.WriteLine("");
            Console.WriteLine("Make sure that Times Reader has been shut down before running this "); 
            Console.WriteLine("tool.  (Don’t forget to Right Mouse Click on the 'T' icon and choose "); 
            Console.WriteLine("\"EXIT\" icon located in your system try in the bottom left "); 
            Console.WriteLine("corner of your screen.)");
            Console.WriteLine("");
            Console.WriteLine("");

            // A missing directory counts as already clean, and the key wait keeps the console open
            // before the program exits.
            if (!Directory.Exists(cacheDirectory))
            {
                Console.WriteLine("Your cache has already been cleaned.");
                Console.ReadKey();
                return;
            }

            if (ShouldCleaningOccur())
            {
                bool error = false;
                try
                {
                    Console.WriteLine("Deleting Cache.  This might take a couple of minutes.");
                    Console.WriteLine("");
                    Console.WriteLine("");
                    // Passing true also removes every file and subdirectory inside; any exception,
                    // such as one from a file still in use, only sets the error flag.
                    Directory.Delete(cacheDirectory, true);
                }
                catch
                {
                    error = true;
                }

                if (error)
                {
                    Console.WriteLine("A problem occured while trying to clean your Times Reader Cache.");
                    Console.WriteLine("Make sure Times Reader isn't running and/or restart your computer");
                    Console.WriteLine(" and then run this tool again.");
                }
                else
                {
                    Console.WriteLine("Your cache has been cleaned");
                }

                // Reached only after a yes answer, so declining returns from Main without waiting
                // for a key.
                Console.ReadKey();
            }
        }

        /// <summary>
        /// Ask the user if they actually want to clean the cache.
        /// </summary>
        /// <returns>A value indicating if the cache should or should not be cleaned.</returns>
        static private bool ShouldCleaningOccur()
        {
            Console.WriteLine("Do you want to clear all data from your Times Reader Cache? (y/n)");
            // Passing true keeps the pressed key from being echoed to the console.
            ConsoleKeyInfo key = Console.ReadKey(true);

            if ((key.Key == ConsoleKey.N) ||
                (key.Key == ConsoleKey.Escape))
            {
                return false;
            }

            if (key.Key == ConsoleKey.Y)
            {
                return true;
            }

            Console.WriteLine("Invalid Key");
            Console.WriteLine("");
            // Any key other than Y, N or Escape repeats the prompt by calling this method again
            // until one of those keys is pressed.
            return ShouldCleaningOccur();
        }

        /// <summary>
        /// Joins the USERPROFILE environment variable with a fixed relative tail that ends in a
        /// separator.
        /// </summary>
        private static string cacheDirectory = Environment.GetEnvironmentVariable("USERPROFILE") + "\\Local Settings\\Application Data\\NewsClient\\";
    }
}
