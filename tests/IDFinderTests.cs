/*
 * Tests for IDFinder that write small headers and .cif files into a fresh temporary directory,
 * then check how the finder reads symbols, numbers, includes and comments in them. xUnit builds a
 * new instance for each test, so the constructor gives every test its own directory with an "inc"
 * subfolder. Write puts text at a path relative to that directory and returns the full path, which
 * the tests pass to the finder.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace IDFinder
{
	public class IDFinderTests
	{
		private IDFinder _finder = new IDFinder();
		/// <summary>
		/// A random name per instance keeps tests from seeing each other's files.
		/// </summary>
		private string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public IDFinderTests()
		{
			Directory.CreateDirectory(Path.Combine(_dir, "inc"));
		}

		private string Write(string name, string text)
		{
			string path = Path.Combine(_dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void GetSymbolValueReadsDefinesBeforeAssignments()
		{
			// The first CLSID_APP define sits inside a block comment, so only the second value
			// counts. WINS is both assigned and defined, and the define wins. MY_ASSIGNED must not
			// match ASSIGNED, UNENDED lacks its semicolon and gives an empty string, and LASTV has
			// no trailing newline.
			string header = Write("ids.h",
				"/* Old id (before 2.0):\n#define CLSID_APP 0x01000001\n*/\n#define CLSID_APP 0x01000002\n" +
				"WINS = 1;\n#define WINS 2\nMY_ASSIGNED = 5;\nASSIGNED = 3;\nUNENDED = 4\n#define LASTV 9");

			Assert.Equal("0x01000002", _finder.GetSymbolValue(header, "CLSID_APP"));
			Assert.Equal("2", _finder.GetSymbolValue(header, "WINS"));
			Assert.Equal("3", _finder.GetSymbolValue(header, "ASSIGNED"));
			Assert.Equal("", _finder.GetSymbolValue(header, "UNENDED"));
			Assert.Equal("9", _finder.GetSymbolValue(header, "LASTV"));
		}

		[Fact]
		public void GetClassIDSearchesTheFilesThenTheirIncludes()
		{
			Write("inc/ids.h", "#define CLSID_X 0x20\n");
			ArrayList files = new ArrayList { Write("app.cif", "include \"ids.h\"\n") };
			ArrayList includeDirs = new ArrayList { "inc" };

			// A numeric literal parses directly to 16. CLSID_X is found only through the include,
			// which is resolved in the "inc" directory under _dir. An unknown symbol gives 0.
			Assert.Equal(16u, _finder.GetClassID(files, _dir, includeDirs, "0x10"));
			Assert.Equal(0x20u, _finder.GetClassID(files, _dir, includeDirs, "CLSID_X"));
			Assert.Equal(0u, _finder.GetClassID(files, _dir, includeDirs, "CLSID_NONE"));
		}

		[Fact]
		public void GetStartupClassIDResolvesTheAppletIDOrFallsBackToTheBid()
		{
			string bid = Write("app.bid", "#define APP_NAME \"app\"\n#define APP_VERSION 2\n#define CLSID_APP 0x01000003\n");
			string cif = Write("startup.cif", "include \"app.bid\"\n{ appletid = CLSID_APP, }\n");

			// With the .cif, appletid resolves through the included bid. With the bid alone, the
			// expected 2 matches its APP_VERSION.
			Assert.Equal(0x01000003u, _finder.GetStartupClassID(new ArrayList { bid, cif }, _dir, new ArrayList()));
			Assert.Equal(2u, _finder.GetStartupClassID(new ArrayList { bid }, _dir, new ArrayList()));
			// An appletid entry without a trailing comma yields 0.
			string noComma = Write("nocomma.cif", "x = 5;\n{ appletid = 7 }\n");
			Assert.Equal(0u, _finder.GetStartupClassID(new ArrayList { noComma }, _dir, new ArrayList()));
		}

		[Fact]
		public void GetIncludeFilesFindsEachUncommentedInclude()
		{
			Write("local.h", "");
			Write("old.h", "");
			string envDir = Path.Combine(_dir, "inc");
			Write("inc/env.h", "");
			string cif = Write("main.cif", "include \"local.h\"\ninclude <env.h>\n-- include \"old.h\"\n");
			// The variable lets "$(IDFINDER_TEST_INC)" expand to envDir. The quoted include is
			// found beside the .cif, the angle-bracket one in the include directory, and the "--"
			// line is skipped.
			Environment.SetEnvironmentVariable("IDFINDER_TEST_INC", envDir);

			ArrayList includes = _finder.GetIncludeFiles(cif, _dir, new ArrayList { "$(IDFINDER_TEST_INC)" });

			Assert.Equal(new[] { _dir + @"\local.h", envDir + @"\env.h" }, (string[])includes.ToArray(typeof(string)));
		}

		[Fact]
		public void GetNumericValueReadsDecimalThenHex()
		{
			uint value;

			Assert.True(_finder.GetNumericValue("10", out value) && value == 10);
			Assert.True(_finder.GetNumericValue("0x1F", out value) && value == 31);
			// "1F" has no prefix yet still parses as hex 31, because decimal is tried first.
			Assert.True(_finder.GetNumericValue("1F", out value) && value == 31);
			Assert.False(_finder.GetNumericValue("", out value));
			Assert.False(_finder.GetNumericValue("zz", out value));
		}

		[Fact]
		public void GetStringWithoutCommentsRemovesTheFileTypesComments()
		{
			// .cif files use "--" line comments and "--[ ... ]" block comments, while .h files use
			// "//". A line comment is removed up to its newline, which is kept.
			Assert.Equal("x = 1; y = 2; \nz", _finder.GetStringWithoutComments("x = 1; --[ note\nmore ]y = 2; -- tail\nz", ".cif"));
			Assert.Equal("a \nb", _finder.GetStringWithoutComments("a // note\nb", ".h"));
		}
	}
}
