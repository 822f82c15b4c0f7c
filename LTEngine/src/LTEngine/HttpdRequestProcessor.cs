/*
 * Serves one accepted TCP connection as a single HTTP/1.0 request on its own background thread,
 * which the constructor starts at once. run parses the request and answers some cases early
 * through responseAuthenticated: a parse error, the busy flag, then maintenance mode. Otherwise it
 * puts the Basic credentials and host parts into the request's ParamTable, builds the response
 * document, and checks it with the macro handler's authenticator before writing the page. The
 * status field links the response path to the access log: responseAuthenticated or the success
 * path sets it, and writeAccessLog reads it. The nested finally blocks drain leftover POST data,
 * flush, log, close the stream and report the thread as stopped, in that order.
 */
using System;
using System.IO;
using System.Net;
using LTEngineAuthenticator;
using DataHandlerV4;
using UISchema;
using LTSysDef;
using Blouse;
using System.Text;
using System.Threading;
using LTUtil;
using static LTUtil.SupportClass;
using System.Web;
using System.Net.Sockets;

namespace LTEngine
{
	public class HttpdRequestProcessor
	{
		private Thread							myThread;
		/// <summary>
		/// Starting at 400 means a request that ends before any response is chosen is logged as
		/// 400, with a byte count of -1.
		/// </summary>
		private int status=400;											// HTTP Status code; BAD_REQUEST=400;
		private MyTcpClient						sc;
		readonly private bool                   isBusy=false;
		readonly private bool					maintenanceMode=false;
		readonly private string					maintenanceReasonMessage;

		private HttpdEnvironment environment;
		private MyThreadGroup myThreadGroup;

		/// <summary>
		/// Reads and discards 2048-byte chunks only while the stream reports data already waiting,
		/// so it never blocks for data that has not arrived.
		/// </summary>
		private void readAndDropRequestUntilEnd()
		{
			while(true){
				if(!sc.GetStream().DataAvailable)
					break;
				byte[]	discarded=new byte[2048];
				sc.GetStream().Read(discarded,0,discarded.Length);
			}
		}

		/// <summary>
		/// Writes a whole plain-text response from an AuthenticateResult: status line, content
		/// type, an optional extra header, the server ID line, a blank line, then the body. It also
		/// stores the result code in status for the access log.
		/// </summary>
		private void responseAuthenticated
			(ByteCountedOutputStream socketOutputStream,
			StreamWriter socketWriter,
			AuthenticateResult authResult)
		{
			status=authResult.HTTPResultCode;
			socketWriter.Write("HTTP/1.0 ");
			socketWriter.Write(status);
			socketWriter.Write(" ");
			socketWriter.WriteLine(authResult.SimpleName);
			socketWriter.WriteLine("Content-Type: text/plain; charset=UTF-8");
			if(authResult.AdditionalHeader.Length>0)
				socketWriter.WriteLine(authResult.AdditionalHeader);
			socketWriter.WriteLine(environment.ServerID);
			socketWriter.WriteLine("");
			socketWriter.Flush();
			// The flush pushes the header bytes through the counting stream before the reset, so
			// the reset falls after them.
			socketOutputStream.resetCounter();

			socketWriter.WriteLine(authResult.TextBody );
			socketWriter.Flush();

			Verbose.WriteLine("Error Exiting");
			return;
		}

		/// <summary>
		/// Expects "Basic &lt;base64&gt;". After decoding, the text is split at the first colon, so
		/// "admin:se:cret" gives USER "admin" and PASS "se:cret". Any other scheme, a missing token
		/// or a missing colon returns early and leaves USER and PASS unset.
		/// </summary>
		private void decodeAuthorizationString(HttpRequest httpRequest)
		{
			Tokenizer st=new Tokenizer(httpRequest.Authorization);
			if(!st.HasMoreTokens())
				return;
			string method=st.NextToken();
			if(!method.ToUpper().Equals("BASIC"))
				return;
			if(!st.HasMoreTokens())
				return;
			string userinfo=st.NextToken();

			// ISO-8859-1 maps each decoded byte to exactly one character, so no byte sequence can
			// fail to decode.
			string decodeMessage=CodeConvert.SByteToString8859_1(Base64.decode(userinfo));
			int splitIndex=decodeMessage.IndexOf(':');
			if(splitIndex==-1)
				return;
			string id=decodeMessage.Substring(0,splitIndex);
			string pass=decodeMessage.Substring(splitIndex+1);
			httpRequest.ParamTable["USER"]=id;
			httpRequest.ParamTable["PASS"]=pass;
		}

