/*
 * Tests the downloader end to end by launching the built program as a separate dotnet process,
 * capturing its standard output and inspecting the files it leaves in a fresh temporary directory.
 * RunAgainstServer finds a free loopback port and serves a single request from a background task
 * while the program runs. It then waits for that task before returning the output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace downloader.Tests
{
    public class ProgramTests
    {
        static readonly byte[] Served = { 1, 2, 3, 0, 255, 42 };

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty temporary
        /// directory. The usage test relies on this when it checks that the directory stays empty.
        /// </summary>
        readonly string FileName = Path.Combine(Directory.CreateTempSubdirectory().FullName, "data.bin");

        // Starts the built Downloader.dll as a user would and returns what it printed.
        static string Run(params string[] args)
        {
            string Program = Path.Combine(AppContext.BaseDirectory, "Downloader.dll");
            // The DLL path is placed before the test's arguments so dotnet runs it with them; only
            // standard output is redirected.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", args.Prepend(Program)) { RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // ReadToEnd blocks until the child closes its output, so the whole printout is
                // returned.
                return process.StandardOutput.ReadToEnd();
            }
        }

        // Runs the program for one path of a loopback HttpListener that serves Served at /data.bin
        // and answers 404 for any other path.
        string RunAgainstServer(string Resource)
        {
            // Port 0 makes the OS pick a free port; the probe is stopped so HttpListener can bind
            // that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(Url);
                listener.Start();
                // Only one GetContext call is made, so each run answers exactly one request.
                Task answer = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    bool found = context.Request.Url.AbsolutePath == "/data.bin";
                    context.Response.StatusCode = found ? 200 : 404;
                    // For a 404 the body is empty.
                    context.Response.Close(found ? Served : new byte[0], false);
                });
                string output = Run(Url + Resource, FileName);
                // Waiting after the program exits makes any exception from the server task fail
                // the test.
                answer.Wait();
                return output;
            }
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageAndWritesNothing()
        {
            // Three arguments are given where two are expected.
            string output = Run("http://127.0.0.1:1/data.bin", FileName, "extra");
            Assert.Contains("Welcome to Downloader.exe", output);
            Assert.Contains("Second parameter = Destination file name", output);
            Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(FileName)));
        }

        [Fact]
        public void DownloadReplacesOlderFileAndStaleTempFile()
        {
            File.WriteAllText(FileName, "older");
            File.WriteAllText(FileName + ".tmp", "stale");
            string output = RunAgainstServer("data.bin");
            Assert.Equal(Served, File.ReadAllBytes(FileName));
            Assert.False(File.Exists(FileName + ".tmp"));
            Assert.EndsWith("done", output.Trim());
        }

        [Fact]
        public void FailedDownloadLogsErrorAndLeavesEmptyFile()
        {
            string output = RunAgainstServer("missing.bin");
            Assert.Contains("(404)", output);
            Assert.EndsWith("done", output.Trim());
            Assert.Empty(File.ReadAllBytes(FileName));
        }
    }
}
