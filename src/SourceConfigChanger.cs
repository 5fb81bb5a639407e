/*
 * Finds where Steam and the game are installed and changes the console font height stored in the
 * game's pak01_dir.vpk. ChangeDota2ConsoleFontSize first calls GetDota2InstallPath. That method
 * takes the Steam path from the registry, or the working directory as a fallback, and reads
 * InstallDir from the "570" block of config.vdf. The font file is read as ISO-8859-1, so each byte
 * maps to one char. Each "ConsoleText" block found with the name "Lucida Console" gets its "tall"
 * value replaced, and the text is written back in the same encoding. Failures come back as null or
 * false, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Dota2ConsoleFont
{
    public class SourceConfigChanger
    {
        #region Const

        private const string SteamRegPath = @"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam";
        private const string SteamInstallPathRegValueName = "SteamPath";
        private const string SteamConfigPath = @"\config\config.vdf";
        private const string SteamConfigInstallPathParamName = "InstallDir";

        private const string Dota2AppNumber = "\"570\"";
        private const string Dota2FontConfigPath = @"\dota\pak01_dir.vpk";
        private const string Dota2ConfigConsoleTextParamName = "\"ConsoleText\"";
        private const string Dota2ConfigFontNameParamName = "\"name\"";
        private const string Dota2ConfigFontNameParamValue = "\"Lucida Console\"";
        private const string Dota2ConfigFontTallParamName = "\"tall\"";

        #endregion Const

        /// <summary>
        /// Returns the SteamPath value under the current user's Steam key, or null when the value
        /// is absent or reading the registry throws.
        /// </summary>
        public string GetSteamInstallPath()
        {
            try
            {
                return (string)Registry.GetValue(SteamRegPath, SteamInstallPathRegValueName, null);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string GetDota2InstallPath()
        {
            // With no registry value, config.vdf is looked for under the current working
            // directory.
            string steamInstallPath = GetSteamInstallPath() ?? Environment.CurrentDirectory;

            try
            {
                string resultPath = null;
                using (StreamReader steamConfigReader = File.OpenText(steamInstallPath + SteamConfigPath))
                {
                    while (steamConfigReader.EndOfStream == false)
                    {
                        string line = steamConfigReader.ReadLine();
                        // Skips lines until one whose trimmed text is exactly "570", quotes
                        // included, which is the header of the app's block.
                        if (line != null && line.Trim().Equals(Dota2AppNumber) == false)
                            continue;

                        // Gathers the lines after the header up to and including the first line
                        // that is just "}". The scope ends at that first closing brace, even if it
                        // closes a nested block.
                        var builder = new StringBuilder();
                        string nextLine;
                        while ((nextLine = steamConfigReader.ReadLine()) != null)
                        {
                            builder.AppendLine(nextLine);
                            if (nextLine.Trim() == "}")
                                break;
                        }

                        resultPath = GetParamValue(builder.ToString(), SteamConfigInstallPathParamName);
                        if (resultPath != null)
                            resultPath = resultPath.Substring(1, resultPath.Length - 2); // Remove quotes
                        // Only the first "570" block is examined; if it has no InstallDir line the
                        // result is null.
                        break;
                    }
                }
                return resultPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the last tab-separated field of the first line that contains paramName
        /// (case-insensitive), with quotes kept, or null. For the line \t\t"InstallDir"\t\t"C:\x",
        /// trimming and splitting on tabs gives ["\"InstallDir\"", "", "\"C:\x\""], and the last
        /// item is returned.
        /// </summary>
        private string GetParamValue(string paramScope, string paramName)
        {
            try
            {
                foreach (var s in paramScope.Split('\n'))
                {
                    if (s.IndexOf(paramName, StringComparison.InvariantCultureIgnoreCase) != -1)
                    {
                        string[] split = s.Trim().Split('\t');
                        return split[split.Length - 1];
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return null;
            }
        }
        public bool ChangeDota2ConsoleFontSize(int newSize)
        {
            string gamePath = GetDota2InstallPath();
            if (gamePath == null)
                return false;

            string fontSettingsFilePath = gamePath + Dota2FontConfigPath;
            try
            {
                // ISO-8859-1 maps every byte to one char and back, so the rest of the vpk's bytes
                // are written back unchanged.
                var text = File.ReadAllText(fontSettingsFilePath, Encoding.GetEncoding("iso-8859-1"));
                var consoleTextSettingIndexes = new List<int>();
                int lastIndex = 0;
                // Collects the offset of each "ConsoleText" occurrence, ignoring case; restarting
                // one char past each hit also catches overlapping matches.
                while (true)
                {
                    int consoleTextIndex = text.IndexOf(Dota2ConfigConsoleTextParamName, lastIndex, StringComparison.OrdinalIgnoreCase);
                    if (consoleTextIndex == -1)
                        break;

                    consoleTextSettingIndexes.Add(consoleTextIndex);
                    lastIndex = consoleTextIndex + 1;
                }

                // Edits run from the last occurrence to the first, so a line whose length changes
                // cannot shift offsets still waiting to be handled.
                consoleTextSettingIndexes.Reverse();
                foreach (int consoleTextIndex in consoleTextSettingIndexes)
                {
                    // A block is taken to end at the first '}' after its name; its lines are
                    // walked until a line break falls beyond that brace.
                    int scopeEnd = text.IndexOf('}', consoleTextIndex);
                    int lastLineStartIndex = consoleTextIndex;
                    while (true)
                    {
                        // Each line runs from lastLineStartIndex up to, but not including, the
                        // next '\n'.
                        int newLineIndex = text.IndexOf('\n', lastLineStartIndex);
                        if (newLineIndex > scopeEnd)
                            break;

                        string line = text.Substring(lastLineStartIndex, newLineIndex - lastLineStartIndex);
                        string value = GetParamValue(line, Dota2ConfigFontNameParamName);
                        if (value == null)
                        {
                            lastLineStartIndex = newLineIndex + 1;
                            continue;
                        }

                        // A block whose font name is anything other than "Lucida Console" is left
                        // as it is.
                        if (value != Dota2ConfigFontNameParamValue)
                            break;

                        int i = 0;
                        string tallParamString = "";
                        // Walks forward line by line from the name line until a line contains
                        // "tall". newLineIndex ends on the break before that line and i on the
                        // break that ends it, so tallParamString includes its own '\n'.
                        for (; i < scopeEnd; newLineIndex = i)
                        {
                            i = text.IndexOf('\n', newLineIndex + 1);
                            tallParamString = text.Substring(newLineIndex + 1, i - newLineIndex);
                            if (tallParamString.Contains(Dota2ConfigFontTallParamName))
                                break;
                        }

                        // The invariant culture keeps the written size as plain digits.
                        string fixedString = ReplaceParamValue(tallParamString, newSize.ToString(CultureInfo.InvariantCulture));
                        var builder = new StringBuilder(text.Length);
                        // Joins the text before the tall line, the edited line and the text after
                        // its '\n'; fixedString keeps that '\n', so the line count stays the same.
                        builder.Append(text.Substring(0, newLineIndex + 1));
                        builder.Append(fixedString);
                        builder.Append(text.Substring(i + 1));

                        text = builder.ToString();
                        break;
                    }
                }

                // The file is only rewritten after every match is edited; an exception before this
                // point leaves it untouched and returns false.
                File.WriteAllText(fontSettingsFilePath, text, Encoding.GetEncoding("iso-8859-1"));
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies paramLine through its third double quote, which opens the value, then appends
        /// newValue and continues from the fourth quote, dropping the old value. For
        /// \t\t"tall"\t\t"14"\r\n with newValue 18 the result is \t\t"tall"\t\t"18"\r\n. The line
        /// must have at least four quotes.
        /// </summary>
        private string ReplaceParamValue(string paramLine, string newValue)
        {
            var builder = new StringBuilder();
            int quoteCount = 0;
            int scanIndex = 0;
            for (; scanIndex < paramLine.Length; ++scanIndex)
            {
                builder.Append(paramLine[scanIndex]);
                if (paramLine[scanIndex] == '"')
                    ++quoteCount;

                if (quoteCount == 3)
                    break;
            }
            builder.Append(newValue);

            int fourthQuoteIndex = paramLine.IndexOf('"', scanIndex + 1);
            builder.Append(paramLine.Substring(fourthQuoteIndex, paramLine.Length - fourthQuoteIndex));

            return builder.ToString();
        }
    }
}
