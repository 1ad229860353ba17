/*
 * A stand-in for the game, an outside program that sampleSetUp installs and starts: it only says
 * that it started and in which directory.
 */
using System;
namespace Game
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Game stand-in started in " + Environment.CurrentDirectory);
        }
    }
}
