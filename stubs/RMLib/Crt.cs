// Stand-in for Crt and Ansi of the RandM.RMLib door library, which no registry serves: they write
// ANSI sequences to the local console (Console.SetWindowSize throws on Linux).
using System;

namespace RandM.RMLib
{
    public static class Crt
    {
        public static void SetWindowSize(int columns, int rows)
        {
            Console.Write("\u001B[8;" + rows + ";" + columns + "t");
        }

        // Only the rows can be limited: the scroll region runs from top to bottom.
        public static void Window(int left, int top, int right, int bottom)
        {
            Console.Write("\u001B[" + top + ";" + bottom + "r");
        }
    }

    public static class Ansi
    {
        // PC colours 0 to 15 in DOS order; 8 to 15 are the bold forms of 0 to 7.
        public static string TextColor(int color)
        {
            return "\u001B[" + (color > 7 ? "1" : "0") + ";3" + "04261537"[color % 8] + "m";
        }
    }
}
