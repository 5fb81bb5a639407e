/*
 * Runs the program's entry point with scripted console input against a fresh copy of the stubs
 * Steam tree in the temp folder, then checks console output and file contents. The constructor
 * copies the tree and makes it the working folder. Dispose restores the working folder and deletes
 * the copy. Run redirects Console input and output before each invocation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Dota2ConsoleFont.Tests
{
    /// <summary>
    /// Each test runs on its own copy of the stand-in Steam folder, which is also the working folder.
    /// </summary>
    public class SourceConfigChangerTests : IDisposable
    {
        /// <summary>
        /// GetDota2InstallPath must return exactly this relative, backslash-separated string in
        /// both lookup cases of the registry test.
        /// </summary>
        private const string InstallDir = @"steamapps\common\dota 2 beta\game";
        private const string FontFile = "steamapps/common/dota 2 beta/game/dota/pak01_dir.vpk";

        private readonly string steam = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Captured before the constructor changes the working folder, so Dispose and the registry
        /// test can return to it.
        /// </summary>
        private readonly string testDirectory = Environment.CurrentDirectory;

        public SourceConfigChangerTests()
        {
            string stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "Steam");
            foreach (string file in Directory.GetFiles(stub, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator, so stub\config\config.vdf becomes
                // steam + \config\config.vdf.
                string copy = steam + file.Substring(stub.Length);
                // File.Copy does not create parent folders, so each copy's folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            Environment.CurrentDirectory = steam;
        }

        public void Dispose()
        {
            // The temp copy is the current directory until here, so it is restored before the
            // delete.
            Environment.CurrentDirectory = testDirectory;
            Directory.Delete(steam, true);
        }

        private static string Run(string input)
        {
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            // The entry point is static, hence the null target, and gets an empty argument array.
            typeof(SourceConfigChanger).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            return output.ToString();
        }

        [Fact]
        public void SizeIsSetOnlyInConsoleTextBlockOfLucidaConsole()
        {
            string fontFile = Path.Combine(steam, FontFile);
            string before = File.ReadAllText(fontFile);
            // The game's archive starts with a binary signature; its bytes must come back unchanged.
            byte[] signature = { 0x34, 0x12, 0xAA, 0x55 };
            // Prepending raw bytes and comparing bytes afterwards checks that the write keeps
            // non-text bytes as they were.
            File.WriteAllBytes(fontFile, signature.Concat(File.ReadAllBytes(fontFile)).ToArray());

            Assert.Contains("Success!", Run("16\n"));
            // Expected content is the original with only the "tall" value changed from 10 to the
            // typed 16.
            string after = before.Replace("\"tall\"\t\t\"10\"", "\"tall\"\t\t\"16\"");
            Assert.Equal(signature.Concat(Encoding.ASCII.GetBytes(after)), File.ReadAllBytes(fontFile));
        }

        [Fact]
        public void NonNumberAsksAgainAndEmptyLineExits()
        {
            string fontFile = Path.Combine(steam, FontFile);
            string before = File.ReadAllText(fontFile);

            string output = Run("abc\n\n");

            Assert.Contains("Not a number! Try again.", output);
            // Splitting on the prompt and subtracting one counts it: once for "abc", once more for
            // the retry, then the empty line exits.
            Assert.Equal(2, output.Split(new[] { "Input new Dota2 console font size." }, StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("Working time", output);
            Assert.Equal(before, File.ReadAllText(fontFile));
        }

        [Fact]
        public void GameFolderIsFoundFromWorkingFolderElseRegistrySteamPath()
        {
            Assert.Equal(InstallDir, new SourceConfigChanger().GetDota2InstallPath());

            // Leaving the Steam copy forces the lookup to fall back to the registry SteamPath
            // value.
            Environment.CurrentDirectory = testDirectory;
            Registry.SetValue(@"HKEY_CURRENT_USER\SOFTWARE\Valve\Steam", "SteamPath", steam);
            try
            {
                Assert.Equal(InstallDir, new SourceConfigChanger().GetDota2InstallPath());
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Valve\Steam");
            }
        }

        [Theory]
        [InlineData("config/config.vdf", true)]
        [InlineData("config/config.vdf", false)]
        [InlineData(FontFile, true)]
        public void MissingConfigAppBlockOrFontFileFails(string file, bool delete)
        {
            string path = Path.Combine(steam, file);
            // Cases: config.vdf deleted, config.vdf with "570" renamed to "571", or font file
            // deleted; each must print "Failed!!!".
            if (delete)
                File.Delete(path);
            else
                File.WriteAllText(path, File.ReadAllText(path).Replace("\"570\"", "\"571\""));

            Assert.Contains("Failed!!!", Run("16\n"));
        }
    }
}
