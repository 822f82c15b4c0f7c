/*
 * Runs a TCP listener on a background thread that accepts connections on the configured port and
 * passes each one to an HttpdRequestProcessor, together with socket timeouts, a busy flag and the
 * current maintenance state. The busy flag compares the thread count of the shared thread group
 * with the session limit. StopAll aborts the accept thread, stops the listener and checks once per
 * second until no request threads remain. StartMaintenanceMode sets the flag under the same lock
 * and waits in the same way, and EndMaintenanceMode clears it.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using LTUtil;

namespace LTEngine
{
	public class Httpd
	{
		private HttpdEnvironment environment;
		private Thread waitingThread;
		private TcpListener servSocket;
		private MyThreadGroup requests;

		private bool maintenanceMode=false;
		private string maintenanceReasonMessage="";

		private void run()
		{
			try{
				Verbose.WriteLine("Started");

				servSocket=new TcpListener(IPAddress.Any,environment.Port);
				servSocket.Start();
				while(true){
					try{
                        MyTcpClient sc=new MyTcpClient(servSocket.AcceptSocket());
						// The configured timeout is multiplied by 1000, so a setting of 30 becomes
						// 30000.
						sc.SendTimeout=sc.ReceiveTimeout=environment.Ml3body.ContentsObj.OnePortDB.HttpdTimeout()*1000;

						// The connection is still handed over when the limit is reached, and the
						// processor receives isBusy.
						bool isBusy=(requests.CurrentThreads >= environment.Ml3body.ContentsObj.OnePortDB.MaxSessions());
						// Locking here pairs with the maintenance methods, so the flag and its
						// message are read as a matching pair.
						lock(this){
							new HttpdRequestProcessor(requests,sc,environment,isBusy,maintenanceMode,maintenanceReasonMessage);
						}
					}catch(Exception e){
						LTSysDef.FatalErrorManager.Report(e.ToString());
					}
				}

			}catch(System.IO.IOException e){
				LTSysDef.FatalErrorManager.Report(e.ToString());
			}catch(SocketException e){
				// The port is taken, for example.
				LTSysDef.FatalErrorManager.Report(e.ToString());
			}
		}

		public Httpd(HttpdEnvironment environment)
		{
			this.environment=environment;
			requests=new MyThreadGroup();
			// Listening starts as soon as the object is constructed.
			waitingThread=new Thread(new ThreadStart(run));
			waitingThread.IsBackground=true;
			waitingThread.Start();
		}

		public void StopAll()
		{
			Verbose.WriteLine("Waiting for threads in Httpd::stopAll()");

			waitingThread.Abort();
			if(servSocket!=null)
				servSocket.Stop();

			while(true){
				Verbose.WriteLine("Active Httpd Service Threads:"+requests.CurrentThreads);
				if(0==requests.CurrentThreads)
					break;
				try{
					Thread.Sleep(new TimeSpan(TimeSpan.TicksPerSecond));
				}catch(ThreadInterruptedException e){
					Verbose.WriteLine(e);
				}
			}
		}

		public void StartMaintenanceMode(string reasonMessage)
		{
			lock(this){
				maintenanceMode=true;
				maintenanceReasonMessage=reasonMessage;
			}
			while(true){
				if(0==requests.CurrentThreads)
					break;
				try{
					Thread.Sleep(new TimeSpan(TimeSpan.TicksPerSecond));
				}catch(ThreadInterruptedException){
				}
			}
		}

		public void EndMaintenanceMode()
		{
			lock(this){
				maintenanceMode=false;
				maintenanceReasonMessage="";
			}
		}
	}
}
