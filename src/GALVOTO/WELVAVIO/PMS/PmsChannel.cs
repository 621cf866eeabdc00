/*
 * Frames PMS text arriving over the TCP connection into messages and sends messages back on the
 * same stream. Reader runs on the base class's receive thread. It decodes each read with code page
 * 1251 and feeds the characters to a PmsMessage that persists between reads. Complete enhanced
 * messages go to RecvEvent and wake a pending Receive call. On the client side, a
 * System.Timers.Timer that the base connect and disconnect events create and dispose sends a ping
 * after PingInterval seconds with no traffic. Every read and send restarts that countdown by
 * reassigning Interval.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Text;

using GALVOTO.WELVAVIO.Network;

namespace GALVOTO.WELVAVIO.PMS
{
	/// <summary>
	/// IP receive thread with timeout
	/// </summary>
	public class PmsChannel: TcpConnector
	{
		/// <summary>
		/// Raised on the receive thread once for each complete enhanced message.
		/// </summary>
		public PmsRecvDelegate RecvEvent = null;

		/// <summary>
		/// Kept apart from the base log prefix; the Prefix setter below updates both.
		/// </summary>
		protected string prefix="PmsChannel: ";
		/// <summary>
		/// Text prepended to the RX log line; tx below does the same for TX lines.
		/// </summary>
		public string  rx="";
		public string  tx="";

		private PmsMessage		    msg = null;
		private EnhancedPmsMessage emsg = null;
		/// <summary>
		/// Only 16 bytes per read, so a message usually spans several Reader calls.
		/// </summary>
		private byte[] buffer = new byte[16];
		private int seq=1;
		/// <summary>
		/// Seconds of silence before a client pings; 0 disables pinging.
		/// </summary>
		private int ping_interval=300;

		/// <summary>
		/// Created lazily by the first Receive call.
		/// </summary>
		private AutoResetEvent waitRecv = null;

		private System.Timers.Timer timer=null;

		/// <summary>
		/// Packet sequence number
		/// </summary>
		public int Seq
		{
			get{return seq;}
			set
			{
				// Values outside 1..99 fall back to 1, e.g. 100 becomes 1.
				seq=value;
				if(seq<1 || seq>99)
					seq=1;
			}
		}

		/// <summary>
		/// Send ping if no activity greater than this interval. 0 for no ping generation
		/// </summary>
		public int PingInterval
		{
			get
			{
				return ping_interval;
			}
			set
			{
				ping_interval=value;
				// A running timer only takes the new period; a value of 0 or below disposes it.
				// Without a timer, a connected client gets one through OnConnect.
				if(timer!=null)
				{
					if(ping_interval>0)
						timer.Interval=ping_interval*1000;
					else
						OnDisconnect(this);
				}
				else
				{
					if(ping_interval>0 && IsConnected)
						OnConnect(this);
				}
			}
		}

		/// <summary>
		/// Default constructor
		/// </summary>
		public PmsChannel()
		{
			ConnectEvent		+= new ConnectionDelegate(OnConnect);
			DisconnectEvent	+= new ConnectionDelegate(OnDisconnect);
		}

		/// <summary>
		/// Constructor tcp server listener
		/// </summary>
		/// <param name="p">Listener TCP port</param>
		public PmsChannel(int p)
		{	 
			port=p;
			ConnectEvent		+= new ConnectionDelegate(OnConnect);
			DisconnectEvent	+= new ConnectionDelegate(OnDisconnect);
		}

		/// <summary>
		/// Constructor tcp client connector
		/// </summary>
		/// <param name="a">A target address</param>
		/// <param name="p">A target port</param>
		public PmsChannel(string a, int p)
		{
			addr=a;
			port=p;
			ConnectEvent		+= new ConnectionDelegate(OnConnect);
			DisconnectEvent	+= new ConnectionDelegate(OnDisconnect);
		}
		/// <param name="ap">Address and port 'a.b.c.d:port'</param>
		public PmsChannel(string ap)
		{
			// Expects "address:port"; TryParse leaves port at 0 when the part after ':' is not a
			// number.
			string[] aap=ap.Split(new char[]{':'});
			addr=aap[0];
			int.TryParse(aap[1],out port);
			ConnectEvent		+= new ConnectionDelegate(OnConnect);
			DisconnectEvent	+= new ConnectionDelegate(OnDisconnect);
		}

		public string Addr
		{
			get
			{
				return addr;
			}
			set
			{
				bool restart=false;
				// Restarts only a running channel whose address really changed. Stop runs before
				// the assignment and Start after it, so the new thread connects to the new
				// address.
				if(IsRunning)
				{
					if(value!=null || addr!=null)
					{
						if( (value==null && addr!=null) ||
							(value!=null && addr==null) ||
							(value!=addr) )
						{
							restart=true;
							Stop();
						}
					}
				}
				addr=value;
				if(restart)
					Start();
			}
		}

		/// <summary>
		/// Get and set port number
		/// </summary>
		public int Port
		{
			get{return port;}
			set
			{
				bool restart=false;
				// Same stop, assign and start order as Addr, triggered only by a different port.
				if(IsRunning && value!=port)
				{
					restart=true;
					Stop();
				}
				port=value;
				if(restart)
					Start();
			}
		}

		public string Prefix
		{
			get{return prefix;}
			set
			{
				prefix=value;
				base.Prefix=value;
			}
		}

		/// <summary>
		/// Logger
		/// </summary>
		/// <param name="level">log level</param>
		/// <param name="line">message</param>
		/// <param name="args">markers</param>
		private void Logger(int level, string line, params object[] args)
		{
			Utilities.Log.Line(level,prefix+line,args);
		}

		/// <summary>
		/// Socket receiver thread body
		/// </summary>
		/// <returns>false when connection was reset</returns>
		public override bool Reader()
		{
			// Blocks until data arrives. 0 bytes means the peer closed, and returning false makes
			// the base disconnect and pause.
			int bytes = stream.Read(buffer,0,buffer.Length);
			if(bytes==0)return false;

			// Incoming data counts as activity, so the client's ping countdown starts over.
			if(IsTcpClient)
			{
				if(timer!=null)
					timer.Interval=ping_interval*1000;
			}

			if(msg==null)
				msg  = new PmsMessage();

			if(msg!=null)
			foreach(char ch in Encoding.GetEncoding(1251).GetChars(buffer,0,bytes))
			{
				// AddChar returns true once the message is complete.
				if(msg.AddChar(ch))
				{
					Logger(1,rx+" RX{0}{{{1}}}",msg.ToString().Length,msg.ToString());
					if(msg.IsEnhanced)
					{
						emsg = new EnhancedPmsMessage(msg);
						emsg.Sender = this;
						if(RecvEvent!=null)RecvEvent(this,emsg);

						if(waitRecv!=null)waitRecv.Set();
					}
					else if(msg.IsPing && !IsTcpClient)
					{
						Send(new PmsEventArgs());
					}
					// Every complete message, even one that is only logged, is replaced so framing
					// restarts cleanly.
					msg = new PmsMessage();
				}
			}
			return true;
		}

		public bool Send(PmsEventArgs msg)
		{
			if(!IsConnected || stream==null)return false;
			// Serializes writes from callers and the timer's Ping thread on the shared stream.
			lock(stream)
			{
				try
				{
					if(IsTcpClient)
					{
						// The reader thread may drop the timer meanwhile
						System.Timers.Timer t=timer;
						if(t!=null)t.Interval = ping_interval*1000;
					}

					string tmp = msg.ToString();
					Logger(1,tx+" TX{0}{{{1}}}",tmp.Length,tmp);
					byte[] data= Encoding.GetEncoding(1251).GetBytes(tmp);
					stream.Write(data,0,data.Length);
					return true;
				}
				catch(Exception ex)
				{
					Logger(1,"!!! Send: {0}",ex.Message);
					return false;
				}
			}
		}

		/// <summary>
		/// Receive
		/// </summary>
		public PmsEventArgs Receive(int timeout)
		{
			// Clearing emsg and resetting the event means only a message arriving after this call
			// is returned. Timeout is in milliseconds, and null means nothing arrived in time.
			emsg=null;
			if(waitRecv==null)
				waitRecv = new AutoResetEvent(false);
			else
				waitRecv.Reset();

			if(!waitRecv.WaitOne(timeout,false))
				return null;
			return emsg;
		}

		/// <summary>
		/// Ping handler, sending ping for remote PMS
		/// </summary>
		private void Ping(object sender, EventArgs args)
		{
			Send(new PmsEventArgs());
		}

		private void OnConnect(object sender)
		{
			// Drops any earlier timer first, so a reconnect never leaves two ping timers running.
			OnDisconnect(sender);
			if(IsTcpClient)
			{
				if(timer==null && ping_interval>0)
				{
					timer = new System.Timers.Timer(ping_interval*1000);
					timer.Elapsed+=new System.Timers.ElapsedEventHandler(Ping);
					timer.AutoReset=true;
					timer.Start();
				}
			}
		}

		private void OnDisconnect(object sender)
		{
			if(timer!=null)
			{
				timer.Elapsed-=new System.Timers.ElapsedEventHandler(Ping);
				timer.Stop();
				timer.Dispose();
				timer=null;
			}
		}
	}
}
