/*
 * Runs one SMTP send at a time on a background thread and reports its state through flags.
 * sendMail waits for any running send, stores the mail and recipients, and starts run, which
 * delivers through Smtp.SendMail to the server given by setServer. A socket, protocol or I/O
 * failure records the error text, disables the instance for good and raises a resend request,
 * after which resend hands the stored mail to another instance. Rejected recipients accumulate in
 * one list across all sends.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Collections;

namespace LTUtil
{
	public class MultiSmtpThread
	{

		private bool isAliveFlag;
		private bool isDisabledFlag;
		private bool isResendRequest;
		private Thread thread;

		private string errMsg;
		private ArrayList noSuchUsers;

		public virtual void setVerbose(bool flag)
		{
			this.verboseFlag = flag;
		}

		public MultiSmtpThread()
		{
			noSuchUsers = new ArrayList();
			verboseFlag = false;

			isAliveFlag = false;
			isDisabledFlag = false;
			isResendRequest = false;
		}

		private bool isThreadAlive()
		{
			return (isAliveFlag);
		}

		/// <summary>
		/// Ready for a new mail only when idle, not disabled and with no resend pending.
		/// </summary>
		public virtual bool isAvailable()
		{
			if (isAliveFlag) { return false; }
			if (isDisabledFlag) { return false; }
			if (isResendRequest) { return false; }
			return true;
		}

		public virtual bool isWorking()
		{
			if (isAliveFlag) { return true; }
			if (isResendRequest) { return true; }
			return false;
		}

		public virtual bool isDisabled()
		{
			return isDisabledFlag;
		}

		/// <summary>
		/// No member of this class clears this flag.
		/// </summary>
		private void disable()
		{
			isDisabledFlag = true;
		}

		public virtual bool isResendRequested()
		{
			return isResendRequest;
		}

		private void requestResend()
		{
			isResendRequest = true;
		}

		public virtual void clearResend()
		{
			isResendRequest = false;
		}

		private string name;
		private int port;
		private int timeoutSecond;
		private bool verboseFlag;

		public virtual void setServer(string name, int port, int timeoutSecond)
		{
			this.name = name;
			this.port = port;
			this.timeoutSecond = timeoutSecond;
		}

		private TransferSafeInetMail amail;
		private string fromAddress;
		private ArrayList toAddress;

		public virtual void sendMail(TransferSafeInetMail amail,
			string fromAddress, ArrayList toAddress)
		{
			// Waits for any earlier send on this instance to finish, polling every second.
			for (;isThreadAlive();)
			{
				try 
				{
					Thread.Sleep(new TimeSpan(TimeSpan.TicksPerSecond));
				}
				catch (ThreadInterruptedException e) 
				{
					Verbose.WriteLine(e);
				}
			}
			this.amail = amail;
			this.fromAddress = fromAddress;
			this.toAddress = toAddress;
			isAliveFlag = true;
			this.thread = new Thread(new ThreadStart(this.run));
			this.thread.IsBackground = true;
			this.thread.Start();
		}

		/// <summary>
		/// Blocks while alter still has a send running; the request is cleared only once alter's
		/// send has started.
		/// </summary>
		public virtual void resend(MultiSmtpThread alter)
		{
			alter.sendMail(amail, fromAddress, toAddress);
			clearResend();
		}

		public void run()
		{
			try
			{
				Smtp.SendMail(name, port, timeoutSecond,
					amail, fromAddress, toAddress, noSuchUsers);
			}
			catch(SocketException e) {
				errMsg = e.ToString();
				disable();
				requestResend();
			}
			catch(ListTeiPublicExceptions.CommunicateException e) {
				errMsg = e.ToString();
				disable();
				requestResend();
			}
			catch(IOException e) {
				errMsg = e.ToString();
				disable();
				requestResend();
			}
			finally {
				// Cleared in finally after any error flags have been set, so a caller that sees
				// the thread finished also sees the disabled and resend state.
				isAliveFlag = false;
			}
		}

		public virtual ArrayList getNoSuchUsers()
		{
			return noSuchUsers;
		}

		/// <summary>
		/// errMsg is never reset, so after one failure this stays true.
		/// </summary>
		public virtual bool hasError()
		{
			if (errMsg == null) { return false; }
			if (errMsg.Equals("")) { return false; }
			return true;
		}

		public virtual string getErrMsg()
		{
			if (errMsg == null) { return ""; }
			return errMsg;
		}
	}
}
