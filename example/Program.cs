/*
 * Runs Helper.Install with a numeric port and two more command-line arguments, printing its
 * result.
 */
using System;

namespace norraNor.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Helper helper = new Helper();
            Console.WriteLine(helper.Install(Convert.ToInt32(args[0]), args[1], args[2]));
        }
    }
}
