// Stand-in for the Godot engine: the host, which does the engine's part of starting the game.
namespace Godot;

public static class Program
{
    public static int Main(string[] args) => 0;
}
