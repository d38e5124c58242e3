// Stand-in for the game program with its mod loader: the start, which plays the game from commands typed on standard input.
namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            using GameHost host = new GameHost();
            host.Run(System.Console.In);
        }
    }
}
