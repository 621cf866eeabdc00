using System;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;

namespace GALVOTO.WELVAVIO.Network
{
	/// <summary>
	/// Connection event handler
	/// </summary>
	public delegate void ConnectionDelegate(object sender);

	/// <summary>
	/// IP receive thread with timeout
	/// </summary>
	public abstract class TcpConnector: Utilities.ThreadStarter
	{
		/// <summary>
		/// Connection event handler
		/// </summary>
		public ConnectionDelegate ConnectEvent = null;
		/// <summary>
		/// Disconnection event handler
		/// </summary>
		public ConnectionDelegate DisconnectEvent = null;
		/// <summary>
		/// Server state of connection
		/// </summary>
		public bool SteadyServer=false;

		/// <summary>
		///  String to prepend logs message
		/// </summary>
		protected string logPrefix="TcpComm: ";

		/// <summary>
		/// Get and set above string
		/// </summary>
		public string Prefix
		{
			get{return logPrefix;}
			set
			{
				logPrefix=value;
				// The stored prefix is never null; null is replaced by an empty string.
				if(logPrefix==null)logPrefix="";
			}
		}

		/// <summary>
		/// An address of client. End point of connection
		/// </summary>
		protected string addr=null;
		/// <summary>
		/// An address of peer. Stored after successful connection
		/// </summary>
		protected string peer_addr=null;
		/// <summary>
		/// Getting address of peer. NEVER returns null
		/// </summary>
		public string PeerAddress
		{
			get
			{
				if(peer_addr==null)
					return "";
				return peer_addr;
			}
		}

		/// <summary>
		/// A port number
		/// </summary>
		protected int port=0;

		/// <summary>
		/// Returns true if client side of connection
		/// </summary>
		public bool IsTcpClient
		{
			// Client mode needs a non-empty address and a positive port. With port 0 this and
			// IsTcpServer are both false.
			get{return (addr!=null && addr.Length>0 && port>0);}
		}
		/// <summary>
		/// Returns true if server side of connection
		/// </summary>
		public bool IsTcpServer
		{
			// Server mode is an empty or null address with a positive port. Connect then listens
			// instead of dialing out.
			get{return ((addr==null || addr.Length==0) && port>0);}
		}

		/// <summary>
		/// Checking availability of local TCP listener
		/// </summary>
		/// <returns>true if available</returns>
		public bool IsIpPortAvalable
		{
			get
			{
				// Probes the port by binding a listener on all interfaces and releasing it at
				// once. Any failure, such as the port being in use, gives false.
				try
				{
					TcpListener server = new TcpListener(IPAddress.Any,port);
					server.Start();
					server.Stop();
					return true;
				}
				catch(Exception){}
				return false;
			}
		}

		/// <summary>
		/// State of connection. Returns true if connected
		/// </summary>
		public bool IsConnected
		{
			// This shares the instance lock with Disconnect, so tcp cannot be nulled halfway
			// through this read.
			[MethodImpl(MethodImplOptions.Synchronized)]
			get
			{
				if(tcp==null)
					return false;
				return tcp.Client.Connected;
			}
		}

		/// <summary>
		/// Logger
		/// </summary>
		/// <param name="level">log level</param>
		/// <param name="line">message</param>
		/// <param name="args">markers</param>
		private void logger(int level, string line, params object[] args)
		{
			Utilities.Log.Line(level,logPrefix+line,args);
		}

		/// <summary>
		/// Seconds to pause
		/// </summary>
		protected int timeout=5;
		/// <summary>
		/// set and get timeout
		/// </summary>
		public int Timeout
		{
			get{return timeout;}
			// Negative values are ignored. 0 means reconnect attempts follow each other with no
			// pause.
			set{if(value>=0)timeout=value;}
		}

		// Client/Server data
		TcpListener serv = null;
		protected TcpClient tcp = null;
		protected NetworkStream stream = null;

		/// <summary>
		/// An event to wakeup upon successfull connection
		/// </summary>
		private AutoResetEvent waitConnect = null;
		private bool wasConnected=false;

