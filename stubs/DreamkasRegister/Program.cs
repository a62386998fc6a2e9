// The Dreamkas register stand-in as a program: DreamkasRegister.exe [port] (default 5600), on 127.0.0.1.
using System;
using System.Threading;

namespace DreamkasStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            DreamkasRegister register = new DreamkasRegister(args.Length > 0 ? int.Parse(args[0]) : 5600);
            register.Start();
            Console.WriteLine("Dreamkas register stand-in on 127.0.0.1:" + register.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
