using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Obralio.PuTTY.Tests
{
	/// <summary>
	/// Runs the built console phone (ConsolePhone.dll, next to the test assembly) as a child process
	/// with its own XDG_DATA_HOME, sends it one command at a time and returns what each printed up to
	/// "> done". Dialog questions (lines ending in "]?") take the answers given with the command.
	/// </summary>
	public sealed class PhoneRunner : IDisposable
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
		private readonly Process _process;
		private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
		private readonly StringBuilder _errors = new StringBuilder();
		private readonly bool _ownsDataHome;

		/// <summary>
		/// Starts the app (on uri instead of the start page, if given) and reads its start-up output.
		/// A null dataHome gives a fresh temporary one, deleted on Dispose; pass the same folder to
		/// two runners in turn to test a restart.
		/// </summary>
		public PhoneRunner(string uri = null, string dataHome = null, IDictionary<string, string> env = null, params string[] answers)
		{
			_ownsDataHome = dataHome == null;
			DataHome = dataHome ?? NewDataHome();
			var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ConsolePhone.dll"));
			if (uri != null)
				info.ArgumentList.Add(uri);
			info.Environment["XDG_DATA_HOME"] = DataHome;
			foreach (var pair in env ?? new Dictionary<string, string>())
				info.Environment[pair.Key] = pair.Value;
			_process = Process.Start(info);
			_process.OutputDataReceived += (sender, e) =>
			{
				if (e.Data != null)
					_lines.Add(e.Data);
				else
					_lines.CompleteAdding();
			};
			_process.ErrorDataReceived += (sender, e) => { lock (_errors) _errors.AppendLine(e.Data); };
			_process.BeginOutputReadLine();
			_process.BeginErrorReadLine();
			StartOutput = Read(answers);
		}

		public string DataHome { get; private set; }
		public string StartOutput { get; private set; }

		public static string NewDataHome()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "putty-phone-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		/// <summary>Sends one command (or several, one a line) and returns its output (without "> done").</summary>
		public string Send(string command, params string[] answers)
		{
			try
			{
				_process.StandardInput.WriteLine(command);
			}
			catch (IOException)
			{
				// The app has already ended; what it printed last is still read.
			}
			// Several lines are queued at once, so the console takes the next command before a
			// question that comes on its own in between could take it as its answer.
			var output = "";
			foreach (var line in command.Split('\n'))
				output += Read(answers);
			return output;
		}

		/// <summary>The exit code once the app has ended (after Back, quit, a crash...).</summary>
		public int ExitCode
		{
			get
			{
				if (!_process.WaitForExit((int)Timeout.TotalMilliseconds))
					throw new TimeoutException("The console phone did not exit.");
				return _process.ExitCode;
			}
		}

		// Reads up to "> done" or the end of the output, answering the questions in turn.
		private string Read(string[] answers)
		{
			var output = new StringBuilder();
			var next = 0;
			string line;
			while (_lines.TryTake(out line, Timeout))
			{
				if (line == "> done")
					return output.ToString();
				output.AppendLine(line);
				if (line.EndsWith("]?"))
				{
					if (next >= answers.Length)
						throw new InvalidOperationException("Unanswered question:\n" + output);
					_process.StandardInput.WriteLine(answers[next++]);
				}
			}
			if (!_lines.IsCompleted)
				throw new TimeoutException("No \"> done\" from the console phone:\n" + output + _errors);
			return output.ToString();
		}

		public void Dispose()
		{
			if (!_process.HasExited)
				_process.Kill();
			_process.WaitForExit();
			_process.Dispose();
			if (_ownsDataHome)
				Directory.Delete(DataHome, true);
		}
	}
}
