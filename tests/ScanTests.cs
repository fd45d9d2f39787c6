/*
 * Tests the scan and the choice that follows it, with no StandIn running. Each test builds a fresh
 * game folder, changes it, writes the answers to standard input and checks the printed report.
 * When all files are valid, the checker asks no choice and only waits for Enter.
 */
using System.IO;
using Xunit;

namespace IGI2GameFileIntegrityChecker.Tests
{
    public class ScanTests
    {
        [Fact]
        public void ScanReportsEachFileAndTwoSkipsTheRepair()
        {
            string game = CheckerRun.GameFolder();
            File.AppendAllText(Path.Combine(game, "Config.qsc"), "changed");
            File.Delete(Path.Combine(game, "Missions/Location0/Level1/objects.qsc"));

            // "2" declines the repair, and the empty line answers the exit prompt.
            using var run = new CheckerRun(game, "2\n\n");
            string output = run.Finish();

            Assert.Contains("IGI2.exe                                               ✅ OK", output);
            Assert.Contains("Config.qsc                                             ❌ HASH MISMATCH", output);
            // Scan lines pad each path to a fixed column and use backslashes, unlike the forward
            // slashes in the repair output.
            Assert.Contains("Missions\\Location0\\Level1\\objects.qsc                  ❌ MISSING", output);
            Assert.Contains("Missing Files (1):\n - Missions\\Location0\\Level1\\objects.qsc", output);
            Assert.Contains("Hash Mismatches (1):\n - Config.qsc", output);
            Assert.Contains("Repair skipped.", output);
            Assert.Contains("Press Enter to exit...", output);
            // Skipping the repair leaves the missing file missing and the changed file as it was.
            Assert.False(File.Exists(Path.Combine(game, "Missions/Location0/Level1/objects.qsc")));
            Assert.EndsWith("changed", File.ReadAllText(Path.Combine(game, "Config.qsc")));
        }

        [Fact]
        public void AllFilesRightOffersNoChoice()
        {
            // With nothing wrong there is no choice to make, so the single newline only answers
            // the exit prompt.
            using var run = new CheckerRun(CheckerRun.GameFolder(), "\n");
            string output = run.Finish();

            Assert.Contains("All files are valid. No errors detected.", output);
            Assert.DoesNotContain("Enter your choice", output);
            Assert.Contains("Press Enter to exit...", output);
        }

        [Fact]
        public void RunsOnTheEmbeddedOctokitWithNoOctokitDllBesideTheProgram()
        {
            string game = CheckerRun.GameFolder();
            string program = Path.Combine(game, "IGI2GameFileIntegrityChecker.exe");
            // The copy sits alone in the game folder with no Octokit.dll beside it, so it can only
            // run on the Octokit built into the program.
            File.Copy(CheckerRun.Program, program);

            using var run = new CheckerRun(program, game, "\n");

            Assert.Contains("All files are valid. No errors detected.", run.Finish());
        }

        [Fact]
        public void WrongAnswerPromptsAgainAndEndOfInputEndsTheRun()
        {
            string game = CheckerRun.GameFolder();
            File.Delete(Path.Combine(game, "IGI2.exe"));

            using var run = new CheckerRun(game, "3\n");
            string output = run.Finish();

            // Input is not echoed, so the warning follows the prompt on the same line; after "3",
            // the second prompt meets the end of input.
            Assert.Contains("Enter your choice (1 or 2): ⚠️  Invalid input. Please enter 1 or 2.\n\nEnter your choice (1 or 2): ", output);
            // The run ends at the end of input without reaching the exit prompt.
            Assert.DoesNotContain("Press Enter to exit...", output);
        }
    }
}
