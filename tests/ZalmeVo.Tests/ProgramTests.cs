/*
 * Runs ZalmeVo.exe as a child Mono process and checks its exit code and output against what the
 * stubs print for each Windows call. Each test instance gets a fresh random temporary folder
 * through the config field, which Run passes on as XDG_CONFIG_HOME. Run also puts the stubs folder
 * first on PATH and passes the package name and the shared files as environment variables. The
 * tests cover toasts built from JSON, sharing files, package deployment requests, and failures
 * that must be appended to the log and end with a nonzero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZalmeVo.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The random folder is the parent of a created Front subfolder. The app's files are then
        /// expected under Front, as sharedContent.json and logs/ZalmeVo.log show below.
        /// </summary>
        readonly string config = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "Front")).Parent.FullName;

        // Starts ZalmeVo under Mono as its users do, with its own application data folder and stubs/ on PATH.
        (int Code, string Output) Run(string packageFullName, string sharedFiles, params string[] args)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            // Each argument is wrapped in double quotes with any inner quote backslash-escaped,
            // and the exe path goes first. For example, {"link":"/inbox"} becomes
            // "{\"link\":\"/inbox\"}".
            var start = new ProcessStartInfo("mono", string.Join(" ", args.Prepend(Path.Combine(bin, "ZalmeVo.exe")).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var variables = start.EnvironmentVariables;
            variables["XDG_CONFIG_HOME"] = config;
            // The path climbs five levels from the output folder to stubs. The trailing ':' ends
            // that entry, so the earlier PATH still follows it.
            variables["PATH"] = Path.Combine(bin, "../../../../../stubs:") + variables["PATH"];
            // Tests pass null here when a run is not tied to a package name.
            variables["PACKAGE_FULL_NAME"] = packageFullName;
            variables["SHARED_FILES"] = sharedFiles;
            using (var process = Process.Start(start))
            {
                // The process has to exit within five seconds, or the test fails.
                Assert.True(process.WaitForExit(5000));
                // Standard output comes first and standard error after it, so each expected string
                // covers both streams in that order.
                return (process.ExitCode, process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void ToastShowsWhatTheJsonAsksFor()
        {
            // The first run sets every field and expects the scenario, audio and dismiss action to
            // appear. The second sends only the link and title and expects an empty image src, an
            // empty second text and none of those extras. Each toast ends in '\n' because the stub
            // prints it with Console.WriteLine.
            Assert.Equal((0, "<toast activationType=\"protocol\" launch=\"lorlazo://inbox\" scenario=\"reminder\"><visual><binding template=\"ToastGeneric\">"
                + "<image placement=\"appLogoOverride\" src=\"https://front/i.png\" /><text>Hi</text><text>There</text></binding></visual>"
                + "<audio src=\"ms-appx:///chat.wav\" /><actions><action activationType=\"system\" arguments=\"dismiss\" content=\"Dismiss\" /></actions></toast>\n"),
                Run(null, null, "/showNotification", "{\"link\":\"/inbox\",\"title\":\"Hi\",\"body\":\"There\",\"iconUrl\":\"https://front/i.png\",\"type\":\"front_chat\",\"requireInteraction\":true}"));
            Assert.Equal((0, "<toast activationType=\"protocol\" launch=\"lorlazo://inbox\"><visual><binding template=\"ToastGeneric\">"
                + "<image placement=\"appLogoOverride\" src=\"\" /><text>Hi</text><text></text></binding></visual></toast>\n"),
                Run(null, null, "/showNotification", "{\"link\":\"/inbox\",\"title\":\"Hi\"}"));
        }

        [Fact]
        public void ShareCopiesTheFilesAndHandsThemToFront()
        {
            // Each file holds its own path as its text, so the copies can be matched to the
            // originals by content below.
            var files = new[] { "a.txt", "b.txt" }.Select(name => Path.Combine(config, name)).ToArray();
            foreach (var file in files)
                File.WriteAllText(file, file);
            var sharedContent = Path.Combine(config, "Front", "sharedContent.json");

            // Files are joined with ':', which is Path.PathSeparator on Unix, and the stub splits
            // SHARED_FILES on that separator.
            var run = Run("PelreVio_1.0.0.0_x86__g5sr7v8atr4ag", string.Join(":", files));
            var json = File.ReadAllText(sharedContent);
            Assert.Equal((0, $"Front opened lorlazo://share with:\n{json}\n"), run);
            var shared = JObject.Parse(json);
            Assert.Empty(shared["textContents"]);
            Assert.Empty(shared["errors"]);
            var copies = shared["filePaths"].Select(path => (string)path).ToArray();
            Assert.Equal(files.Select(Path.GetFileName), copies.Select(Path.GetFileName));
            // Once config itself is removed, exactly one folder must remain among the copies'
            // folders.
            Assert.Single(copies.Select(Path.GetDirectoryName).Distinct().Except(new[] { config }));
            Assert.Equal(files.Select(File.ReadAllText), copies.Select(File.ReadAllText));

            // A second run with the same files but no package name must not write
            // sharedContent.json again.
            File.Delete(sharedContent);
            Run(null, string.Join(":", files));
            Assert.False(File.Exists(sharedContent));
        }

        [Theory]
        [InlineData("/install", "AddPackageByUriAsync {0}\n")]
        [InlineData("/installAllUsers", "StagePackageAsync {0}\nProvisionPackageForAllUsersAsync PelreVio_g5sr7v8atr4ag\n")]
        [InlineData("/uninstall", "RemovePackageAsync PelreVio_1.0.0.0_x86__g5sr7v8atr4ag None\n")]
        [InlineData("/uninstallAllUsers", "RemovePackageAsync PelreVio_1.0.0.0_x86__g5sr7v8atr4ag RemoveForAllUsers\n")]
        public void DeploymentRequestsThePackage(string command, string requests)
        {
            var package = Path.Combine(config, "PelreVio.msix");
            // The file exists but is empty, which is enough to pass the stub's File.Exists check.
            // The expected request lines then get the package path put in for {0}.
            File.WriteAllText(package, "");
            Assert.Equal((0, string.Format(requests, package)), Run(null, null, command, package));
        }

        /// <summary>
        /// The cases are a package file that does not exist, toast JSON without the required title
        /// (the stub's GetNamedString throws KeyNotFoundException), and input that JToken.Parse
        /// rejects.
        /// </summary>
        [Theory]
        [InlineData("Error (", "/install", "/nowhere/PelreVio.msix")]
        [InlineData("KeyNotFoundException: title", "/showNotification", "{\"link\":\"/inbox\"}")]
        [InlineData("JsonReaderException", "/showNotification", "not json")]
        public void FailureIsLoggedAndThrown(string logged, params string[] args)
        {
            var log = Path.Combine(Directory.CreateDirectory(Path.Combine(config, "Front", "logs")).FullName, "ZalmeVo.log");
            // The log is seeded with "earlier\n" first, so that the StartsWith check proves the
            // failure was appended to the log rather than written over it.
            File.WriteAllText(log, "earlier\n");
            Assert.NotEqual(0, Run(null, null, args).Code);
            Assert.StartsWith("earlier\n", File.ReadAllText(log));
            Assert.Contains(logged, File.ReadAllText(log));
        }
    }
}
