/*
 * Tests the repair path from start to end. Each test makes a fresh game folder with
 * CheckerRun.GameFolder, damages or removes files in it, starts StandIn on a free port as the
 * GitHub API, and runs the checker with the answers "1" and then Enter. The order in which the two
 * processes start matters: the first test starts the checker before anything listens, and the
 * others start StandIn first.
 */
using System.IO;
using Xunit;

namespace IGI2GameFileIntegrityChecker.Tests
{
    public class RepairTests
    {
        [Fact]
        public void RepairWaitsForTheConnectionThenWritesTheServedFiles()
        {
            string game = CheckerRun.GameFolder();
            // IGI2.exe is short, so its content is decoded inline; objects.qsc is fetched from download_url.
            File.AppendAllText(Path.Combine(game, "IGI2.exe"), "changed");
            File.Delete(Path.Combine(game, "Missions/Location0/Level1/objects.qsc"));
            int port = StandIn.FreePort();

            using var run = new CheckerRun(game, "1\n\n", StandIn.Settings(port));
            // Nothing listens on the port yet, so the connectivity probe fails; StandIn starts
            // only once the retry message shows, which proves that the repair waits instead of
            // giving up.
            run.WaitFor("❌ No internet. Retrying in 5 seconds...");
            using var api = new StandIn(port, "stubs/game-files", rateLimit: 5);
            string output = run.Finish();

            // StandIn does not count rate_limit requests, so the check before downloading still
            // sees all 5 of 5 left.
            Assert.Contains("GitHub API rate limit: 5/5 requests left", output);
            Assert.Contains("✅ Repair process complete.", output);
            // Each repaired file must equal, byte for byte, the copy that StandIn served.
            foreach (var file in new[] { "IGI2.exe", "Missions/Location0/Level1/objects.qsc" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(CheckerRun.Root, "stubs/game-files", file)), File.ReadAllBytes(Path.Combine(game, file)));
        }

        [Fact]
        public void DownloadFailingItsHashOrMissingFromTheRepositoryIsNotWritten()
        {
            string game = CheckerRun.GameFolder();
            File.AppendAllText(Path.Combine(game, "Config.qsc"), "changed");
            File.AppendAllText(Path.Combine(game, "Weapons/weapons.res"), "changed");
            // A second fresh copy serves as the repository. Its Config.qsc gets other content, so
            // that download fails the hash check, and its weapons.res is deleted, so the contents
            // API answers 404.
            string repository = CheckerRun.GameFolder();
            File.WriteAllText(Path.Combine(repository, "Config.qsc"), "tampered");
            File.Delete(Path.Combine(repository, "Weapons/weapons.res"));
            int port = StandIn.FreePort();

            using var api = new StandIn(port, repository);
            using var run = new CheckerRun(game, "1\n\n", StandIn.Settings(port));
            string output = run.Finish();

            // Only the last progress block, from the final 📦 on, shows where each file ended.
            string final = output.Substring(output.LastIndexOf("📦"));
            Assert.Contains("❌ [WAITING]  -1%  Config.qsc", final);
            Assert.Contains("❌ [WAITING]  -1%  Weapons/weapons.res", final);
            Assert.Contains("✅ Repair process complete.", output);
            // Both game files still end with the appended text, so neither was overwritten.
            Assert.EndsWith("changed", File.ReadAllText(Path.Combine(game, "Config.qsc")));
            Assert.EndsWith("changed", File.ReadAllText(Path.Combine(game, "Weapons/weapons.res")));
        }

        [Fact]
        public void RateLimitedRequestWaitsAMinute()
        {
            string game = CheckerRun.GameFolder();
            File.Delete(Path.Combine(game, "IGI2.exe"));
            int port = StandIn.FreePort();

            // With a limit of 0, StandIn answers every contents request with 403 and the
            // rate-limit headers. The test ends once the wait message shows, and Dispose kills the
            // checker.
            using var api = new StandIn(port, "stubs/game-files", rateLimit: 0);
            using var run = new CheckerRun(game, "1\n\n", StandIn.Settings(port));

            run.WaitFor("GitHub API rate limit: 0/0 requests left");
            run.WaitFor("❌ GitHub API rate limit exceeded. Waiting 60 seconds...");
        }

        [Fact]
        public void UnreachableRateLimitIsWarnedAndTheRepairGoesOn()
        {
            string game = CheckerRun.GameFolder();
            File.Delete(Path.Combine(game, "IGI2.exe"));
            int port = StandIn.FreePort();

            using var api = new StandIn(port, "stubs/game-files");
            // The connectivity probe reaches the stand-in, the API address nothing.
            using var run = new CheckerRun(game, "1\n\n", ("IGI2_INTERNET_CHECK_URL", $"http://localhost:{port}/"), ("IGI2_GITHUB_API_URL", $"http://localhost:{StandIn.FreePort()}/"));

            run.WaitFor("⚠️  Could not fetch GitHub API rate limit. Continuing anyway...");
            // Only IGI2.exe was removed, so exactly one file is queued for download.
            run.WaitFor("⏳ Preparing to download 1 files...");
        }
    }
}
