/*
 * Sets up what the integration tests share: a registry and event log of their own, the encrypted
 * configuration the service reads, and the processes it runs. The static constructor runs before
 * any member of Sandbox is used, so Mono's variables are set before Reset first touches the
 * registry, and every child process started later inherits them. Tests run one at a time because
 * they all share this one registry and log folder. ChildProcess gathers a program's output lines
 * under a lock, so tests can poll them with WaitForLine while the program still writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Microsoft.Win32;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntMobileScheduler.Tests
{
    /// <summary>
    /// Points Mono's registry and event log at folders of the tests' own (the child processes
    /// inherit them), writes the service's configuration there and starts the service and the
    /// SQL Server stand-in under Mono.
    /// </summary>
    static class Sandbox
    {
        internal const string RootKey = "SOFTWARE\\Syvafen Business Solutions S.A.\\MobileScheduler";
        internal const string Login = "mobile";
        internal const string Password = "Secret123";
        /// <summary>
        /// A 32-byte key, so Aes works as AES-256, and a 16-byte IV, one AES block; Reset stores
        /// both in Base64.
        /// </summary>
        internal static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        internal static readonly byte[] IV = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();

        static readonly string EventLogFolder;

        static Sandbox()
        {
            // A new GUID-named folder for each test run, so separate runs do not share a registry
            // or event log.
            string folder = Path.Combine(Path.GetTempPath(), "IntMobileScheduler.Tests." + Guid.NewGuid().ToString("N"));
            EventLogFolder = Path.Combine(folder, "eventlog");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(folder, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
        }

        /// <summary>
        /// Empties the service's registry key and the event log, then writes the Data key.
        /// </summary>
        internal static void Reset()
        {
            // Passing false makes a missing key no error, as before the first test.
            Registry.LocalMachine.DeleteSubKeyTree(RootKey, false);
            if (Directory.Exists(EventLogFolder)) Directory.Delete(EventLogFolder, true);

            using (RegistryKey data = Registry.LocalMachine.CreateSubKey(RootKey + "\\Data"))
            {
                data.SetValue("Key", Convert.ToBase64String(Key));
                data.SetValue("KeySec", Convert.ToBase64String(IV));
                // Both login values and both password values get the same cipher text, because
                // Encrypt always uses the same key and IV.
                foreach (string name in new[] { "KeyLogC", "KeyLogM" }) data.SetValue(name, Encrypt(Login));
                foreach (string name in new[] { "KeyLogCp", "KeyLogMp" }) data.SetValue(name, Encrypt(Password));
            }
        }

        internal static void WritePair(string uniqueId, int port, string centralBase, string mobileBase, string intervals)
        {
            using (RegistryKey pair = Registry.LocalMachine.CreateSubKey(RootKey + "\\DBList\\" + uniqueId))
            {
                pair.SetValue("ServerName", "localhost," + port);
                pair.SetValue("CentralBaseName", centralBase);
                pair.SetValue("MobileBaseName", mobileBase);
                pair.SetValue("Intervals", intervals);
            }
        }

        /// <summary>
        /// Encrypts the way VerDataCon.GetUnCryptData decrypts: AES with the default CBC mode and
        /// PKCS7 padding, clear text in UTF-8, result in Base64. For example, "Secret123" is 9
        /// bytes, pads to one 16-byte block and becomes 24 Base64 characters.
        /// </summary>
        internal static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Key, IV))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// The messages of all event log entries written so far, in one text.
        /// </summary>
        internal static string EventLogText()
        {
            string folder = Path.Combine(EventLogFolder, "Application");
            // Joins every file in the Application log folder, in whatever order GetFiles returns,
            // so callers only test whether a text is contained; before the first entry it is the
            // empty string.
            return Directory.Exists(folder) ? string.Concat(Directory.GetFiles(folder).Select(File.ReadAllText)) : string.Empty;
        }

        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static ChildProcess StartStandIn(int port, string password, string databases, int delaySeconds = 0)
        {
            ChildProcess standIn = new ChildProcess("mono", String.Format("SqlServerStandIn.exe {0} {1} {2} {3} {4}", port, Login, password, databases, delaySeconds));
            Assert.True(standIn.WaitForLine(line => line.StartsWith("Listening"), 20), "The stand-in did not start.");
            return standIn;
        }

        internal static bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Returns true as soon as the condition holds, checking every 100 ms, and false once
            // it still fails after the given number of seconds.
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>
    /// A program run from the tests' folder, with its output lines gathered as they come.
    /// </summary>
    sealed class ChildProcess : IDisposable
    {
        readonly Process _process;
        readonly List<string> _lines = new List<string>();

        internal ChildProcess(string fileName, string arguments)
        {
            _process = new Process();
            _process.StartInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Output lines arrive on another thread, so the list is locked here and in Lines; a
            // null Data marks the end of the output.
            _process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
        }

        internal int Id { get { return _process.Id; } }

        internal string[] Lines
        {
            // Returns a copy, so callers can enumerate it while new lines keep arriving.
            get { lock (_lines) return _lines.ToArray(); }
        }

        internal bool WaitForLine(Func<string, bool> predicate, int seconds)
        {
            return Sandbox.WaitFor(() => Lines.Any(predicate), seconds);
        }

        internal void PressEnter()
        {
            // Writes an empty line to standard input, which StopConsole uses to stop the
            // interactive service.
            _process.StandardInput.WriteLine();
        }

        internal bool WaitForExit(int seconds)
        {
            return _process.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.Dispose();
        }
    }
}
