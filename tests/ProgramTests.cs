/*
 * Runs the program's entry point through reflection with console output captured. Each test then
 * checks the printed lines and the returned exit code.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace IDFinder
{
	public class ProgramTests
	{
		/// <summary>
		/// Starts Program.Main as the runtime does and returns what it printed.
		/// </summary>
		static string Run(string[] args, out int result)
		{
			// Main is non-public and static, so it is looked up with NonPublic and Static flags.
			MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			StringWriter output = new StringWriter();
			TextWriter stdout = Console.Out;
			Console.SetOut(output);
			try
			{
				result = (int)main.Invoke(null, new object[] { args });
			}
			finally
			{
				// Restoring in finally keeps a throwing Main from leaving the console redirected
				// for later tests.
				Console.SetOut(stdout);
			}
			return output.ToString();
		}

		[Fact]
		public void PrintsTheValueOfEachLineThatSetsTheSymbol()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			string cif = Path.Combine(dir, "app.cif");
			File.WriteAllText(cif,
				"-- appletid = 7,\n" +
				"#define CLSID_APP 0x01000002\n" +
				"MAX_ID = 4660;\n" +
				"{ appletid = 42, }\n" +
				"{ appletid = CLSID_APP, }\n" +
				"{ appletid = MAX_ID, }\n" +
				"{ appletid = NO_SUCH_ID, }\n");
			int result;

			string output = Run(new[] { cif, "appletid" }, out result);

			// The "--" line is skipped. A literal prints as written, a define prints its text, an
			// assignment prints its value, and an unresolvable symbol prints a message, while the
			// exit code stays 0.
			Assert.Equal(new[] { "42", "0x01000002", "4660", "Unable to find the value of: NO_SUCH_ID" },
				output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
			Assert.Equal(0, result);
			// A missing input file prints nothing and still returns 0.
			Assert.Equal("", Run(new[] { Path.Combine(dir, "missing.cif"), "appletid" }, out result));
			Assert.Equal(0, result);
		}

		[Fact]
		public void RefusesAWrongArgumentCount()
		{
			int result;

			// A single argument prints the error message and returns -1.
			Assert.Equal("Invalid command-line arguments" + Environment.NewLine, Run(new[] { "app.cif" }, out result));
			Assert.Equal(-1, result);
		}
	}
}
