/*
 * Starts the poker engine and keeps it running until Ctrl+C or the end of standard input, then
 * stops it and ends the process.
 */
using System;
using System.Threading;

namespace PokerGameServer
{
    public static class Program
    {
        public static void Main()
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the default termination lets the main thread reach Stop.
                e.Cancel = true;
                stop.Set();
            };
            PokerEngine.Current.Start();
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            }) { IsBackground = true }.Start();
            stop.WaitOne();
            PokerEngine.Current.Stop();
            // The long polling thread is a foreground thread: end the process here.
            Environment.Exit(0);
        }
    }
}
