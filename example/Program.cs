/*
 * Creates the COM object late-bound through dynamic, so member names are resolved only at run
 * time. It prints the engine facts, adds the first two arguments, sends the third as a function
 * name with a 2×3 int matrix, and for a fourth argument switches workspace. The finally block
 * disposes the object even when parsing or a call throws.
 */
using System;
using Microsoft.VisualBasic;

namespace Example
{
    /// <summary>
    /// Does a COM client's part: creates PVAPI32 by its ProgId and calls it late-bound.
    /// Arguments: x y function [workspace].
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            dynamic api = Interaction.CreateObject("PVAPI32");
            try
            {
                Console.WriteLine("SysDir: " + api.SysDir);
                Console.WriteLine("UserDir: " + api.UserDir);
                Console.WriteLine("ProVer: " + api.ProVer);
                Console.WriteLine("APLVer: " + api.APLVer);
                Console.WriteLine("Add: " + api.Add(int.Parse(args[0]), int.Parse(args[1])));

                // PVCall returns a pair: p[0] is a status (0 on success, 1 on failure) and p[1]
                // the result. The tests expect an int matrix to come back transposed, so this 2×3
                // matrix prints as 3 rows of 2.
                dynamic p = api.PVCall(args[2], new int[,] { { 1, 2, 3 }, { 4, 5, 6 } });
                Console.WriteLine("PVCall status: " + p[0]);
                // A failure gives status 1 and its message as text, which the else branch prints
                // as it is.
                if (p[1] is int[,] m)
                {
                    for (int r = 0; r < m.GetLength(0); r++)
                    {
                        for (int k = 0; k < m.GetLength(1); k++)
                            Console.Write(m[r, k] + " ");
                        Console.WriteLine();
                    }
                }
                else
                    Console.WriteLine(p[1]);

                if (args.Length > 3)
                {
                    api.ChangeWorkspace(args[3]);
                    // The tests expect UserDir to become the folder of the path given.
                    Console.WriteLine("UserDir: " + api.UserDir);
                }
            }
            finally
            {
                api.Dispose();
            }
        }
    }
}
