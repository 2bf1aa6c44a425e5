/*
 * A command-line entry point that passes a file path and a symbol name to GetSymbolsInCifFile and
 * prints each result line. It returns -1 unless exactly two arguments are given, and 0 otherwise.
 */
using System;
using System.Collections;

namespace IDFinder
{
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("Invalid command-line arguments");
				return -1;
			}

			string sFilePath = args[0];
			string sSymbolName = args[1];
			
			IDFinder idf = new IDFinder();
			ArrayList arrs = idf.GetSymbolsInCifFile(sFilePath, sSymbolName);
			foreach (object s in arrs)
			{
				Console.WriteLine(s.ToString());
			}
            return 0;
		}

	}
}
