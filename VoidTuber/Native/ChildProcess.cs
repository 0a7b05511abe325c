using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Debug = System.Diagnostics.Debug;

namespace VTuber.Native
{
    /// <summary>
    /// A child process whose stdout/stderr stream back line by line and whose stdin
    /// accepts commands — pipes, not files, so a tool's progress and failures are
    /// known as soon as the tool prints them.
    /// Reader threads never touch Unity; subscribers must marshal (hop to the main
    /// thread) before using the API.
    /// </summary>
    public sealed class ChildProcess : IDisposable
    {
        /// <summary>
        /// Detach skips the exit-watcher thread, so HasExited stays false and WaitForExit only
        /// times out.
        /// </summary>
        [Flags] public enum Pipes { None = 0, Stdin = 1, Stdout = 2, Stderr = 4, StderrToStdout = 8, Detach = 16 }

        public int Id { get; private set; }
        /// <summary>-1 until the process has exited.</summary>
        public int ExitCode { get; private set; } = -1;
        public bool HasExited => exited;
        volatile bool exited;

        /// <summary>Fires once per stdout line, from a reader thread.</summary>
        public event Action<string> OutputLine;
        /// <summary>Fires once per stderr line, from a reader thread — with StderrToStdout, stderr arrives on <see cref="OutputLine"/> instead.</summary>
        public event Action<string> ErrorLine;
        public event Action Exited;

        readonly object writeLock = new object();
        Process proc;
        StreamWriter stdin;
        readonly List<Thread> readers = new List<Thread>();

        ChildProcess() { }

