/*
 * Writes validation progress, success and error messages to the console. Success and Error then
 * print an exit prompt, and Error shows its message in red before resetting the color.
 */
using System;

namespace jalrobex.ExportTool.Domain
{
    public static partial class ConsoleHelper
    {
        internal static void Loading(string value)
        {
            Console.WriteLine(value);
        }

        public static void Success(string value)
        {
            Console.WriteLine(value);
            Console.WriteLine($"Press any key to exit");
        }

        public static void Error(string value)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(value);
            Console.ResetColor();
            Console.WriteLine($"Press any key to exit");
        }
    }
}
