using System;
using System.Globalization;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace IDFinder
{
	class IDFinder
	{
		/// <summary>
		/// Used only by the ".CIF" extension test in GetStartupClassID.
		/// </summary>
		private StringComparison _stringComparison = System.StringComparison.InvariantCulture;
		private CultureInfo _cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
		/// <summary>
		/// Returns one string for each line whose text contains sSymbol and an "=". That string is
		/// the value as written when it is numeric, or the value resolved through GetSymbolValue
		/// when it is a name, or an "Unable to find the value of:" message. A missing file gives an
		/// empty list.
		/// </summary>
		public ArrayList GetSymbolsInCifFile(string sFilePath, string sSymbol)
		{
			ArrayList vals = new ArrayList();
			if (File.Exists(sFilePath))
			{
				string[] cif = File.ReadAllLines(sFilePath);
				try
				{
					string line = "";
					uint iVal = 0;
                    string sValue = "";
					foreach (string iLine in cif)
					{
						line = iLine.Trim();
						// The cut at "--" is taken from the untrimmed line and then trimmed.
						if (iLine.Contains("--"))
						{
							line = iLine.Substring(0, iLine.IndexOf("--"));
							line = line.Trim();
						}
						// The symbol test is a substring match, and the symbol may appear on
						// either side of the "=".
						if (line.Contains(sSymbol) && line.Contains("="))
						{
							// Keeps the text from the first "=" on. For example, "appletid = 0x10,
							// x" becomes "= 0x10, x", then "0x10, x", and finally "0x10".
							line = line.Substring(line.IndexOf("="));
							if (line.Length > 1)
							{
								line = line.Substring(1).Trim();
								if (line.Contains(","))
								{
									line = line.Substring(0, line.IndexOf(","));
								}
                                

								// Only the success flag is used; the list receives the text as
								// written, such as "0x10", not the parsed number.
								if (GetNumericValue(line, out iVal))
								{
									vals.Add(line);
								}
								else
								{
									// The value is a name, so the whole file is read again to find
									// that name's definition.
									sValue = GetSymbolValue(sFilePath, line);
									if (!string.IsNullOrEmpty(sValue))
									{
										if (GetNumericValue(sValue, out iVal))
										{
											vals.Add(sValue);
										}
										else
										{
											vals.Add("Unable to find the value of: " + line);
										}
									}
									else
									{
										vals.Add("Unable to find the value of: " + line);
									}
								}
							}
						}
					}
				}
				catch (FileNotFoundException)
				{
					
				}
				catch (IOException){
					
				}
			}
			return vals;
		}

		/// <summary>
		/// Returns the trimmed value of the name's definition, or "" when the file is missing, the
		/// name is empty or no definition is found. A "#define" form is searched first, so it wins
		/// over an assignment to the same name.
		/// </summary>
		public string GetSymbolValue(string sFilePath, string sSymbolicName)
		{
			string sValue = "";
			if (File.Exists(sFilePath) && sSymbolicName != "")
			{
				string sContent = File.ReadAllText(sFilePath);

                // The extension is everything from the last "." in the path onward. Any extension
                // other than the known ones leaves the comments in place.
                if (sFilePath.Contains("."))
                {
                    sContent = GetStringWithoutComments(sContent, sFilePath.Substring(sFilePath.LastIndexOf(".")));
                }
                else
                {
                    sContent = GetStringWithoutComments(sContent, "");
                }

                // sSymbolicName goes into the pattern unescaped, so regex metacharacters in it
                // change what matches.
                Regex reHeader = new Regex(@"(#define)[^\S\n]+(" + sSymbolicName + @")[^\S\n]+(.*?)(\n|$)", RegexOptions.Compiled);
				// The lookbehind stops a match when a word character sits just before the name, so
				// "XID" is not found for "ID". The lazy value ends at the first ";" or newline.
				Regex reCif = new Regex(@"((?<!\w)" + sSymbolicName + @")(\s*?)=(\s*?)(.*?)(;|\n)", RegexOptions.Compiled);
				
                Match m;

				m = reHeader.Match(sContent);

				if (m.Success)
				{
					// Matches the "#define NAME " prefix inside the found line and removes it,
					// leaving the value.
					Regex reDefine = new Regex(@"(#define)[^\S\n]+(" + sSymbolicName + @")[^\S\n]+", RegexOptions.Compiled);
					sValue = m.Value;
					Match m3 = reDefine.Match(sValue);
					sValue = sValue.Replace(m3.Value, "").Trim();
				}
				else
				{
					m = reCif.Match(sContent);

					if(m.Success)
					{
						// Same idea for assignments: "ID = 0x20;" loses its "ID = " part, leaving
						// "0x20;".
						Regex reEqual = new Regex(@"(" + sSymbolicName + @")(\s*?)=(\s*?)", RegexOptions.Compiled);
						sValue = m.Value;
						Match m2 = reEqual.Match(sValue);
						sValue = sValue.Replace(m2.Value, "").Trim();
                        // Only a value closed by ";" counts. "ID = 5" ended by a newline, or a
                        // bare ";", yields "".
                        if (sValue.EndsWith(";") && sValue.Length > 1)
                        {
                            sValue = sValue.Substring(0, sValue.Length - 1);
                        }
                        else
                        {
                            return "";
                        }
					}
					else
					{
						return "";
					}
				}
			}
			return sValue;
		}

        /// <summary>
        /// The extension check ignores case, and any other extension returns the content unchanged.
        /// Block comments are removed before line comments, so a "--" or "//" inside a block cannot
        /// cut the line early.
        /// </summary>
        public string GetStringWithoutComments(string sContent, string sFileExt)
        {
            string sWithoutComment = sContent;

            string beginComment = @"--";
            string beginLComment = @"--\[";
            string endLComment = @"\]";
            string cBeginComment = @"//";
            string cBeginLComment = @"/\*";
            string cEndLComment = @"\*/";

            Regex reCq;
            Regex reC;
            Regex reC1;
            Regex reCq1;
            Regex reC2;
            Regex reC2q;

            if (sFileExt.ToLower() == ".cif")
            {
                if (sWithoutComment.Contains(@"--["))
                {
                    // The block ends at the first "]", so a "--[ ]" comment cannot contain "]".
                    reCq = new Regex(beginLComment + @"([^" + endLComment + @"]*?)" + endLComment, RegexOptions.Compiled);
                    sWithoutComment = reCq.Replace(sWithoutComment, "");
                }

                if (sWithoutComment.Contains(@"--"))
                {
                    // Each line comment is replaced with "\n" so the line structure stays intact.
                    // The second pattern handles a comment on the last line that has no newline.
                    reC = new Regex(beginComment + @"(.*?)\n", RegexOptions.Compiled);
                    reC1 = new Regex(beginComment + @"(.*?)$", RegexOptions.Compiled);
                    sWithoutComment = reC.Replace(sWithoutComment, "\n");
                    sWithoutComment = reC1.Replace(sWithoutComment, "");
                }
            }
            else if (sFileExt.ToLower() == ".c" ||
                    sFileExt.ToLower() == ".h" ||
                    sFileExt.ToLower() == ".cpp" ||
                    sFileExt.ToLower() == ".idl" ||
                    sFileExt.ToLower() == ".bid")
            {
                if (sWithoutComment.Contains(@"/*"))
                {
                    reCq1 = new Regex(cBeginLComment + @"([\s\S]*?)" + cEndLComment, RegexOptions.Compiled);
                    sWithoutComment = reCq1.Replace(sWithoutComment, "");
                }

                if (sWithoutComment.Contains(@"//"))
                {
                    reC2 = new Regex(cBeginComment + @"(.*?)\n", RegexOptions.Compiled);
                    reC2q = new Regex(cBeginComment + @"(.*?)$", RegexOptions.Compiled);

                    sWithoutComment = reC2.Replace(sWithoutComment, "\n");
                    sWithoutComment = reC2q.Replace(sWithoutComment, "");
                }
            }

            return sWithoutComment;
        }

		/// <summary>
		/// Tries decimal and then base 16, where Convert accepts an optional "0x" prefix. For
		/// example, "100" gives 100, and both "0x1F" and "1F" give 31. "10" is always decimal 10,
		/// never 16. Text that is not hex, or too large, returns false with clsID left at 0.
		/// </summary>
		public bool GetNumericValue(string sValue, out uint clsID)
		{
			clsID = 0;
			if (sValue == null || sValue == "")
			{
				return false;
			}
			try
			{
				if (!UInt32.TryParse(sValue, out clsID))
				{
					clsID = Convert.ToUInt32(sValue, 16);
					return true;
				}
				else 
				{
					return true;
				}
			}
			catch(FormatException)
			{
				return false;
			}
			catch (ArgumentException)
			{
				return false;
			}
			catch (OverflowException)
			{
				return false;
			}
		}
		
		/// <summary>
		/// The symbol is tried as a number first. Then each file in list order is searched,
		/// followed by that file's direct includes, and the first numeric value found is returned.
		/// If nothing resolves, the result is 0.
		/// </summary>
		public uint GetClassID(ArrayList files, string sProjectDir, ArrayList includeDirectories, string sAppletIDSymbol)
		{
			uint res = 0;
			
			if (GetNumericValue(sAppletIDSymbol, out res))
			{
				return res;
			}

			for (int i = 0; i < files.Count; i++)
			{
				string val = GetSymbolValue(files[i].ToString(), sAppletIDSymbol);
				if (GetNumericValue(val, out res))
				{
					return res;
				}
				else
				{
					if (sAppletIDSymbol != "")
					{
						// Only one level of includes is searched, because GetIncludeFiles does not
						// follow nested includes.
						ArrayList includeFiles = GetIncludeFiles(files[i].ToString(), sProjectDir, includeDirectories);
						for (int j = 0; j < includeFiles.Count; j++)
						{
							val = GetSymbolValue(includeFiles[j].ToString(), sAppletIDSymbol);
							if (GetNumericValue(val, out res))
							{
								return res;
							}
						}
					}
				}
			}
			
			return res;			
		}

		/// <summary>
		/// Only the first file ending in ".cif", ignoring case, is examined. After that file the
		/// loop stops whether or not a value was found, so the .bid search below runs only when the
		/// list holds no .cif file.
		/// </summary>
		public uint GetStartupClassID(ArrayList files, string sProjectDir, ArrayList includeDirectories)
		{
			uint res = 0;
            string appletIDVal = "";
            bool cifFound = false;
			foreach (object fileEntry in files)
			{
				string file = fileEntry.ToString();
				if (file.ToUpper(this._cultureInfo).EndsWith(".CIF", this._stringComparison))
				{
					
                    string cContent = File.ReadAllText(file);
                    cContent = GetStringWithoutComments(cContent, ".cif");

					// The lowercase key must be followed by a value without spaces and then a
					// comma. For example, "appletid = 0x5000," gives "0x5000".
					Regex re = new Regex(@"appletid(\s*?)=(\s*?)(\S*?)(\s*?),", RegexOptions.Compiled);
					Match m = re.Match(cContent);
					if (m.Success)
					{
						appletIDVal = m.Value;
						Regex re1 = new Regex(@"appletid(\s*?)=(\s*?)", RegexOptions.Compiled);
						Match m1 = re1.Match(appletIDVal);
						appletIDVal = appletIDVal.Replace(m1.Value, "");
						if (appletIDVal.EndsWith(",") && appletIDVal.Length > 1)
						{
							appletIDVal = appletIDVal.Substring(0, appletIDVal.Length - 1).Trim();
						}
					}
					// When nothing matched, appletIDVal stays "". Both lookups then fail, and the
					// include search is skipped.
					if(GetNumericValue(appletIDVal, out res)) 
					{ 
						return res; 
					}
					// A non-numeric appletid is treated as a name and resolved in the .cif file,
					// then in its includes.
					string val = GetSymbolValue(file, appletIDVal);
					if (GetNumericValue(val, out res))
					{
						return res;
					}
					
					if (appletIDVal != "")
					{
						ArrayList includeFiles = GetIncludeFiles(file, sProjectDir, includeDirectories);
						for (int i = 0; i < includeFiles.Count; i++)
						{
							val = GetSymbolValue(includeFiles[i].ToString(), appletIDVal);
							if (GetNumericValue(val, out res))
							{
								return res;
							}
						}
					}
                    cifFound = true;
                    break;
				}
			}


			//It looks like Startup.cif does not exist... or it is broken.
			//Find the classID #define in any .bid...
            if (cifFound==false)
			{
				foreach (string file in files)
				{
					if (file.ToLower().EndsWith(".bid"))
					{
						
						string cFile = File.ReadAllText(file);
						if (cFile.Contains("#define"))
						{
							// Each piece after a "#define" is cut to its first line, stripped of
							// comments, and reduced to the text after its first space. For
							// example, "#define CLSID 0x1234 // x" gives "0x1234". The first
							// numeric value in any .bid file wins, whatever the macro's name.
							cFile = cFile.Substring(cFile.IndexOf("#define"));
							string[] sep = new string[] { "#define" };

							string[] sCClassId = cFile.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string sID in sCClassId)
                            {
                                string sCClsID = sID.Trim();
                                if (sCClsID.Contains("\n"))
                                {
                                    sCClsID = sCClsID.Substring(0, sCClsID.IndexOf("\n")).Trim();
                                }

                                sCClsID = GetStringWithoutComments(sCClsID, ".bid");

                                if (sCClsID.Contains(" "))
								    sCClsID = sCClsID.Substring(sCClsID.IndexOf(" ")).Trim();

								if (GetNumericValue(sCClsID, out res))
								    return res;

                            }
						}
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Finds "include" followed by a name in quotes or angle brackets in the comment-stripped
		/// text. Each name is resolved by trying it as given, then under the project directory,
		/// then under each include path, then under project directory plus include path. The first
		/// existing file is used, and names that are never found are dropped.
		/// </summary>
		public ArrayList GetIncludeFiles(string sFilePath, string sProjectDir, ArrayList includePaths)
		{
			ArrayList includeFiles = new ArrayList();
			if (File.Exists(sFilePath))
			{
				string cContent = File.ReadAllText(sFilePath);
				// Quick test on the raw text; comments are stripped only after it passes.
				if (cContent.Contains("include"))
				{
					string quote = "\"";
					Regex re = new Regex(@"include(\s*?)[" + quote + "<](\\S*?)[" + quote + ">]", RegexOptions.Compiled);
																									
					if (sFilePath.Contains("."))
					{
						cContent = GetStringWithoutComments(cContent, sFilePath.Substring(sFilePath.LastIndexOf(".")));
					}
					else
					{
						cContent = GetStringWithoutComments(cContent, "");
					}

					MatchCollection matches = re.Matches(cContent);
					if (matches.Count > 0)
					{
						for (int k = 0; k < matches.Count; k++)//Iterate through all of the include files...
						{
							string sIncludeFile = matches[k].Value;

							Regex reInclude = new Regex(@"include(\s*?)["+quote+"<]", RegexOptions.Compiled);
							Regex reFile = new Regex(@"["+quote+">]", RegexOptions.Compiled);
							// Removes the leading "include" and delimiter, then every quote and
							// ">" character, leaving only the file name.
							sIncludeFile = reInclude.Replace(sIncludeFile, "");
							sIncludeFile = reFile.Replace(sIncludeFile, "");

							// Ensures exactly one trailing backslash so the project directory can
							// be joined directly to the file name.
							if (!sProjectDir.EndsWith("\\")) sProjectDir += "\\";
												
							if(File.Exists(sIncludeFile)) //then sIncludeFile contains an absolute path...
							{
								includeFiles.Add(sIncludeFile.Trim());
							}
							else if (File.Exists(sProjectDir + sIncludeFile)) //sIncludeFile does not contain an absolute path, but they typically are in the project dir
							{
								includeFiles.Add(sProjectDir + sIncludeFile);
							}
							else
							{
								for (int i = 0; i < includePaths.Count; i++)//Iterate through each include directory
								{
									string sDir = includePaths[i].ToString();
									// Turns "$(NAME)" into "%NAME%" so ExpandEnvironmentVariables
									// can expand it. For example, "$(SDK)\inc" becomes the
									// variable's value plus "\inc", while an unset variable stays
									// as "%SDK%".
									sDir = sDir.Replace("\"", "");
									if (sDir.Contains("$("))//if the include directory contains the '$(' symbol...
									{
										sDir = sDir.Replace("$(", "%");
										sDir = sDir.Replace(")", "%");
										sDir = Environment.ExpandEnvironmentVariables(sDir);
									}
									// Drops a trailing backslash so the join below adds exactly
									// one.
									if(sDir.EndsWith(@"\") && sDir.Length > 1)
									{
										sDir = sDir.Substring(0, sDir.Length-1);
									}
									if (File.Exists(sDir + @"\" + sIncludeFile))//if sIncludeFile is in the combination of the currently iterated directory, plus the file...
									{
										includeFiles.Add(sDir + @"\" + sIncludeFile);
										break;
									}
									// Covers include paths that are relative to the project
									// directory.
									string allCombinations = sProjectDir + sDir + @"\" + sIncludeFile;
									if (File.Exists(allCombinations))//if sIncludeFile is in the project directory, plus the currently iterated include directory, plus the file...
									{
										includeFiles.Add(allCombinations);
										break;
									}
								}
							}
						}
					}
				}
			}
			return includeFiles;
		}
    }
}