		private void decodeHostNameAndPort(HttpRequest httpRequest)
		{
			string hostName="";
			string hostPort="";
			if(httpRequest.Host.Length>0){
				int indexOfColon=httpRequest.Host.IndexOf(':');
				if(indexOfColon>=0){
					hostName=httpRequest.Host.Substring(0,indexOfColon);
					hostPort=httpRequest.Host.Substring(indexOfColon+1);
				}else
					hostName=httpRequest.Host;
			}else{
				try{
					httpRequest.Host=environment.Ml3body.ContentsObj.OnePortDB.DefaultHostName;
				}catch(Exception e){
					httpRequest.Host="127.0.0.1";
					Verbose.WriteLine(e);
				}
				hostName=httpRequest.Host;
			}

			httpRequest.ParamTable["URL-HOST-ALL"]=httpRequest.Host;
			httpRequest.ParamTable["URL-HOST-NAME"]=hostName;
			httpRequest.ParamTable["URL-HOST-PORT"]=hostPort;
		}

		/// <summary>
		/// Builds the timestamp as "[day/Mon/year:HH:mm:ss ±hhmm]". The user is "-" when USER is
		/// missing or empty, and the byte count is logged only for status 200, otherwise -1.
		/// </summary>
		private void writeAccessLog(HttpRequest httpRequest,long outputBytes)
		{
			string userName=(string)httpRequest.ParamTable["USER"];
			if(userName==null || userName.Length==0)
				userName="-";

			DateTime now=DateTime.Now;
			StringBuilder sb=new StringBuilder();
			TimeSpan timezone=TimeZone.CurrentTimeZone.GetUtcOffset(now);
			sb.Append("[");
			sb.Append(now.ToString("dd/MMM/yyyy:HH:mm:ss"));
			sb.Append(timezone<TimeSpan.Zero?" -":" +");
			// Duration() drops the sign, which is written separately above. An offset of -5 hours
			// comes out as " -0500".
			sb.Append(timezone.Duration().ToString("hhmm"));
			sb.Append("]");

			int loggedBytes=(int)outputBytes;
			if(status!=200)
				loggedBytes=-1;

			environment.WriteAccessLogEntry(
				((IPEndPoint)sc.RemoteEndPoint).Address.ToString(),
				"-",
				userName,
				sb.ToString(),
				httpRequest.HttpRequestLine,
				status,
                loggedBytes,
                httpRequest.ParamTable);
		}

		/// <summary>
		/// A flush failure is only reported and does not stop the access log from being written.
		/// The stream is closed in finally, so it is closed even if logging throws.
		/// </summary>
		private void cleanUpFinal
			(HttpRequest httpRequest,
			StreamWriter socketWriter,
			ByteCountedOutputStream socketOutputStream)
		{
			try{

				try{
					socketWriter.Flush();
				}catch(Exception e){
					FatalErrorManager.NonErrorReport(e.ToString());
				}
				writeAccessLog(httpRequest,socketOutputStream.getOutputBytes());

			}finally{
				try{
					sc.GetStream().Close();
				}catch(Exception e){
					FatalErrorManager.NonErrorReport(e.ToString());
				}
			}
		}

