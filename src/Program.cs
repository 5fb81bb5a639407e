/*
 * Asks in a loop for a new console font size, asking again when the input is not a whole number
 * and leaving on an empty line. It passes the first valid size to SourceConfigChanger, then prints
 * the result and the elapsed milliseconds. After a key press the program ends.
 */
using System;
using System.Diagnostics;

namespace Dota2ConsoleFont
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            while (true)
            {
                Console.WriteLine("Input new Dota2 console font size.");
                Console.WriteLine("Or just hit Enter to exit.");

                string line = Console.ReadLine();
                int size;
                if (string.IsNullOrEmpty(line) == false)
                {
                    if (int.TryParse(line, out size) == false)
                    {
                        Console.WriteLine("Not a number! Try again.\n\n");
                        continue;
                    }
                }
                else
                    break;

                var configChanger = new SourceConfigChanger();
                var stopwatch = Stopwatch.StartNew();
                var isSuccessful = configChanger.ChangeDota2ConsoleFontSize(size);
                stopwatch.Stop();
                Console.WriteLine(isSuccessful ? "Success!" : "Failed!!!");
                Console.WriteLine("Working time: " + stopwatch.ElapsedMilliseconds + " ms.");
                Console.WriteLine("\nPress any key to continue...");
                Console.ReadKey(true);

                // The loop only repeats after bad input; once a size has been applied the program
                // leaves.
                break;
            }
        }
    }
}
