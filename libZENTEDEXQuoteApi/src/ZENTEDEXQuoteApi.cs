/*
 * Connects to a quote service over a named pipe and keeps reference-counted subscriptions and last
 * prices. Connect starts OnThread, which opens the pipe, starts the writer, tick, display and
 * resend threads, and begins an asynchronous read chain. ReadPipe splits each message on '|' and
 * handles it by type: "T" ticks go to a queue, and "S" status replies record a price, park or
 * reschedule subscriptions. Run_Quote applies queued subscribe requests to per-commodity counters
 * and passes ticks to OnReceive, the price table and the display queue. Every outgoing request is
 * only queued text that SendRequest writes, and FunInitalQuot must run before Connect because it
 * allocates the read buffer and sets the pipe name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.IO;
using System.Linq;
using System.Text;
using FenviviaExceptionLib;
using System.Security.Principal;
using System.Collections.Concurrent;

namespace libZENTEDEXQuoteApi
{
	/// <summary>
	/// Every event is raised on a background thread: the pipe read callback, Run_Quote,
	/// Run_Display, SendRequest, OnThread or a thread-pool item. Handlers must not assume the
	/// caller's thread.
	/// </summary>
	public class ZENTEDEXQuoteApi
	{
		public delegate void OnDisplayEvent(string cExch,string cComm,double dTickPrice,double dBidPrice,double dAskPrice);
		public event OnDisplayEvent OnDisplay;
		/// <summary>
		/// A false return is only logged as a delivery failure. The tick has already been stored as
		/// the last price.
		/// </summary>
		public delegate bool OnReceiveEvent(string cExch , string cComm ,	int iTickDate , int iTickTime , double dTickPrice );
		public event OnReceiveEvent OnReceive;
		public delegate void OnSubscribeStateEvent(TradeSessionState iState,string cExch,string cComm);
		public event OnSubscribeStateEvent OnSubscribeState;
		/// <summary>
		/// States passed here: 1 when the pipe connects, 0 on close or a lost pipe, -1 for a null
		/// pipe name or a connect error, -2 for a connect timeout, and -3 when a read throws.
		/// </summary>
		public delegate void OnConnectStateEvent(int  iState,string msg);
		public event OnConnectStateEvent OnConnectState;
		public delegate void OnErrorLogEvent(string cMsg);
		public event OnErrorLogEvent OnErrorLog;
        public delegate void OnLogEvent(string cMsg);
        public event OnLogEvent OnLog;

        public delegate void OnTraceLogEvent(string cMsg);
        public event OnTraceLogEvent OnTraceLog;

		private Thread m_QuoteThread = null;
		private string m_strName;
		/// <summary>
		/// Last price per "exchange:commodity" key. It is written from both the read callback and
		/// Run_Quote, so every access goes through _quoteDicLock.
		/// </summary>
		private Dictionary<string,double> QuoteDictionary = new Dictionary<string , double>();
		private object _quoteDicLock = new Object();
		private NamedPipeClientStream m_Pipe = null;
		private bool IsTraceLog;
		int m_iConnectTimeout = 0;
		/// <summary>
		/// Parsed ticks from ReadPipe waiting for Run_Quote. A false Enqueue means the queue is
		/// full, and that tick is dropped with an error log.
		/// </summary>
		private CycleQueue _CycQQuote = new CycleQueue(10000);
		/// <summary>
		/// Per-commodity subscription counters, keyed by commodity code alone. They are read and
		/// changed only on the Run_Quote thread, so no lock is used.
		/// </summary>
		private	Dictionary<string,sSubCommQuoteState> vSubCommQuoteState = new Dictionary<string , sSubCommQuoteState>() ;
		/// <summary>
		/// Subscribe and unsubscribe requests from FunSubscribeCommodity; Run_Quote takes at most
		/// one per pass.
		/// </summary>
		private CycleQueue _CycSubQuote = new CycleQueue(1000);
		private CycleQueue m_DpQueue = new CycleQueue(5000);
		private Thread m_Thread;
		private BinaryWriter m_Writer;
		private StreamReader m_Reader;
		private Thread m_DisplayThread = null;
		private bool m_bStartTD = false;
		/// <summary>
		/// Size of each pipe read. One read is treated as one message.
		/// </summary>
		int iLength = 8096;
		private byte[] szBuf;
		private Thread _resendTimeoutSubscribeThread = null;
		private Thread _subThread = null;
		private object _lock = new object();
		/// <summary>
		/// Subscriptions rejected with status "X", held under _lock until a "C" status triggers
		/// their resend.
		/// </summary>
		private List<SubscribeObj> _resend = new List<SubscribeObj>();
		/// <summary>
		/// Outgoing request text. Only SendRequest writes it to the pipe.
		/// </summary>
		private Queue<string> _subQueue = new Queue<string>();
		private object _subQueueLock = new object();

		private object _connectLock = new object();
		/// <summary>
		/// Cleared when a connect attempt starts so that a later OnThread returns at once;
		/// Disconnect sets it again.
		/// </summary>
		private bool _canConnect = true;

		/// <summary>
		/// Wakes TimeoutResendThread when tasks are added; while the list is empty that thread
		/// blocks on it.
		/// </summary>
		private ManualResetEvent _resendTaskResetEvent = new ManualResetEvent(false);
		private object _resendTasksLocker = new object();

		private List<SubscribeResendTask> _resendTasks = new List<SubscribeResendTask>();
		private const string _ALLOW_KEY = "YOUR-ALLOW-KEY";
		public ZENTEDEXQuoteApi(string allowKey)
		{
			// A key other than the expected one makes construction fail, and no other setup
			// happens here.
			if (allowKey != _ALLOW_KEY){ throw new ArgumentException("無法啟用行情API[ZENTEDEXQuoteApi]"); }
		}

		public void FunSetTraceLog(bool isEnable)
		{
			IsTraceLog = isEnable;
		}

		/// <summary>
		/// EB only appears in the trace text. This must run before Connect, because ReadPipe and
		/// the first BeginRead use szBuf, which is allocated here.
		/// </summary>
		public void FunInitalQuot(int EB , string strName)
		{
			szBuf = new byte[iLength];
			m_strName = strName;
            IsStop = false;

			if (IsTraceLog)
			{
				OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api FunInitalQuot({EB},{strName})");
			}
		}

		public bool ConnectState
		{
			get
			{
				if(m_Pipe == null)
				{
					return false;
				}
				return m_Pipe.IsConnected;
			}
		}

		public void Connect(int iTimeout)
		{
			if (IsTraceLog)
			{
				OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線 Connect({iTimeout})");
			}
			// Connect does nothing while a pipe object exists, so no second connect thread is
			// started.
			if (m_Pipe != null )
			{
				return;
			}

            IsStop = false;
			m_iConnectTimeout = iTimeout;
			m_Thread = new Thread(new ThreadStart(OnThread));
            m_Thread.IsBackground = true;
			m_Thread.Start();

		}

		/// <summary>
		/// Nothing is written here; the text is queued for SendRequest. For example, (true, "EX",
		/// "C1") queues "S|EX|C1|Deal". The return is 0 once queued and -1 only if the enqueue
		/// throws.
		/// </summary>
		private int SendSubscribe(bool bSub, string sExch, string sComm)
		{
			// Used only to word the error log.
			string op = bSub ? "" : "解";
			string szRequest = null;
			if (bSub)
			{
				szRequest = $"S|{sExch}|{sComm}|Deal";
			}
			else
			{
				szRequest = $"U|{sExch}|{sComm}|Deal";
			}
			
			try
			{
				lock (_subQueueLock)
				{
					_subQueue.Enqueue(szRequest);
				}
			}
			catch (Exception e)
			{
				OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 傳送{op}訂閱行情 SendSubscribe({szRequest}) -> Error({e.Message})\n{e.GetSimplifiedStackTrace()}");

				return -1;
			}
			return 0;
		}

		public	bool	IsStop { get; private set; }
		public void Disconnect()
		{
			if (IsTraceLog)
			{
				OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 關閉行情連線 Disconnect)");
			}

			// Clearing m_bStartTD ends the loops in Run_Quote, Run_Display and SendRequest; IsStop
			// makes OnThread's retry loop return.
			m_bStartTD = false;
            IsStop = true;
            lock (_subQueueLock)
            {
	            _subQueue.Clear();
            }
			
            // OnThread holds this lock for its whole retry loop, so Disconnect waits until that
            // loop sees IsStop and leaves.
            lock (_connectLock)
			{
				if (m_Pipe != null)
				{
					m_Pipe.Close();
					m_Pipe.Dispose();
					m_Pipe = null;
				}
				_canConnect = true;
			}
			
			OnConnectState?.Invoke(0, "關閉連線...");
		}
		/// <summary>
		/// Pipe read callback. Only one read is outstanding at a time, and the next read is started
		/// at the end of this method. A disconnected or closed pipe, or any exception, ends the chain
		/// without a new read.
		/// </summary>
		private void ReadPipe(IAsyncResult Ar)
		{
			try
			{
				if(m_Pipe == null || !m_Pipe.IsConnected)
				{
					OnConnectState?.Invoke(0, "Pipe連線中斷");
					return;
				}
		
				if (IsTraceLog)
				{
					OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 接收行情資料 ReadPipe({Ar})");
				}

				// Zero bytes means the server closed the pipe, so reading ends here.
				if (m_Pipe.EndRead(Ar) == 0)
				{
					OnConnectState?.Invoke(0, "Pipe連線中斷");
					return;
				}
				
				// The message ends at the first zero byte, which works because the buffer is
				// zeroed after each read. A read that fills all 8096 bytes has no zero, so IndexOf
				// gives -1, Take yields nothing, and the empty message fails validation.
				int index = Array.IndexOf(szBuf, (byte)0);
				string msg = Encoding.Default.GetString(szBuf.Take(index).ToArray());
				string[] sSubDeal = msg.Split('|');
				string type = sSubDeal[0];

				// Only 6 or 8 fields ending in "$" are accepted. For example, "S|EX|C1|S|12.5|$"
				// splits into 6 fields with type "S", state "S" and price field "12.5".
				if (sSubDeal.Length == 0 || sSubDeal[sSubDeal.Length - 1] != "$" || (sSubDeal.Length != 6 && sSubDeal.Length != 8))
				{
					OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 未定義的行情格式({msg})");
				}
				else
				{
					switch (type)
					{
						case "T":
							if (IsTraceLog)
							{
								OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 解接收到訂閱的行情[{type}]:({msg})");
							}
							TickData tTD = TickData.Parse(sSubDeal);
							if (!tTD.IsVerified)
							{
								OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 解行情資料失敗，原始資料: {msg}");
								break;
							}
					
							if (IsTraceLog)
							{
								OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 解出行情資料 TickData:({tTD.Exch},{tTD.Symb},{tTD.LastPrice},{tTD.BidPrice},{tTD.AskPrice},{tTD.TickTime})");
							}

							// Ticks are only queued here; consumers see them later on the
							// Run_Quote thread.
							if (!_CycQQuote.Enqueue(tTD))
							{
								OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 資料放入_CycQQuote Overflow:Data({tTD.Exch},{tTD.Symb},{tTD.LastPrice},{tTD.BidPrice},{tTD.AskPrice},{tTD.TickTime})");
							}
							break;
						case "S":
							string state = sSubDeal[3];
							switch (state)
							{
								// Accepted subscription: field 4 becomes the last price, so "12.5"
								// above stores 12.5 under "EX:C1". A price that does not parse
								// leaves the table unchanged.
								case "S":
									OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 訂閱成功[{state}]:({msg})");
									string szExch = sSubDeal[1];
									string szComm = sSubDeal[2];
									double dbValue;
									if(!double.TryParse(sSubDeal[4], out dbValue)){ break; }
									FunPutQuote(szExch, szComm, dbValue);
									break;
								// Rejected subscription. Only 6-field messages are parked for
								// resend; others are just logged.
								case "X":

									OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 訂閱失敗，暫存待重新訂閱[{state}]:({msg})");
									
									if (sSubDeal.Length != 6)
									{
										break;
									}

									lock (_lock)
									{
										this._resend.Add(new SubscribeObj()
										{
											Exch = sSubDeal[1],
											Comm = sSubDeal[2],
										});
									}
									break;

								// "Can resubscribe": all parked entries are taken and cleared
								// under _lock, then re-queued after 5 s on a thread-pool thread.
								// They bypass the counters in vSubCommQuoteState, so no count
								// changes.
								case "C":
									OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 可重新訂閱[{state}]:({msg})");
									if ( this._resend.Count <= 0){ break; }
									SubscribeObj[] param;
									lock (_lock)
									{
										param = this._resend.ToArray();
										this._resend.Clear();
									}
									OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 五秒後重新訂閱商品");
									ThreadPool.QueueUserWorkItem((o)=>{
										Thread.Sleep(5000);
										OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 重新訂閱商品[{state}]:({msg})");
										foreach (var x in param)
										{
											this.SendSubscribe(true, x.Exch, x.Comm);
										}
									});

									break;
								// Schedules a single subscribe resend due 5 s from now. The Set
								// wakes TimeoutResendThread if it is waiting on an empty list.
								case "T":  //Timeline
									OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 訂閱失敗，五秒後嘗試重新訂閱商品[{state}]:({msg})");
									
									string SubExch = sSubDeal[1];
									string SubSymb = sSubDeal[2];
									SubscribeResendTask data = new SubscribeResendTask()
									{
										sub = true,
										exch = SubExch,
										symb = SubSymb,
										ResendTime = DateTime.Now.AddSeconds(5)
									};

									lock (_resendTasksLocker)
									{
										_resendTasks.Add(data);
										_resendTaskResetEvent.Set();
									}
									
									break;
								case "E":
									OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 行情訂閱失敗[{state}]:({msg})");
									break;
								default:
									OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 未定義狀態[{state}]:({msg})");
									break;
							}
							break;
						default:
							if (IsTraceLog)
							{
								OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 其他操作[{type}]:({msg})");
							}
							break;
					}
				}

				// Zeroing is needed because the next message's end is found at the first zero
				// byte. Without it, a shorter message would carry leftover bytes from a longer
				// one.
				Array.Clear(this.szBuf, 0, this.szBuf.Length);
				// Re-arms the read. After the first BeginRead in OnThread, this is the only place
				// reading continues.
				m_Pipe.BeginRead(this.szBuf, 0, iLength, new AsyncCallback(ReadPipe), m_Pipe);
			}
			catch(Exception e)
			{
				OnConnectState?.Invoke(-3 ,$"ReadPipe exception msg:{e.Message}");
				OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api ReadPipe exception:msg({e.Message})\n{e.GetSimplifiedStackTrace()}");
			}
		}

		/// <summary>
		/// One loop handles both one tick and one subscription request per pass. That keeps the
		/// counters and vSubCommQuoteState on a single thread. It sleeps 1 ms only when no ticks
		/// are waiting.
		/// </summary>
		private void Run_Quote()
		{
			while(m_bStartTD)
			{
				try
				{
					if(_CycQQuote.Count > 0)
					{
						TickData tTD = (TickData)_CycQQuote.Dequeue();
						sSubCommQuoteState mySubCommQuoteState;
						if (IsTraceLog)
						{
							OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api Get SubcommQuoteState: Exch={tTD.Exch}, Symb={tTD.Symb}");
						}
						// The lookup uses Symb only, so the exchange is not compared. Ticks for
						// commodities never requested through FunSubscribeCommodity are discarded.
						if (vSubCommQuoteState.TryGetValue(tTD.Symb, out mySubCommQuoteState))
						{
							// Raised for every matching tick, not only the first one.
							OnSubscribeState?.Invoke(TradeSessionState.Open, tTD.Exch, tTD.Symb);

							FunPutQuote(tTD.Exch ,tTD.Symb , tTD.LastPrice);

							if(OnReceive != null )
							{
								// Date and time are passed as plain ints: yyyyMMdd as eight digits
								// and HHmmss as six. The int form drops a leading zero, so
								// 09:05:03 becomes 90503.
								int iTickDate = int.Parse(tTD.TickTime.ToString("yyyyMMdd"));
								int iTickTime = int.Parse(tTD.TickTime.ToString("HHmmss"));
								if (mySubCommQuoteState.HasWash)
								{
									if (!OnReceive(tTD.Exch, tTD.Symb, iTickDate, iTickTime, tTD.LastPrice))
									{
										OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 傳送行情Error OnReceive({tTD.Symb},{iTickDate},{iTickTime},{tTD.LastPrice})無法傳遞");
									}
								}

							}
							if (mySubCommQuoteState.HasDisplay)
							{
								if (!m_DpQueue.Enqueue(tTD))
								{
									OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 下單匣行情放入DpQueue Overflow:PARM({tTD.Symb},{tTD.TickTime},{tTD.LastPrice})");
								}
							}
						}


					}
					// At most one request per pass, interleaved with tick handling.
					if(_CycSubQuote.Count > 0)
					{
						sSubCommQuote tSCQ = (sSubCommQuote)_CycSubQuote.Dequeue();
						funDoProcessSubscribe(tSCQ);
					}
					if(_CycQQuote.Count <= 0)
					{
						Thread.Sleep(1);
					}
				}
				catch (Exception e)
				{
					OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api Run_Quote Exception: msg({e.Message})\n{e.GetSimplifiedStackTrace()}");
				}
			}

			// Counters are dropped on stop, so after a reconnect every commodity starts again from
			// zero counts.
			vSubCommQuoteState.Clear();
		}

		//定時重新訂閱
		private void Timer_Resubscribe(object state)
		{
			// state must be a TQuotPipeData; its exchange and commodity char arrays are padded
			// with NULs, which are stripped.
			if (state == null) { return; }
			TQuotPipeData tData = (TQuotPipeData)state;
			string szExch = (new string(tData.szExch)).Replace("\0", "");
			string szCmdy = (new string(tData.szCmdy)).Replace("\0", "");
			if (IsTraceLog)
			{
				OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 重新訂閱({tData.Basic.TsState}): Exch={szExch}, Comm={szCmdy}");
			}
			SendSubscribe(true, szExch, szCmdy);
		}

		/// <summary>
		/// Reference counting per commodity. A subscribe sends "S" only while SubFlag is false,
		/// then adds one to the wash count (bWM) or the display count. An unsubscribe subtracts
		/// one. When TotalSub is zero or below, both counts reset to 0 and "U" is queued. For
		/// example, two display subscribes give TotalDisplay 2 but send "S" once.
		/// </summary>
		private void funDoProcessSubscribe(sSubCommQuote sSCQ )
		{
			
			sSubCommQuoteState mySubCommQuoteState;
			
			if (vSubCommQuoteState.TryGetValue(sSCQ.cComm, out mySubCommQuoteState))
			{

				if (sSCQ.bSub)
				{
					if (!mySubCommQuoteState.SubFlag)
					{
						mySubCommQuoteState.SubFlag = true;
						SendSubscribe(true, sSCQ.cExch, sSCQ.cComm);

					}
					if (sSCQ.bWM)
					{
						mySubCommQuoteState.TotalWash++;
					}
					else
					{
						mySubCommQuoteState.TotalDisplay++;
					}
					OnTraceLog?.Invoke($"行情訂閱計數: {mySubCommQuoteState}");
				}
				else
				{
					if (sSCQ.bWM)
					{
						mySubCommQuoteState.TotalWash--;
					}
					else
					{
						mySubCommQuoteState.TotalDisplay--;
					}
					OnTraceLog?.Invoke($"行情解訂閱計數: {mySubCommQuoteState}");
					if (mySubCommQuoteState.TotalSub <= 0 )
					{
						mySubCommQuoteState.TotalWash = 0;
						mySubCommQuoteState.TotalDisplay = 0;
						if (SendSubscribe(false, sSCQ.cExch, sSCQ.cComm) == 0)
						{
							// SubFlag stays true if queuing the unsubscribe failed, so a later
							// subscribe will not send "S" again.
							mySubCommQuoteState.SubFlag = false;
						}
						
					}

				}
				vSubCommQuoteState[mySubCommQuoteState.cComm] = mySubCommQuoteState;
			}
			else
			{
				// An unsubscribe for a commodity with no entry is ignored.
				if (sSCQ.bSub)
				{
					mySubCommQuoteState = new sSubCommQuoteState();
					mySubCommQuoteState.cComm = sSCQ.cComm;
					mySubCommQuoteState.SubFlag = true;
					if (sSCQ.bWM)
					{
						mySubCommQuoteState.TotalWash = 1;
					}
					else
					{
						mySubCommQuoteState.TotalDisplay = 1;
					}
					OnTraceLog?.Invoke($"行情訂閱計數: {mySubCommQuoteState}");
					if (IsTraceLog)
					{
						OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--Add SubCommQuoteState comm={mySubCommQuoteState.cComm}, bWM={mySubCommQuoteState.HasWash}, bDisPlay={mySubCommQuoteState.HasDisplay}");
					}
					vSubCommQuoteState.Add(mySubCommQuoteState.cComm , mySubCommQuoteState);
					SendSubscribe(true, sSCQ.cExch, sSCQ.cComm);
				}
			}
		}

		/// <summary>
		/// The sole writer to the pipe. Within a batch it waits 1 s before each write after the
		/// first, and it waits 1 s between queue checks, so requests go out about one per second.
		/// On stop it empties both the request queue and the resend tasks.
		/// </summary>
		private void SendRequest()
		{
            OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 啟用訂閱Queue");
			while (m_bStartTD)
			{
				bool bSleep = false;
				while (_subQueue.Count > 0)
				{
					try
					{
						if (bSleep){ Thread.Sleep(1000); }
						string subMsg;
						lock (_subQueueLock)
						{
							subMsg = _subQueue.Dequeue();
						}
						OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 傳送 SendSubscribe({subMsg}) -> 訂閱請求準備傳送(Ready)");
						// Writes the text's bytes with no length prefix or terminator. A failed
						// write is logged, and that request is lost because it was already
						// dequeued.
						m_Writer.Write(Encoding.Default.GetBytes(subMsg)); 
						bSleep = true;
						OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 傳送 SendSubscribe({subMsg}) -> 訂閱請求傳送完成(OK)");
					}
					catch (Exception ex)
					{
						OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 傳送失敗 {ex.Message}\n{ex.GetSimplifiedStackTrace()}");
					}
				   
				
				}

				Thread.Sleep(1000);
			}

            OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 清空訂閱Queue");
            lock (_subQueueLock)
            {
	            _subQueue.Clear();

            }

            OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 清空訂閱重送List");
            lock (_resendTasksLocker)
            {
                _resendTasks.Clear();
            }

            OnLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 停止訂閱Queue");
        }

		/// <summary>
		/// Holds _connectLock through the connect and startup. It retries until the pipe connects
		/// or IsStop is set, then creates the writer and reader, starts the worker threads and
		/// issues the first read.
		/// </summary>
		private void OnThread()
		{
			if (IsTraceLog)
			{
				OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread Connect....");
			}
			if (m_strName == null)
			{
				OnConnectState?.Invoke(-1, "PipeName is null");
				OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread -> Error:msg(PipeName is null)");

				return;
			}

			lock (_connectLock)
			{
				// A previous OnThread has already started connecting, so this one does no further
				// work.
				if (!this._canConnect)
				{
					if (IsTraceLog)
					{
						OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread 已有可用連線...");
					}
					return;
				}
				while (true)
				{
					try
					{

						if (this.IsStop)
						{
							OnConnectState?.Invoke(0, "關閉連線 OK");

							return;
						}
						if (this.m_Pipe == null)
						{
							this.m_Pipe = new NamedPipeClientStream(".", m_strName,
							PipeDirection.InOut, PipeOptions.Asynchronous);
						}
						if (!this.m_Pipe.IsConnected)
						{
							this._canConnect = false;
							// A timeout of 0 means connect without a time limit, tried in one-second
							// steps so that a Disconnect in between is seen at the top of the loop.
							if (this.m_iConnectTimeout != 0)
							{
								this.m_Pipe.Connect(this.m_iConnectTimeout);
							}
							else
							{
								try
								{
									this.m_Pipe.Connect(1000);
								}
								catch (TimeoutException)
								{
									continue;
								}
							}
						}
						break;
					}
					catch (UnauthorizedAccessException e)
					{
						OnConnectState?.Invoke(-1, e.Message);
						OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread -> Error:msg({e.Message})");
					}
					catch (TimeoutException e)
					{
						OnConnectState?.Invoke(-2, e.Message);
						OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread -> Error:msg({e.Message})");
					}
					catch (Exception e)
					{
						OnConnectState?.Invoke(-1, e.Message);
						OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread -> Error:msg({e.Message})");
					}
				}
				if (IsTraceLog)
				{
					OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread -> OK");
				}
				if (OnConnectState != null)
				{
					OnConnectState(1, "Connect Pipe OK");
				}
				else
				{
					OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 處理行情連線OnThread -> Error: OnConnectState is null");
				}


				m_Writer = new BinaryWriter(m_Pipe);
				m_Reader = new StreamReader(m_Pipe);

				// This must be set before the loops start; otherwise each while (m_bStartTD) loop
				// would exit at once.
				m_bStartTD = true;

				//定時取得重新訂閱狀態
				try
				{
					// TimeoutResendThread never checks m_bStartTD and loops forever, so on
					// reconnect the old thread is aborted before a new one starts. Errors from the
					// abort are ignored.
					if (this._resendTimeoutSubscribeThread != null)
					{
						this._resendTimeoutSubscribeThread.Abort();
					}
				}
				catch
				{
				}

				this._resendTimeoutSubscribeThread = new Thread(TimeoutResendThread);
				this._resendTimeoutSubscribeThread.IsBackground = true;
				this._resendTimeoutSubscribeThread.Start();


                //啟用訂閱Queue
                try
                {
                    if (_subThread != null)
                    {
                        _subThread.Abort();
                    }
                }
                catch
                {
                    // ignored
                }
				
                _subThread = new Thread(SendRequest);
                _subThread.IsBackground = true;
                _subThread.Start();

                //啟用Quote Queue
                m_QuoteThread = new Thread(Run_Quote);
                m_QuoteThread.IsBackground = true;
                m_QuoteThread.Start();

                m_DisplayThread = new Thread(Run_Display);
                m_DisplayThread.IsBackground = true;
                m_DisplayThread.Start();

                // The first read; every later read is issued at the end of ReadPipe.
                m_Pipe.BeginRead(szBuf, 0, iLength, new AsyncCallback(ReadPipe), m_Pipe);
			}
		}


		/// <summary>
		/// While tasks are pending it polls every 100 ms, queues each task that is due and removes
		/// it; --i keeps the index on the element that shifts into place. With an empty list it
		/// blocks on the event. Queuing does not send anything; SendRequest writes later.
		/// </summary>
		private void TimeoutResendThread()
		{
			int count;
			while (true)
			{
				lock (_resendTasksLocker)
				{
					count = _resendTasks.Count;
				}

				if (count > 0)
				{
					lock (_resendTasksLocker)
					{
						for (int i = 0; i < this._resendTasks.Count; ++i)
						{
							SubscribeResendTask subscribeResendTask = this._resendTasks[i];
							if (subscribeResendTask.ResendTime <= DateTime.Now)
							{

								this.SendSubscribe(subscribeResendTask.sub, subscribeResendTask.exch, subscribeResendTask.symb);
								this._resendTasks.RemoveAt(i);
								--i;
							}
						}
					}

					Thread.Sleep(100);
				}
				else
				{
					this._resendTaskResetEvent.WaitOne();
					// Manual reset, so the next wait blocks until another task is added.
					this._resendTaskResetEvent.Reset();
				}
			}
		}

		/// <summary>
		/// Copies a struct out of a byte array by pinning the array. It returns null when the array
		/// is shorter than the struct's marshalled size.
		/// </summary>
		private object RawDeserializeEx(byte[] rawdatas, Type anytype)
		{
			if (IsTraceLog)
			{
				OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api 解行情資料 RawDeserializeEx({rawdatas},{anytype})");
			}
			int rawsize = Marshal.SizeOf(anytype);
			if (rawsize > rawdatas.Length)
				return null;
			GCHandle gch = GCHandle.Alloc(rawdatas, GCHandleType.Pinned);
			object retobj = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), anytype);
			gch.Free();
			return retobj;
		}
		/// <summary>
		/// Only queues the request and returns 0, or -1 when the queue is full. The decision to
		/// send "S" or "U" is made later in Run_Quote. bWM counts the request as wash; otherwise it
		/// counts as display.
		/// </summary>
		public int FunSubscribeCommodity(string cExch, string cComm, bool bSub, bool bWM)
		{
			if (IsTraceLog)
			{
				OnTraceLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api (解)訂閱行情 FunSubscribeCommodity({cExch},{cComm},{bSub},{bWM})");
			}
			sSubCommQuote tSSCQ = new sSubCommQuote();
			tSSCQ.cExch = cExch;
			tSSCQ.cComm = cComm;
			tSSCQ.bWM = bWM;
			tSSCQ.bSub = bSub;
			
			if (!_CycSubQuote.Enqueue(tSSCQ))
			{
				OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api _CycSubQuote Overflow FunSubscribeCommodity({cExch},{cComm},{bSub},{bWM})");
				return -1;
			}
			return 0;
		}
		private void FunPutQuote( string cExch,string cComm , double dbPrice)
		{
			// For example, exchange "EX" and commodity "C1" use the key "EX:C1". FunGetQuote
			// builds the same key.
			string pKey = cExch + ":" + cComm;
			lock (_quoteDicLock)
			{
				QuoteDictionary[pKey] = dbPrice;
			}
		}

		public bool FunGetQuote(string cExch, string cComm, out double dbPri)
		{
			string pKey = cExch + ":" + cComm;

			lock (_quoteDicLock)
			{
				// False means no price has arrived for that pair yet; dbPri then holds the default
				// value 0.
				if(QuoteDictionary.TryGetValue( pKey , out dbPri ))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Merges ticks per commodity code, so the latest tick wins. About once per second it
		/// raises OnDisplay for each merged entry and then clears them, so commodities without new
		/// ticks are not shown again. It sleeps 100 ms when the queue is empty.
		/// </summary>
		private void Run_Display()
		{
			Dictionary<string , sDisPlayQuote> vDisplayDictionary = new Dictionary<string , sDisPlayQuote>();
			DateTime dtNowTime;
			DateTime dtRefreshTime = DateTime.Now;
			while(m_bStartTD)
			{
				try
				{
					if(m_DpQueue.Count > 0)
					{
						sDisPlayQuote tSDPQ = new sDisPlayQuote();
						TickData tTD = (TickData)m_DpQueue.Dequeue();
						tSDPQ.cExch = tTD.Exch;
						tSDPQ.cComm = tTD.Symb;
						tSDPQ.dAskPri = tTD.AskPrice;
						tSDPQ.dBidPri = tTD.BidPrice;
						tSDPQ.dDealPri = tTD.LastPrice;
						vDisplayDictionary[tSDPQ.cComm] = tSDPQ;
					}
					else
					{
						Thread.Sleep(100);
					}
					dtNowTime = DateTime.Now;
					if(dtNowTime >= dtRefreshTime)
					{
						foreach(var oObject in vDisplayDictionary)
						{
							OnDisplay?.Invoke( oObject.Value.cExch , oObject.Value.cComm , oObject.Value.dDealPri , oObject.Value.dBidPri , oObject.Value.dAskPri );
						}
						// The next flush is one second after this one.
						dtRefreshTime = dtNowTime.AddSeconds(1);
						vDisplayDictionary.Clear();
					}
				}
				catch(Exception e)
				{
					OnErrorLog?.Invoke($"{DateTime.Now.ToLocalTime()}--行情Api Run_Display Exception: msg({e.Message})\n{e.GetSimplifiedStackTrace()}");
				}
			}

		}

#region ********************** Other

		/// <summary>
		/// Holds the exchange and commodity of a rejected subscription.
		/// </summary>
		private class SubscribeObj
		{
			public string Exch { get; set; }
			public string Comm { get; set; }
		}
#endregion
	}
}
