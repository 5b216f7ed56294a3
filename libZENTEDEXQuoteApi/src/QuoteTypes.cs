/*
 * Defines the quote API's message types: session states whose values are the state characters, a
 * parser that turns a split "T|" tick message into TickData, subscription counters and requests,
 * and a sequential ANSI layout for pipe subscription data. TickData.Parse expects fields that the
 * caller has already split on '|'. It reports success through IsVerified instead of throwing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace libZENTEDEXQuoteApi
{
	/// <summary>
	/// 行情狀態。"S" 狀態電文的狀態字元依序為 S 訂閱成功、X 訂閱失敗、C 可重新訂閱、T 稍後重送、E 錯誤；
	/// Open 為收到行情（開盤中）。
	/// </summary>
	public enum TradeSessionState
	{
		/// <summary>
		/// Each value is its state character, so a character read from a message casts straight to
		/// the enum; for example (TradeSessionState)'X' is Rejected.
		/// </summary>
		Open = 'O',
		Subscribed = 'S',
		Rejected = 'X',
		CanResubscribe = 'C',
		Timeline = 'T',
		Error = 'E',
	}

	/// <summary>
	/// 一筆成交行情，電文為 T|交易所|商品|成交價|買價|賣價|yyyyMMddHHmmss|$
	/// </summary>
	public class TickData
	{
		public bool IsVerified { get; private set; }
		public string Exch { get; private set; }
		public string Symb { get; private set; }
		public double LastPrice { get; private set; }
		public double BidPrice { get; private set; }
		public double AskPrice { get; private set; }
		public DateTime TickTime { get; private set; }

		/// <summary>
		/// The trailing "$" makes a well-formed message split into eight fields. If the count is
		/// wrong, the first field is not "T", or the symbol is empty, the result has IsVerified
		/// false, null strings, zero prices and DateTime.MinValue.
		/// </summary>
		public static TickData Parse(string[] fields)
		{
			var tick = new TickData();
			if (fields.Length != 8 || fields[0] != "T" || string.IsNullOrEmpty(fields[2]))
				return tick;

			tick.Exch = fields[1];
			tick.Symb = fields[2];
			// The non-short-circuit & runs every TryParse, so all out variables are assigned. A
			// bid of "abc" gives BidPrice 0 and IsVerified false, while the other parsed values
			// are still kept.
			tick.IsVerified = double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double last)
				& double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double bid)
				& double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double ask)
				& DateTime.TryParseExact(fields[6], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time);
			tick.LastPrice = last;
			tick.BidPrice = bid;
			tick.AskPrice = ask;
			tick.TickTime = time;
			return tick;
		}
	}

	/// <summary>
	/// 一個商品的訂閱計數：洗價（WM）與下單匣顯示各自計數
	/// </summary>
	public struct sSubCommQuoteState
	{
		public string cComm;
		public bool SubFlag;
		public int TotalWash;
		public int TotalDisplay;

		/// <summary>
		/// A symbol counts as subscribed while either the wash count or the display count is above
		/// zero.
		/// </summary>
		public int TotalSub => TotalWash + TotalDisplay;
		public bool HasWash => TotalWash > 0;
		public bool HasDisplay => TotalDisplay > 0;

		public override string ToString() => $"{cComm} SubFlag={SubFlag} TotalWash={TotalWash} TotalDisplay={TotalDisplay}";
	}

	/// <summary>
	/// 一筆(解)訂閱要求；bWM 為洗價用，否則為顯示用
	/// </summary>
	public struct sSubCommQuote
	{
		public string cExch;
		public string cComm;
		public bool bWM;
		public bool bSub;
	}

	public struct sDisPlayQuote
	{
		public string cExch;
		public string cComm;
		public double dAskPri;
		public double dBidPri;
		public double dDealPri;
	}

	public class SubscribeResendTask
	{
		public bool sub;
		public string exch;
		public string symb;
		public DateTime ResendTime;
	}

	/// <summary>
	/// 行情管道的訂閱資料：狀態與以 NUL 補足長度的交易所、商品代碼
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct TQuotPipeData
	{
		public TQuotPipeBasic Basic;
		/// <summary>
		/// With CharSet.Ansi each char marshals as one byte. ByValArray fixes the embedded arrays
		/// at 8 and 32 entries, and arrays of any other length fail to marshal.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public char[] szExch;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		public char[] szCmdy;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct TQuotPipeBasic
	{
		/// <summary>
		/// The enum's underlying type is int, so the state occupies four bytes ahead of the
		/// exchange and commodity arrays.
		/// </summary>
		public TradeSessionState TsState;
	}
}
