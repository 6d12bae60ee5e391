using System;

namespace MightGuyHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("MightGuyHost: the start is not built yet");
            return 0;
        }
    }
}
