/*
 * Prints a usage line when run without arguments; otherwise passes all arguments to modEInvoice's
 * performTask.
 */
using System;


namespace SelsaRen
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: EInvoice.exe -API_EINVOICE_UPLOAD");
                return;
            }
            new modEInvoice().performTask(args);
        }
    }
}