		/// <summary>
		/// Start working thread
		/// </summary>
		new public void Start()
		{
			if(IsRunning)return;
			logger(1,"Starting");
			// A fresh event is needed on each start because Stop closes it and sets it to null.
			waitConnect = new AutoResetEvent(false);
			base.Start();
			logger(1,"Started");
		}

		/// <summary>
		/// Stop working thread
		/// </summary>
		new public void Stop()
		{
			if(!IsRunning)return;
			logger(1,"Stopping");
			base.Stop();
			// The event is closed only after base.Stop has joined or aborted the worker, which
			// still calls Set and Reset on it.
			waitConnect.Close();
			waitConnect=null;
			logger(1,"Stopped");
		}

		/// <summary>
		/// Called before stopping of a wathing thread
		/// </summary>
		public override void OnStopping()
		{
			// Closing the listener and socket unblocks a pending accept, connect or read, so the
			// worker can notice the stop and the join can finish.
			Disconnect();
		}

		/// <summary>
		/// Waiting for successfull connection on TCP level
		/// </summary>
		/// <param name="timeout">time in milliseconds to wait</param>
		/// <returns>true if connection ok</returns>
		public bool WaitForConnect(int timeout)
		{
			// Before Start or after Stop there is no event, and the current state is returned at
			// once. The timeout is in milliseconds.
			if(waitConnect!=null)
			{
				waitConnect.WaitOne(timeout,false);
			}
			return IsConnected;
		}

		/// <summary>
		/// Connect client and server
		/// </summary>
		private bool Connect()
		{
			// With port 0 nothing is attempted. The worker then only pauses and retries.
			if(port>0)
			{
				Disconnect();
				bool res;
				// An empty address means this side listens for the peer; otherwise it dials
				// addr:port.
				if(addr==null || addr=="")
				{
					res= ConnectFromClient();
				}
				else
				{
					res= ConnectToServer();
				}
				if(res)
				{
					// WaitForConnect wakes before ConnectEvent runs. wasConnected lets Disconnect
					// log and raise DisconnectEvent only for sessions that got this far.
					waitConnect.Set();
					if(ConnectEvent!=null)ConnectEvent(this);
					wasConnected=true;
				}
				return res;
			}
			return false;
		}