        public static ChildProcess Start(string exe, IEnumerable<string> args = null,
            Pipes pipes = Pipes.None, IDictionary<string, string> env = null, string cwd = null,
            Action<ChildProcess> subscribe = null)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = JoinArgs(args),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = (pipes & Pipes.Stdin) != 0,
                RedirectStandardOutput = (pipes & Pipes.Stdout) != 0,
                RedirectStandardError = (pipes & (Pipes.Stderr | Pipes.StderrToStdout)) != 0,
                WorkingDirectory = cwd ?? "",
            };
            if (psi.RedirectStandardOutput) psi.StandardOutputEncoding = System.Text.Encoding.UTF8;
            if (psi.RedirectStandardError) psi.StandardErrorEncoding = System.Text.Encoding.UTF8;
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            Process proc;
            try { proc = Process.Start(psi); }
            catch (Exception e) { throw new IOException("can't start " + exe + " (" + e.Message + ")", e); }
            if (proc == null) throw new IOException("can't start " + exe);
            var c = new ChildProcess { proc = proc };
            // Id may throw if the process has already exited; it stays 0 then.
            try { c.Id = proc.Id; } catch { }
            if (psi.RedirectStandardInput)
            {
                c.stdin = proc.StandardInput;
                c.stdin.AutoFlush = true;
                c.stdin.NewLine = "\n";
            }
            // Handlers go on before the pipes are read, or a fast tool's lines would reach no one.
            subscribe?.Invoke(c);
            if (psi.RedirectStandardOutput) c.readers.Add(StartReader(proc.StandardOutput, l => c.OutputLine?.Invoke(l)));
            if (psi.RedirectStandardError)
            {
                bool merge = (pipes & Pipes.StderrToStdout) != 0;
                // Merged stderr reaches OutputLine from its own thread, so ordering against stdout
                // lines is not guaranteed.
                c.readers.Add(StartReader(proc.StandardError, l => { if (merge) c.OutputLine?.Invoke(l); else c.ErrorLine?.Invoke(l); }));
            }
            if ((pipes & Pipes.Detach) == 0)
            {
                // Kill/WaitForExit poll the `exited` flag this thread sets.
                new Thread(() =>
                {
                    try { proc.WaitForExit(); c.ExitCode = proc.ExitCode; } catch { }
                    c.exited = true; c.Exited?.Invoke();
                }) { IsBackground = true, Name = "child " + Path.GetFileName(exe) }.Start();
            }
            return c;
        }

        static Thread StartReader(StreamReader r, Action<string> onLine)
        {
            var t = new Thread(() =>
            {
                // Subscriber exceptions are swallowed per line so one bad handler doesn't stop
                // reading the pipe.
                try { string line; while ((line = r.ReadLine()) != null) { try { onLine(line); } catch { } } }
                catch { }
            }) { IsBackground = true, Name = "child output" };
            t.Start();
            return t;
        }

        // CreateProcess command-line quoting: quote whole args, backslash-double before quotes/ends
        static string JoinArgs(IEnumerable<string> args)
        {
            if (args == null) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var a in args)
            {
                if (a == null) continue;
                if (sb.Length > 0) sb.Append(' ');
                // Only args that are empty or contain space, tab or quote are quoted; others pass
                // verbatim.
                if (a.Length == 0 || a.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0)
                {
                    sb.Append('"');
                    int bs = 0;
                    foreach (char ch in a)
                    {
                        if (ch == '\\') { bs++; continue; }
                        // Backslashes before a quote are doubled and one more escapes the quote:
                        // a\"b becomes "a\\\"b".
                        if (ch == '"') { sb.Append('\\', bs * 2 + 1); sb.Append('"'); bs = 0; continue; }
                        sb.Append('\\', bs); bs = 0; sb.Append(ch);
                    }
                    // Trailing backslashes are doubled so the closing quote isn't escaped: "a b\"
                    // becomes "a b\\".
                    sb.Append('\\', bs * 2);
                    sb.Append('"');
                }
                else sb.Append(a);
            }
            return sb.ToString();
        }

        /// <summary>One protocol line (the newline is appended). False once stdin is closed — i.e. after Kill.</summary>
        public bool WriteLine(string line)
        {
            lock (writeLock)
            {
                if (stdin == null) return false;
                // AutoFlush is on, so each line reaches the child immediately.
                try { stdin.Write(line + "\n"); return true; }
                catch { return false; }
            }
        }

        /// <summary>EOF on the child's stdin, without killing — commands still queued are delivered first.</summary>
        public void CloseStdin()
        {
            lock (writeLock)
            {
                try { stdin?.Close(); } catch { }
                stdin = null;
            }
        }

        /// <summary>Unless hard, stdin is closed first and the child gets 1.5s to exit before it's killed.</summary>
        public void Kill(bool hard = false)
        {
            // Kill is a no-op for detached children, whose exited flag is never set.
            if (exited || proc == null) return;
            if (!hard)
            {
                CloseStdin();
                if (WaitForExit(1500)) return;
            }
            try { proc.Kill(); } catch { }
        }

        public bool WaitForExit(int ms)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(ms);
            while (!exited && DateTime.UtcNow < deadline) Thread.Sleep(10);
            return exited;
        }

        public void Dispose() => CloseStdin();

        /// <summary>
        /// Run a tool to completion and take its output — for helpers where pipes aren't needed
        /// (device listing, probing); returns (-1, …) if it can't be started or exceeds
        /// <paramref name="timeoutMs"/>.
        /// </summary>
        public static (int code, string output) Run(string exe, IEnumerable<string> args = null,
            int timeoutMs = 10000)
        {
            var sb = new System.Text.StringBuilder();
            ChildProcess c;
            try { c = Start(exe, args, Pipes.Stdout | Pipes.StderrToStdout, null, null, p => p.OutputLine += l => { lock (sb) sb.AppendLine(l); }); }
            catch (Exception e) { return (-1, e.Message); }
            // A timed-out child is hard-killed and its partial output discarded.
            if (!c.WaitForExit(timeoutMs)) { c.Kill(true); return (-1, "timed out"); }
            // the reader threads may still be draining the pipe — the tail is in once they reach its end
            foreach (var r in c.readers) r.Join(timeoutMs);
            lock (sb) return (c.ExitCode, sb.ToString());
        }

        /// <summary>Run a tool and report its output streams separately (stdout, stderr).</summary>
        public static (int code, string stdout, string stderr) Run(string exe, string args, int timeoutMs)
        {
            var so = new System.Text.StringBuilder();
            var se = new System.Text.StringBuilder();
            ChildProcess c;
            try
            {
                c = Start(exe, SplitArgs(args), Pipes.Stdout | Pipes.Stderr, null, null, p =>
                {
                    p.OutputLine += l => { lock (so) so.AppendLine(l); };
                    p.ErrorLine += l => { lock (se) se.AppendLine(l); };
                });
            }
            catch (Exception e) { return (-1, "", e.Message); }
            if (!c.WaitForExit(timeoutMs)) { c.Kill(true); return (-1, "", "timed out"); }
            foreach (var r in c.readers) r.Join(timeoutMs);
            // Both locks are held so neither reader can append while the strings are taken.
            lock (so) lock (se) return (c.ExitCode, so.ToString(), se.ToString());
        }

        /// <summary>Split a command line on spaces, honouring "double quotes".</summary>
        public static List<string> SplitArgs(string s)
        {
            var args = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool inq = false, has = false;
            foreach (char c in s ?? "")
            {
                // has makes a quoted empty "" produce an empty argument; quotes themselves are
                // dropped.
                if (c == '"') { inq = !inq; has = true; }
                else if (c == ' ' && !inq) { if (has || cur.Length > 0) args.Add(cur.ToString()); cur.Clear(); has = false; }
                else cur.Append(c);
            }
            if (has || cur.Length > 0) args.Add(cur.ToString());
            return args;
        }

        /// <summary>Fire-and-forget launch through the shell, no pipes.</summary>
        public static void StartDetached(string exe, IEnumerable<string> args = null)
        {
            Process.Start(new ProcessStartInfo { FileName = exe, Arguments = JoinArgs(args), UseShellExecute = true });
        }

        public static bool Chmod(string path, int mode)
        {
            // No-op on Windows (exec bits don't exist); elsewhere chmod takes the mode in octal.
            return Platform.IsWindows || Run("chmod", new[] { Convert.ToString(mode, 8), path }).code == 0;
        }

        public static bool Rename(string from, string to)
        {
            // An existing file target is replaced; an existing directory target is deleted first.
            try
            {
                // File.Replace needs an existing target; otherwise the move branches below are
                // used.
                if (File.Exists(to)) File.Replace(from, to, null);
                else if (Directory.Exists(from))
                {
                    if (Directory.Exists(to)) Directory.Delete(to, true);
                    Directory.Move(from, to);
                }
                else File.Move(from, to);
                return true;
            }
            catch { return false; }
        }
    }
}
