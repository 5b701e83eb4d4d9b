/*
 * Runs one ProcessMessages pass against an event log, then prints a completion message and waits
 * for a key.
 */
using System;
using System.Diagnostics;
using Rentevio.AvataxEventService;

namespace TestConsole
{
    class Program
    {
        static void Main(string[] args)
        {

            // The EventLog constructor takes log name, machine name and source, so entries go to a
            // log on another machine.
            ProcessMessages pm = new ProcessMessages(new EventLog( "Rentevio", "eventhost.example", "Avatax Event Service"));

            pm.Process();
                      

            //just shows that it is done
            Console.WriteLine("Done processing.. press a key to end test");

            
            // Keeps the console window open until a key is pressed.
            Console.ReadKey();
        }
    }
}