		public void run()
		{
			StreamReader socketReader=null;
			StreamWriter socketWriter=null;
			ByteCountedOutputStream socketOutputStream=null;

			HttpRequest httpRequest=new HttpRequest();

			try{
				socketOutputStream=new ByteCountedOutputStream(sc.GetStream());
				socketReader=new StreamReader(sc.GetStream(),CodeConvert.EncodingTransparent);
				socketWriter=new StreamWriter(socketOutputStream,CodeConvert.UTF8N);

				httpRequest.Parse(sc.GetStream(),socketReader);

				// An invalid request is only logged and reported, and processing goes on. A parse
				// error ends the request with the parser's own result.
				if(httpRequest.IsInvalidRequest){
					Verbose.WriteLine(httpRequest.InvalidRequestReport);
					FatalErrorManager.Report(httpRequest.InvalidRequestReport);
				}
				if(httpRequest.IsParseError){
					responseAuthenticated(socketOutputStream,socketWriter,httpRequest.authenticateResult);
					return;
				}
				if(isBusy){
					responseAuthenticated(socketOutputStream,socketWriter,new ServiceBusyResult());
					return;
				}
				if(maintenanceMode){
					responseAuthenticated(socketOutputStream,socketWriter,new ServiceUnavailableResult(maintenanceReasonMessage));
					return;
				}

				// These steps fill ParamTable before it is passed to the response document and the
				// authenticator, so the credentials and host entries are available to them.
				decodeAuthorizationString(httpRequest);
				decodeHostNameAndPort(httpRequest);
				ResponseDocument responseDocument=ResponseDocument.CreateResponseDocument(environment,httpRequest);
				AuthenticateResult authResult=environment.MacroHandler.CreateAuthenticator(responseDocument.GetAuthorizationCode(),httpRequest.ParamTable);
				if(authResult.HTTPResultCode!=200){
					responseAuthenticated(socketOutputStream,socketWriter,authResult);
					return;
				}
				// Status becomes 200 only after authorization has passed, just before the body is
				// written.
				status=200;
				responseDocument.WriteDocument(socketWriter,socketOutputStream,httpRequest.ParamTable);

			}catch(DirectoryNotFoundException){
				responseAuthenticated(socketOutputStream,socketWriter
					,new NotFoundResult("File "+httpRequest.RequestURI+" Not found\r\n"));
			}catch(System.IO.FileNotFoundException){
				responseAuthenticated(socketOutputStream,socketWriter
					,new NotFoundResult("File "+httpRequest.RequestURI+" Not found\r\n"));
			}catch(System.IO.IOException e){
				// An IO error caused by a socket failure is reported as a non-error. Any other IO
				// error is written to the verbose log and reported.
				if(e.InnerException is System.Net.Sockets.SocketException){
					FatalErrorManager.NonErrorReport(e.ToString());
				}else{
					Verbose.WriteLine(e.ToString());
					FatalErrorManager.Report(e.ToString());
				}
			}finally{
				try{
					// For POST it waits in half-second steps and discards 2048-byte chunks until
					// no data is pending, so unread body bytes are consumed before the stream is
					// closed.
					if(httpRequest.Method.ToUpper()=="POST"){
						while(true){
							Thread.Sleep(TimeSpan.FromSeconds(0.5));
							if(!sc.GetStream().DataAvailable)
								break;

							Verbose.WriteLine("Removing extra request data");
							byte[]	discarded=new byte[2048];
							sc.GetStream().Read(discarded,0,discarded.Length);
						}
					}
				}finally{
					try{
						cleanUpFinal(httpRequest,socketWriter,socketOutputStream);
					}finally{
						// Stopped sits in the innermost finally, so every Started call made in the
						// constructor is matched even if cleanup throws.
						myThreadGroup.Stopped();
					}
				}
			}
			Verbose.WriteLine("Exiting");
		}

		/// <summary>
		/// Stores the connection and flags, then starts processing at once. Started is called
		/// before Start, so the group counts the thread before run can call Stopped. As a
		/// background thread it does not keep the process alive, and its name is a local timestamp
		/// followed by " httpd req".
		/// </summary>
		public HttpdRequestProcessor
			(MyThreadGroup group,MyTcpClient sc,
			HttpdEnvironment environment,
			bool isBusy,bool maintenanceMode,string maintenanceReasonMessage)
		{
			this.sc=sc;
			this.environment=environment;
			this.isBusy=isBusy;
			this.maintenanceMode=maintenanceMode;
			this.maintenanceReasonMessage=maintenanceReasonMessage;
			myThreadGroup=group;
			myThread=new Thread(new ThreadStart(run));
			myThread.IsBackground=true;
			myThread.Name=DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")+" httpd req";
			myThreadGroup.Started();
			myThread.Start();
		}

	}
}
