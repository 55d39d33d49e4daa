// The example program: runs the host on this console.
namespace Example;

public static class Program
{
    public static void Main(string[] args)
    {
        new Host(args, true, System.Console.Out).RunConsole(System.Console.In);
    }
}