		private bool ConnectFromClient()
		{
			serv = new TcpListener(IPAddress.Any,port);
			if(serv!=null)serv.Start();

			while(serv!=null)
			{
				logger(1,"Wait connection on: {0}",port);
				try
				{
					// Blocks until a peer connects or the listener is stopped.
					tcp = serv.AcceptTcpClient();
					IPEndPoint endpoint = (IPEndPoint)tcp.Client.RemoteEndPoint;
					peer_addr = endpoint.Address.ToString();
					logger(1,"Connected from: {0}",peer_addr);
				
					// Only one peer is accepted per session; the port is released until the next
					// Connect.
					serv.Stop();
					serv=null;
					stream = tcp.GetStream();
					return true;
				}
				catch(Exception ex)
				{
					SocketException sk = ex as SocketException;
					if(sk!=null)
					{
						// 10004 is the Winsock interrupted-call code, raised when Disconnect stops
						// the listener during the accept. Other socket errors go round the loop
						// again without a log line.
						if(sk.ErrorCode==10004)
						{
							if(serv!=null)
							{
								serv.Stop();
								serv =null;
							}
							return false;
						}
					}
					else
					{
						logger(1,"{0}",ex.Message);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Connect to peer
		/// </summary>
		private bool ConnectToServer()
		{
			logger(1, "Connect to: {0}:{1}", addr, port);			

			// Retries until stopped. Each failed attempt is cleaned up and followed by a pause of
			// timeout seconds.
			while(IsRunning)
			{
				try
				{
					tcp = new TcpClient();

					// These options are set before Connect: the address can be reused, and closing
					// does not linger on unsent data.
					tcp.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,1);
					tcp.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Linger, new LingerOption(false,0));
					tcp.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.DontLinger,1);
			
					// IPAddress.Parse accepts only a literal IP. A host name throws
					// FormatException, which is logged and retried.
					tcp.Connect(IPAddress.Parse(addr),port);
					logger(1,"Connected");
					stream = tcp.GetStream();
					return true;
				}
				catch(Exception ex)
				{
					SocketException sx = ex as SocketException;
					if(sx!=null)
					{
						// Connection refused (10061) and timed out (10060) are expected while the
						// peer is down, so they are logged only at level 5.
						if(sx.ErrorCode==10061)
						{
							logger(5, "{0}",sx.Message);
						}
						else if(sx.ErrorCode==10060)
						{
							logger(5, "{0}",sx.Message);
						}
						else if(sx.ErrorCode==10004 || sx.ErrorCode==10038)
						{
							break;
						}
						else
						{
							logger(1, "{0}",sx.Message);
						}
					}
					else if(ex is ThreadAbortException)
					{
						logger(5, "{0}",ex.Message);
					}
					else
					{
						logger(1, "{0}",ex);
					}
				}
				DisconnectAndWait();
			}
			return false;
		}

		/// <summary>
		/// Called both by Stop and by the receiver thread: one caller at a time
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void Disconnect()
		{
			// Every resource is checked and nulled, so repeated calls are harmless.
			if(wasConnected)
				logger(1,"Disconnect");

			if(serv!=null)
			{
				logger(1,"Stop listener");
				serv.Stop();
				serv=null;
			}

			if(stream!=null)
			{
				stream.Close();
				stream=null;
			}
			if(tcp!=null)
			{
				if(tcp.Client!=null)
				{
					if(wasConnected)
						logger(1,"Close socket");

					tcp.Client.Close();
					tcp.Client = null;
				}
				tcp.Close();
				tcp = null;
			}
			// Reset so WaitForConnect blocks again until the next successful connect.
			if(waitConnect!=null) waitConnect.Reset();
			peer_addr=null;

			if(wasConnected)
				logger(1,"Disconnected");

			// DisconnectEvent fires only for an established session and only while running. It
			// does not fire during Stop.
			if(IsRunning && wasConnected && DisconnectEvent!=null)
				DisconnectEvent(this);

			wasConnected=false;
		}

		/// <summary>
		/// Disconnect on error, pause before connection
		/// </summary>
		private void DisconnectAndWait()
		{
			Disconnect();
			// The pause ends early when Stop sets WaitEvent. For example, a timeout of 5 waits at
			// most 5000 ms.
			if(timeout>0 && IsRunning)
			{
				logger(5,"Pause {0} sec",timeout);
				if(Waiter(timeout*1000))
				{
					logger(5,"Reconnection");
				}
			}
		}

		/// <summary>
		/// Receiver thread body
		/// </summary>
		public override void WorkingThread()
		{
			logger(1,"Receiver thread started");
			while(IsRunning)
			{
				try
				{
					// A null tcp means no session; Connect blocks until connected or stopped.
					if(tcp==null)Connect();

					if(stream!=null)
					{
						// Reader returns false when the peer closed the connection.
						if(!Reader()) 
						{
							logger(1,"Connection reset by peer");
							DisconnectAndWait();
						}
					}
					else
					{
						DisconnectAndWait();
					}
				}
					// processing of errors
				catch(Exception ex)
				{
					// Exceptions after Stop come from the sockets it closed, so the loop leaves
					// quietly.
					if(!IsRunning)
						break;

					SocketException sx = ex as SocketException;
					if(sx!=null)
					{
						logger(1,"Socket error: {0}: {1}",sx.ErrorCode,ex.Message);
					}
					else
					{
						logger(1,"{0}",ex.Message);
					}

					// A client always reconnects. A server reconnects only when SteadyServer is
					// set; otherwise the worker thread ends.
					if(IsTcpClient)
						DisconnectAndWait();
					else if(!SteadyServer)
						break;
					else
						DisconnectAndWait();
				}
			}
			logger(1,"Receiver thread stopped");
			// Final cleanup. When stopping, this runs alongside OnStopping, and the method lock
			// keeps the two calls apart.
			Disconnect();
		}

		/// <summary>
		/// Socket receiver thread body
		/// </summary>
		/// <returns>false when connection was reset</returns>
		public abstract bool Reader();
	}
}
