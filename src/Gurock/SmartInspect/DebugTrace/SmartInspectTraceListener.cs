/*
 * Forwards System.Diagnostics Trace output to a SmartInspect session, turning Trace indentation
 * into nested enter and leave method blocks. Each write first aligns the nesting with IndentLevel
 * under a lock, then logs the text; null messages are dropped.
 */
using System;
using System.Diagnostics;

namespace Gurock.SmartInspect.DebugTrace
{
	public class SmartInspectTraceListener : TraceListener
	{
		/// <summary>
		/// Count of method blocks currently open, compared with IndentLevel before each write.
		/// </summary>
		private int fIndentLevel;
		private object fWriteLock;

		private Session fSession;

		public SmartInspectTraceListener() : this(SiAuto.Main)
		{
		}

		public SmartInspectTraceListener(String sessionName) : 
			this(SiAuto.Si.AddSession(sessionName))
		{
		}

		public SmartInspectTraceListener(Session session)
		{
			fSession = session;
			fWriteLock = new object();
		}

		public override String Name
		{
			set { fSession.Name = value; }
			get { return fSession.Name; }
		}

		public Session Session
		{
			get { return fSession; }
		}

		/// <summary>
		/// Example: IndentLevel 2 with none open logs two Entering blocks; dropping to 1 logs one
		/// Leaving. Negative levels count as 0.
		/// </summary>
		private void AdjustIndent()
		{
			int level = Math.Max(IndentLevel, 0);

			if (level > fIndentLevel)
			{
				while (level > fIndentLevel)
				{
					fSession.EnterMethod("Entering");
					fIndentLevel ++;
				}
			}
			else if (level < fIndentLevel)
			{
				while (level < fIndentLevel)
				{
					fSession.LeaveMethod("Leaving");
					fIndentLevel --;
				}
			}
		}

		public override void Fail(String message)
		{
			this.Fail(message, null);
		}

		public override void Fail(string message, string detailMessage)
		{
			if (message != null)
			{
				if (detailMessage != null)
				{
					lock (fWriteLock)
					{
						this.AdjustIndent();
						fSession.LogCustomText(Gurock.SmartInspect.Level.Error, message, detailMessage, LogEntryType.Error, ViewerId.Data);
					}
				}
				else
				{
					lock (fWriteLock)
					{
						this.AdjustIndent();
						fSession.LogError(message);
					}
				}
			}
		}

		/// <summary>
		/// Empty because indentation is shown through method blocks, not leading spaces.
		/// </summary>
		protected override void WriteIndent()
		{
		}

		/// <summary>
		/// Each fragment becomes its own message instead of being buffered into a line.
		/// </summary>
		public override void Write(String message)
		{
			WriteLine(message);
		}

		public override void WriteLine(String message)
		{
			if (message != null)
			{
				lock (fWriteLock)
				{
					this.AdjustIndent();
					fSession.LogMessage(message);
				}
			}
		}
	}
}
