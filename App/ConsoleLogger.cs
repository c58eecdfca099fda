/*
 * Writes each message as a plain line to standard output.
 */
using System;

namespace App
{
    public class ConsoleLogger
    {
        public static void Log(string message)
        {
            Console.WriteLine(message);
        }
    }
}
