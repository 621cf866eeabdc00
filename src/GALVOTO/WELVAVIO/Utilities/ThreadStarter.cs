using System.Threading;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace GALVOTO.WELVAVIO.Utilities
{
	/// <summary>
	/// Base class for starting threads.
	/// </summary>
	public abstract class ThreadStarter
	{
		/// <summary>
		/// Controls state of thread.
		/// </summary>
		private bool running = false;

		/// <summary>
		/// Handler of thread.
		/// </summary>
		private Thread workThread = null;

		/// <summary>
		/// An event for implements waiting in the WorkingThread. Set if OnStopping
		/// </summary>
		public AutoResetEvent WaitEvent = null;

		/// <summary>
		/// Payload of working thread.
		/// </summary>
		public abstract void WorkingThread();

		/// <summary>
		/// Callback to call before stopping thread
		/// </summary>
		public virtual void OnStopping()
		{}

		/// <summary>
		/// Status of thread
		/// </summary>
		public bool IsRunning
		{
			get{return running;}
		}

		/// <summary>
		/// Starting working thread
		/// </summary>
		public void Start()
		{
			if(!running)
			{
				// Set before the thread starts, so the worker's loop sees true at once.
				running=true;
				WaitEvent = new System.Threading.AutoResetEvent(false);
				workThread = new Thread(new ThreadStart(WorkingThread));
				workThread.Start();
			}
		}

		/// <summary>
		/// Stopping working thread
		/// </summary>
		public void Stop()
		{
			if(running)
			{
				// Cleared first so worker loops exit. Set wakes any Waiter, and OnStopping closes
				// resources that block.
				running=false;
				if(WaitEvent!=null)WaitEvent.Set();
				OnStopping();
				// The worker gets 5 seconds to finish before it is aborted.
				if(!workThread.Join(5000))
					workThread.Abort();

				workThread = null;
				if(WaitEvent!=null)
				{
					WaitEvent.Close();
					WaitEvent=null;
				}
			}
		}

		/// <summary>
		/// Service method for waiting, return false if IsRunning false
		/// </summary>
		/// <param name="msec">milliseconds to wait</param>
		public bool Waiter(int msec)
		{
			// Returns early when Stop sets the event. msec of 0 or less does not wait. The result
			// is false once stopped.
			if(msec>0 && running)WaitEvent.WaitOne(msec,false);
			return running;
		}
	}
}
