/*
 * Checks a fixed list of game files under the working directory against expected SHA-256 hashes,
 * both read from embedded resources, and offers to restore missing or mismatched files from a
 * GitHub repository. Main sorts each listed file into missing, mismatched, unhashed or OK, prints
 * a summary, and on choice "1" waits for a connection, reports the API rate limit and builds one
 * DownloadJob per bad file. DownloadAllFilesAsync runs up to four downloads at once while a second
 * loop redraws every job's bar. Each download fetches the content through Octokit, checks its hash
 * and writes it to disk. The jobs are the only state shared between the download tasks and the
 * display loop, which reads Status and Progress without locking.
 */
using Octokit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IGI2GameFileIntegrityChecker
{
    /// <summary>
    /// One file to restore. FilePath is the repository path and LocalPath the absolute destination.
    /// The download task writes Status and Progress while the display loop reads them.
    /// </summary>
    internal class DownloadJob
    {
        public string FilePath { get; set; }
        public string LocalPath { get; set; }
        /// <summary>
        /// Holds 0 to 100 while writing, or -1 while waiting or after an error, which
        /// BuildProgressBar shows as "[WAITING]".
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// The display matches "Done", "Error", "Downloading" and "Waiting for Internet". Any other
        /// value, such as "Pending" or "RateLimited", gets the default hourglass icon.
        /// </summary>
        public string Status { get; set; } = "Pending";
        /// <summary>
        /// Null when the hash resource has no entry for the file, and then downloaded bytes are
        /// written without a check.
        /// </summary>
        public string ExpectedHash { get; set; }
    }

    public class Program
    {
        // Registered from the static constructor, which runs before Main's body is compiled: that
        // body holds Octokit types, so a resolver registered inside it would come too late. It
        // supplies the embedded copy whenever normal loading of Octokit fails.
        static Program()
        {
            LoadOctokitDLLFile();
        }

        public static async Task Main()
        {
            // UTF-8 output lets the emoji status icons and box-drawing characters print.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.Title = "IGI 2: Game File Integrity Checker";
            PrintHeader();

            // Listed paths are resolved against the current working directory, so the tool has to
            // be started from the game folder.
            string root = Environment.CurrentDirectory;
            // Resource names must match the default namespace plus folder. A missing resource
            // gives a null stream, and the StreamReader then throws before any check runs.
            var requiredFiles = LoadEmbeddedFileList("IGI2GameFileIntegrityChecker.Resources.RequiredFilesList.txt");
            // Keys must match the list entries character for character, because the dictionary
            // uses the default case-sensitive comparer.
            var fileHashes = LoadEmbeddedHashDict("IGI2GameFileIntegrityChecker.Resources.RequiredFilesHashes.json");

            var missingFiles = new List<string>();
            var hashMismatches = new List<string>();
            int currentFileNumber = 1;

            foreach (var file in requiredFiles)
            {
                string fullPath = Path.Combine(root, file);
                Console.ForegroundColor = ConsoleColor.DarkGray;
                // Right-aligns the index to three places, e.g. file 7 of 120 prints "[  7/120]".
                string counter = $"[{currentFileNumber,3}/{requiredFiles.Count}]";
                string trimmedPath = TrimPath(file, 50);

                // Padding to 55 columns after trimming to 50 keeps the status words in one column.
                Console.Write($"{counter} {trimmedPath,-55}");

                if (!File.Exists(fullPath))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("❌ MISSING");
                    missingFiles.Add(file);
                }
                else
                {
                    // Produces lowercase hex. The comparison below ignores case, so uppercase
                    // hashes in the JSON still match.
                    string actualHash = ComputeSHA256(fullPath);
                    if (fileHashes.TryGetValue(file, out var expectedHash))
                    {
                        if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
                        {
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine("❌ HASH MISMATCH");
                            hashMismatches.Add(file);
                        }
                        else
                        {
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.WriteLine("✅ OK");
                        }
                    }
                    else
                    {
                        // A present file without a hash is counted as neither missing nor
                        // mismatched, so it is never offered for repair.
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        Console.WriteLine("⚠️  NO HASH");
                    }
                }

                currentFileNumber++;
            }

            PrintSummary(missingFiles, hashMismatches);

            // The prompt appears only when at least one file is missing or mismatched. Otherwise
            // Main goes straight to the exit prompt.
            if (missingFiles.Count > 0 || hashMismatches.Count > 0)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("\n[1] Yes - Download and repair missing/incorrect files");
                Console.WriteLine("[2] No  - Skip repair and exit");

                string input = null;
                while (true)
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    Console.Write("Enter your choice (1 or 2): ");
                    Console.ResetColor();

                    input = Console.ReadLine();
                    // ReadLine gives null once input has ended, e.g. redirected from an empty
                    // file. Main then returns at once and skips the final Enter prompt.
                    if (input == null) return;
                    input = input.Trim();

                    if (input == "1" || input == "2") break;

                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("⚠️  Invalid input. Please enter 1 or 2.\n");
                    Console.ResetColor();
                }

                if (input == "1")
                {
                    Console.WriteLine("\nChecking internet connection...");
                    // Blocks until a check succeeds. Each failed round costs up to the 3-second
                    // request timeout plus the 5-second pause.
                    while (!IsInternetAvailable())
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("❌ No internet. Retrying in 5 seconds...");
                        Console.ResetColor();
                        Console.WriteLine("(Press Ctrl+C to cancel)\n");
                        await Task.Delay(5000);
                    }

                    // The rate-limit lookup is informational only. Any failure is swallowed and
                    // the repair goes on.
                    try
                    {
                        var github = new GitHubClient(new ProductHeaderValue("IGI2Tool"), GitHubApiAddress);
                        var credentials = new Octokit.Credentials("YOUR_GITHUB_TOKEN");
                        github.Credentials = credentials;

                        var core = (await github.RateLimit.GetRateLimits()).Resources.Core;
                        Console.ForegroundColor = ConsoleColor.Green;
                        // The reset time is converted to local time and shown in the long time
                        // pattern "T".
                        Console.WriteLine($"ℹ️  GitHub API rate limit: {core.Remaining}/{core.Limit} requests left, resets at {core.Reset.LocalDateTime:T}\n");
                        Console.ResetColor();
                    }
                    catch
                    {
                        Console.ForegroundColor = ConsoleColor.DarkYellow;
                        Console.WriteLine("⚠️  Could not fetch GitHub API rate limit. Continuing anyway...\n");
                        Console.ResetColor();
                    }

                    // Missing files come first, then mismatches. A file lands in only one list
                    // because the branches above are exclusive.
                    var downloadJobs = missingFiles.Concat(hashMismatches)
                        .Select(file => new DownloadJob
                        {
                            FilePath = file.Replace("\\", "/"),
                            LocalPath = Path.Combine(Environment.CurrentDirectory, file),
                            ExpectedHash = fileHashes.TryGetValue(file, out var expected) ? expected : null
                        })
                        .ToList();

                    Console.WriteLine($"⏳ Preparing to download {downloadJobs.Count} files...\n");
                    await DownloadAllFilesAsync(downloadJobs);

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("\n✅ Repair process complete.");
                    Console.ResetColor();
                }
                else
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    Console.WriteLine("ℹ️  Repair skipped.");
                    Console.ResetColor();
                }
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("\nPress Enter to exit...");
            Console.ResetColor();
            Console.ReadLine();
        }

        private static async Task DownloadAllFilesAsync(List<DownloadJob> jobs)
        {
            if (jobs.Count == 0)
            {
                Console.WriteLine("No files to download.");
                return;
            }

            // The slot is taken in the loop before each task starts, so the loop itself waits
            // while four run. The display task below starts only after the last job has been
            // launched.
            int maxParallel = 4;
            var semaphore = new SemaphoreSlim(maxParallel);
            var tasks = new List<Task>();

            foreach (var job in jobs)
            {
                await semaphore.WaitAsync();
                var task = Task.Run(async () =>
                {
                    try
                    {
                        // Errors are mostly handled inside the call. This catch marks the job as
                        // failed if anything still escapes.
                        await DownloadFileFromGitHub("ZalleRio", "IGI2GameFiles", "main", job);
                    }
                    catch
                    {
                        job.Status = "Error";
                    }
                    finally
                    {
                        // Releasing in finally frees the slot even when a job throws, so the
                        // launch loop cannot stall.
                        semaphore.Release();
                    }
                });
                tasks.Add(task);
            }

            var allTasks = Task.WhenAll(tasks);

            // Redraws every 300 ms until all downloads finish. Each pass appends a full listing
            // below the previous one.
            var displayTask = Task.Run(async () =>
            {
                while (!allTasks.IsCompleted)
                {
                    Console.WriteLine("📦 Downloading missing/corrupted files...\n");

                    foreach (var job in jobs)
                    {
                        string bar = BuildProgressBar(job.Progress);
                        string icon = job.Status switch
                        {
                            "Done" => "✅",
                            "Error" => "❌",
                            "Downloading" => "⬇",
                            "Waiting for Internet" => "⌛",
                            _ => "⌛"
                        };

                        Console.WriteLine($"{icon} {bar} {job.Progress,3}%  {TrimPath(job.FilePath, 40)}");
                    }

                    await Task.Delay(300);
                }
            });

            // Awaiting the downloads first and then the display loop ensures the loop has stopped
            // before the final listing is printed.
            await allTasks;
            await displayTask;

            // Clears the scrolled history and prints each job's end state once.
            Console.Clear();
            Console.WriteLine("📦 Downloading missing/corrupted files...\n");
            foreach (var job in jobs)
            {
                string bar = BuildProgressBar(job.Progress);
                string icon = job.Status switch
                {
                    "Done" => "✅",
                    "Error" => "❌",
                    "Downloading" => "⬇",
                    "Waiting for Internet" => "⌛",
                    _ => "⌛"
                };

                Console.WriteLine($"{icon} {bar} {job.Progress,3}%  {TrimPath(job.FilePath, 40)}");
            }
        }

        /// <summary>
        /// Retries until the file is written, the downloaded bytes fail the hash check, or the API
        /// answers bad credentials or a missing path. Other network and API errors loop forever
        /// with a pause.
        /// </summary>
        private static async Task DownloadFileFromGitHub(string owner, string repo, string branch, DownloadJob job)
        {
            // Every pass rechecks connectivity and builds a fresh client, so nothing from a failed
            // attempt carries over.
            while (true)
            {
                try
                {
                    if (!IsInternetAvailable())
                    {
                        job.Status = "Waiting for Internet";
                        // -1 makes the bar show "[WAITING]" until the connection returns.
                        job.Progress = -1;
                        await Task.Delay(3000);
                        continue;
                    }

                    var github = new GitHubClient(new ProductHeaderValue("IGI2Tool"), GitHubApiAddress);
                    var credentials = new Octokit.Credentials("YOUR_GITHUB_TOKEN");
                    github.Credentials = credentials;

                    var contentList = await github.Repository.Content.GetAllContentsByRef(
                        owner, repo, job.FilePath, branch
                    );

                    // A file path returns a one-element list, and its single entry carries either
                    // inline content or a download URL.
                    var file = contentList[0];
                    byte[] data;
                    // Inline content is used when the Base64 the API sent decodes. Octokit's Content
                    // holds it already decoded as text. Otherwise the raw download URL is fetched.
                    if (!string.IsNullOrWhiteSpace(file.EncodedContent) && IsBase64(file.EncodedContent))
                    {
                        data = Convert.FromBase64String(file.EncodedContent);
                    }
                    else if (!string.IsNullOrWhiteSpace(file.DownloadUrl))
                    {
                        using (var client = new WebClient())
                        {
                            data = await client.DownloadDataTaskAsync(file.DownloadUrl);
                        }
                    }
                    else
                    {
                        throw new Exception("No downloadable content found.");
                    }

                    // The hash is checked on the full bytes before anything is written, so a bad
                    // copy never replaces the local file. A mismatch ends the job with no retry.
                    if (!string.IsNullOrEmpty(job.ExpectedHash) &&
                        !string.Equals(ComputeSHA256(data), job.ExpectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        job.Status = "Error";
                        job.Progress = -1;
                        break;
                    }

                    job.Status = "Downloading";

                    int total = data.Length;
                    // One twentieth of the size per write, at least one byte. 1000 bytes gives
                    // chunk 50: twenty writes, with progress 5, 10, … 100. 7 bytes gives chunk 1
                    // and seven writes.
                    int chunk = Math.Max(1, total / 20);

                    // Creates missing parent folders. LocalPath is absolute, so it always has a
                    // directory part.
                    Directory.CreateDirectory(Path.GetDirectoryName(job.LocalPath));
                    // FileMode.Create truncates an existing mismatched file before the new bytes
                    // go in.
                    using (var fs = new FileStream(job.LocalPath, System.IO.FileMode.Create, FileAccess.Write))
                    {
                        int copied = 0;
                        while (copied < total)
                        {
                            int len = Math.Min(chunk, total - copied);
                            await fs.WriteAsync(data, copied, len);
                            // Cast to float before dividing, so integer division does not round
                            // the fraction to 0. E.g. 150 of 1000 bytes gives 15.
                            job.Progress = (int)((float)(copied + len) / total * 100);
                            // With twenty chunks, the pauses stretch a write over about 300 ms,
                            // one display redraw, so intermediate percentages can appear.
                            await Task.Delay(15);
                            // On the last pass copied may go past total, which ends the loop. The
                            // bytes written were already limited by len.
                            copied += chunk;
                        }
                    }

                    job.Progress = 100;
                    job.Status = "Done";
                    break;
                }
                catch (RateLimitExceededException)
                {
                    // The warning goes straight to the console from the task, so it interleaves
                    // with the display loop's output.
                    job.Status = "RateLimited";
                    job.Progress = -1;
                    Console.WriteLine("❌ GitHub API rate limit exceeded. Waiting 60 seconds...");
                    await Task.Delay(60000);
                    continue;
                }
                catch (ApiException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized || ex.StatusCode == HttpStatusCode.NotFound)
                {
                    // These fail the same way on every try, so the job ends as an error.
                    job.Status = "Error";
                    job.Progress = -1;
                    break;
                }
                catch
                {
                    // Any other failure shows as an error but is retried after 5 seconds. The
                    // status can still become "Done" later.
                    job.Status = "Error";
                    job.Progress = -1;
                    await Task.Delay(5000);
                }
            }
        }

        /// <summary>
        /// Checks that the string decodes as Base64 without throwing. It is used before decoding
        /// inline API content.
        /// </summary>
        private static bool IsBase64(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            input = input.Trim();
            // Base64 text always comes in groups of four characters. E.g. "QUJD" passes this test,
            // while "QUJ" is rejected without decoding.
            if (input.Length % 4 != 0)
                return false;

            try
            {
                Convert.FromBase64String(input);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string BuildProgressBar(int percent, int width = 20)
        {
            // Negative values mark waiting or failed jobs.
            if (percent < 0) return "[WAITING]";
            // E.g. 37% at width 20 gives 7.4, truncated to 7 filled and 13 empty cells.
            int filled = (int)(width * percent / 100.0);
            return $"[{new string('█', filled)}{new string('░', width - filled)}]";
        }

        /// <summary>
        /// Streams the file, so a large file is not loaded whole. Returns 64 lowercase hex
        /// characters.
        /// </summary>
        private static string ComputeSHA256(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha = SHA256.Create())
            {
                byte[] hashBytes = sha.ComputeHash(stream);
                var sb = new StringBuilder();
                foreach (var b in hashBytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Same lowercase hex format as the file overload, so downloaded bytes compare directly
        /// with stored hashes.
        /// </summary>
        private static string ComputeSHA256(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (var b in sha.ComputeHash(data))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static string TrimPath(string path, int maxLength = 50)
        {
            // Keeps the tail, which holds the file name. E.g. a 60-character path at max 50
            // becomes "..." plus its last 47 characters, 50 in total.
            if (path.Length > maxLength)
                return "..." + path.Substring(path.Length - maxLength + 3);
            return path;
        }

        // The API's base address can be set from the environment, so a run can be pointed at
        // another server than GitHub's.
        private static Uri GitHubApiAddress =>
            new Uri(Environment.GetEnvironmentVariable("IGI2_GITHUB_API_URL") ?? GitHubClient.GitHubApiUrl.ToString());

        /// <summary>
        /// True only for a 200 response. Timeouts, DNS failures and other statuses all give false.
        /// The IGI2_INTERNET_CHECK_URL environment variable can replace the default address.
        /// </summary>
        private static bool IsInternetAvailable()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                    Environment.GetEnvironmentVariable("IGI2_INTERNET_CHECK_URL") ?? "https://www.google.com");
                // Caps each check at 3 seconds.
                request.Timeout = 3000;

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch
            {
                return false;
            }
        }

        private static List<string> LoadEmbeddedFileList(string resourceName)
        {
            var list = new List<string>();

            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                // Lines are kept as read, untrimmed and including blank ones, and each becomes one
                // checked entry.
                while (!reader.EndOfStream)
                    list.Add(reader.ReadLine());
            }

            return list;
        }

        private static Dictionary<string, string> LoadEmbeddedHashDict(string resourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (var reader = new StreamReader(stream))
            {
                string json = reader.ReadToEnd();
                // Expects one JSON object that maps each relative path to its hex hash.
                return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(json);
            }
        }

        private static void PrintHeader()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("╔════════════════════════════════════════════════════════════════════════════╗");
            Console.WriteLine("║                   IGI 2 - Game File Integrity Checker                      ║");
            Console.WriteLine("╠════════════════════════════════════════════════════════════════════════════╣");
            Console.WriteLine("║   Tool Developed By  : JALLATOR                                        ║");
            Console.WriteLine("║   Discord Community  : https://chat.example/invite01                       ║");
            Console.WriteLine("╚════════════════════════════════════════════════════════════════════════════╝\n");
            Console.ResetColor();
        }

        /// <summary>
        /// Colours set here stay in effect after each block. The final Gray restores a neutral
        /// colour for the prompt that follows.
        /// </summary>
        private static void PrintSummary(List<string> missingFiles, List<string> hashMismatches)
        {
            Console.WriteLine("\n═════════════════════ SUMMARY ═════════════════════");

            if (missingFiles.Count > 0)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"\n❌ Missing Files ({missingFiles.Count}):");
                foreach (var m in missingFiles)
                    Console.WriteLine(" - " + m);
            }

            if (hashMismatches.Count > 0)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine($"\n❌ Hash Mismatches ({hashMismatches.Count}):");
                foreach (var m in hashMismatches)
                    Console.WriteLine(" - " + m);
            }

            // The success line appears only when both lists are empty, which is also when Main
            // skips the repair prompt.
            if (missingFiles.Count == 0 && hashMismatches.Count == 0)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("\n✅ All files are valid. No errors detected.");
            }

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine("\n════════════════════════════════════════════════════\n");
        }

        /// <summary>
        /// The handler runs only after normal probing has failed to find an assembly.
        /// </summary>
        private static void LoadOctokitDLLFile()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // Answers only a failed resolution of Octokit with the embedded copy. It returns
                // null for any other name, and when the resource is absent.
                if (new AssemblyName(e.Name).Name != "Octokit")
                    return null;
                string resourceName = "IGI2GameFileIntegrityChecker.Resources.Octokit.dll";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;
                    // The assembly is loaded from memory, so no copy of the DLL is written to
                    // disk.
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }
    }
}
