/*
 * Runs an external process as a Progress that finishes on exit code 0 and fails on any other code.
 * When GotOutput has subscribers, two pool threads read stdout and stderr line by line and raise
 * it. The exit handler waits under procLock until both readers are done before disposing the
 * process. Kill detaches the exit handler and aborts the progress instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto
{
	/// <summary>
	/// Carries one output line and the stream it came from.
	/// </summary>
	public class ProcessProgressArgs : EventArgs
	{
		private bool isStdout;
		public string Line;

		public ProcessProgressArgs(string line, bool isStdout)
		{
			this.isStdout = isStdout;
			Line = line;
		}

		public bool IsStdout {
			get {
				return isStdout;
			}
		}
		
		public bool IsStdErr {
			get {
				return !IsStdout;
			}
		}			
	}
	
	public class ProcessProgress : Progress
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(Progress));

		protected Process proc;
		protected bool success;
		public int ExitCode;
		protected bool stdoutDone;
		protected bool stderrDone;

		protected object procLock = new object();

		public ProcessProgress(string name) : base(name)
		{
			proc = new Process();
			proc.EnableRaisingEvents = true;
			proc.Exited += OnExitInternal;
		}

		public ProcessProgress(string name, ProcessStartInfo info) : this(name)
		{
			StartInfo = info;
		}

		/// <summary>
		/// Redirection is forced because Start either reads or drains both streams, and redirection
		/// requires UseShellExecute to be false.
		/// </summary>
		public ProcessStartInfo StartInfo {
			get { return proc.StartInfo;}
			set {
				value.UseShellExecute = false;
				value.RedirectStandardOutput = true;
				value.RedirectStandardError = true;
				proc.StartInfo = value;
			}
		}

		public void Start()
		{
			log.Debug(string.Format("Running: {0} {1}", proc.StartInfo.FileName, proc.StartInfo.Arguments));

			status = ProgressStatus.Running;
			proc.Start();

			// GotOutput must be subscribed before Start. Without subscribers the output is drained
			// unread and both flags are set, so the exit handler does not wait.
			if (GotOutput != null)
			{
				ZenThreadPool.SharedPool.RunThread(StdoutReader);
				ZenThreadPool.SharedPool.RunThread(StderrReader);
			}
			else
			{
				proc.BeginOutputReadLine();
				proc.BeginErrorReadLine();
				lock (procLock)
				{
					stdoutDone = true;
					stderrDone = true;
					Monitor.Pulse(procLock);
				}
			}
		}

		public void Kill()
		{
			lock (procLock)
			{
				// Once the process has exited, the exit handler owns proc and reports the end.
				if (proc == null || proc.HasExited)
					return;
				// Detaching Exited first keeps the exit handler from also reporting an end, so the
				// progress ends as Aborted.
				proc.Exited -= OnExitInternal;
				proc.Kill();
				proc.Dispose();
				proc = null;
			}
			Abort("Aborted by user");
		}

		private void OnExitInternal(object sender, EventArgs args)
		{
			success = (proc.ExitCode == 0);
			ExitCode = proc.ExitCode;

			/* make sure there's no output pending - otherwise we might
			 * be disposing the process while the reader is still running */
			lock (procLock)
			{
				// Each reader sets its flag and pulses when it ends; the loop rechecks both flags
				// because it is woken once per reader.
				while (! stdoutDone || ! stderrDone)
					Monitor.Wait(procLock);
				
				proc.Dispose();
				proc = null;
			}

			OnExit(sender, args);
		}

		/// <summary>
		/// Overridable end handling: by default exit code 0 finishes, and any other code fails with
		/// that code in the message.
		/// </summary>
		protected virtual void OnExit(object sender, EventArgs args)
		{
			if (success)
				Finish();
			else
				Fail(String.Format("Exited with code {0}", ExitCode));
		}

		public event System.EventHandler GotOutput;

		private void StdoutReader()
		{
			StreamReader reader;
			lock (procLock)
			{
				// proc is null if the process was killed before this thread ran; the
				// ObjectDisposedException catch below covers a Kill during reading.
				if (proc == null)
					return;
				reader = proc.StandardOutput;
			}
			while (true)
			{
				string line = null;
				try
				{
					line = reader.ReadLine();
				}
				catch (ObjectDisposedException)
				{
					break;
				}
				if (line == null)
					break;
				GotOutput(this, new ProcessProgressArgs(line, true));
			}
			lock (procLock)
			{
				stdoutDone = true;
				Monitor.Pulse(procLock);
			}
		}

		void StderrReader()
		{
			StreamReader reader;
			lock (procLock)
			{
				if (proc == null)
					return;
				reader = proc.StandardError;
			}
			while (true)
			{
				string line = null;
				try
				{
					line = reader.ReadLine();
				}
				catch (ObjectDisposedException)
				{
					break;
				}
				if (line == null)
					break;
				GotOutput(this, new ProcessProgressArgs(line, false));
			}
			lock (procLock)
			{
				stderrDone = true;
				Monitor.Pulse(procLock);
			}
		}
	}
}
