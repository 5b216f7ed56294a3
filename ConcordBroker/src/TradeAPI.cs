/*
 * Builds pipe-delimited key=value order messages for domestic and foreign futures orders, and maps
 * order properties to the code strings those messages carry. MessageBuilder parses and serializes
 * a dictionary of tagged fields. TradeMessage adds a work ID fixed per instance, plus header and
 * tail fields. FutMessage and RfMessage write the header, then their order fields, then the tail,
 * and return the serialized text. Because every step writes into the same dictionary, keys from an
 * earlier call on the same instance stay in place unless Clear is called. ConcordOrder and
 * ConcordFrOrder supply the price, offset, condition and leg codes, and a log attribute gathers
 * log file paths for upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Core.BaseBroker.Attributes;
using System.Windows.Forms;
using System.IO;

namespace ConcordBroker
{
    #region 訊息串接（Concord）

    /// <summary>
    /// 訊息格式器（Concord）
    /// </summary>
    class MessageBuilder
    {
        /// <summary>
        /// 屬性集合
        /// </summary>
        private Dictionary<string, string> Fields;

        /// <summary>
        /// 最近一次傳遞的訊息
        /// </summary>
        public string LastMessage { get; private set; }

        /// <summary>
        /// [建構式]
        /// </summary>
        public MessageBuilder()
        {
            // Field tag to value; assigning an existing tag overwrites it, so each tag appears at
            // most once in the output.
            Fields = new Dictionary<string, string>();
        }

        /// <summary>
        /// [建構式]，指定初始化訊息
        /// </summary>
        /// <param name="message"></param>
        public MessageBuilder(string message)
            : this()
        {
            // A null or empty message leaves the dictionary empty and LastMessage null.
            SetFields(message);
        }

        /// <summary>
        /// 取得或設定指定屬性內容
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string this[string key]
        {
            get
            {
                string val;
                // A missing tag yields null instead of throwing, so callers can probe fields
                // freely.
                if (Fields.TryGetValue(key, out val)) return val;
                return null;
            }
            set
            {
                // Null or empty keys are silently dropped; this also keeps a null key away from
                // the Dictionary, which would throw, and discards pairs such as "=x".
                if (string.IsNullOrEmpty(key)) return;
                Fields[key] = value;
            }
        }

        /// <summary>
        /// 設定屬性值
        /// </summary>
        /// <param name="message"></param>
        public void SetFields(string message)
        {
            // Empty input returns before LastMessage is touched, so LastMessage keeps the previous
            // message.
            if (string.IsNullOrEmpty(message)) return;
            LastMessage = message;

            int pos;
            string key, val;
            // Empty segments are removed, so "a=1||b=" yields the two items "a=1" and "b=".
            foreach (var item in message.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Items without '=' are skipped. Only the first '=' splits, so "k=a=b" gives key
                // "k" and value "a=b".
                if ((pos = item.IndexOf('=')) == -1) continue;
                key = item.Substring(0, pos);
                // pos moves past the '='. If '=' is the last character, the value is empty: for
                // "b=", pos becomes 2, which is not less than the length 2.
                if ((pos += 1) < item.Length)
                    val = item.Substring(pos);
                else
                    val = string.Empty;
                // Written through the indexer, so a later duplicate key replaces an earlier one,
                // and fields from before this call are kept rather than cleared.
                this[key] = val;
            }
        }
        public void Clear()
        {
            // Only the fields are removed; LastMessage keeps its value.
            Fields.Clear();
        }
        /// <summary>
        /// 將屬性內容轉出。
        /// </summary>
        /// <returns>屬性內容</returns>
        public override string ToString()
        {
            // An empty dictionary yields an empty string.
            var sb = new StringBuilder();
            foreach (var item in Fields)
            {
                // The first pair has no leading pipe and each later pair is prefixed with '|',
                // giving "k1=v1|k2=v2". Values are written as-is, so a value containing '|' would
                // split when parsed back by SetFields.
                if (sb.Length == 0)
                    sb.AppendFormat("{0}={1}", item.Key, item.Value);
                else
                    sb.AppendFormat("|{0}={1}", item.Key, item.Value);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// 交易訊息
    /// </summary>
    class TradeMessage : MessageBuilder
    {
        /// <summary>
        /// 交易類型
        /// </summary>
        protected enum MessageType
        {
            /// <summary>
            /// Chooses which quantity tag RfMessage writes: 38 for New, 20046 for Cancel.
            /// </summary>
            New,
            Cancel,
        }

        /// <summary>
        /// Value that SetMessageTail writes into tag 10000.
        /// </summary>
        private readonly string Src_ = "R";

        /// <summary>
        /// 交易序號
        /// </summary>
        public string WorkID { get; private set; }
        public TradeMessage()
            : base()
        {
            // Takes the first 8 bytes of a fresh GUID as an Int64 and reduces it modulo
            // int.MaxValue. C# % keeps the dividend's sign, so the text can be negative; for
            // example, -5 stays "-5". It is fixed for the instance, so every message built by one
            // instance carries the same ID.
            WorkID = (BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) % int.MaxValue).ToString();
        }

        protected void SetMessageHeader()
        {
            // Tag 60 is the local date as eight digits: year, month, day.
            this["20103"] = WorkID;
            this["60"] = DateTime.Today.ToString("yyyyMMdd");
        }

        /// <summary>
        /// Writes the source flag and the four passed values into tags 10000 and 21001–21004; it
        /// runs last, so these override any earlier writes to the same tags.
        /// </summary>
        protected void SetMessageTail(string sigData, string sigMsg, string cano, string idno)
        {
            this["10000"] = Src_;
            this["21001"] = sigData;
            this["21002"] = sigMsg;
            this["21003"] = cano;
            this["21004"] = idno;
        }
    }

    enum AccountInfo
    {
        Market = 0,
        IdNo = 1,
        Name = 2,
        BrkNo = 3,
        AcNo = 4,
        AeNo = 5,
        FirstTmLogin = 6
    }

    /// <summary>
    /// 期貨交易訊息
    /// </summary>
    class FutMessage : TradeMessage
    {
        /// <summary>
        /// Writes the domestic order body between header and tail; the price goes out as a separate
        /// sign (20004) and a magnitude (44).
        /// </summary>
        private void SetMessageOrder(
            string brokerNo, string accNo,
            string commodityType, string legType,
            string symbolID, string ordCond, string offset,
            string priceType, string bsCode, string qty,
            double pri,
            string aeNo
            )
        {
            this["50"] = brokerNo;
            this["1"] = accNo;
            this["56"] = commodityType;
            this["20003"] = legType;
            this["55"] = symbolID;
            this["59"] = ordCond;
            this["77"] = offset;
            this["40"] = priceType;
            this["54"] = bsCode;
            this["38"] = qty;
            // A market order always sends sign "+" and price "0", whatever pri holds.
            if (priceType == "M")
            {
                this["20004"] = "+";
                this["44"] = "0";
            }
            else
            {
                // The sign is taken before Math.Abs, so a negative price such as a spread keeps
                // its direction in tag 20004.
                this["20004"] = pri < 0 ? "-" : "+";
                // Formats to three decimals and then drops the last digit, leaving two. Because
                // rounding happens at the third place, 12.3456 becomes "12.346" and then "12.34",
                // not "12.35". No format provider is passed, so the current culture's decimal
                // separator is used.
                var tmp = string.Format("{0:0.000}", Math.Abs(pri));
                tmp = tmp.Substring(0, tmp.Length - 1);
                this["44"] = tmp;
            }
            this["20001"] = aeNo;
        }

        public string NewOrder(
                string brokerNo, string accNo,
                string commodityType, string legType,
                string symbolID, string ordCond, string offset,
                string priceType, string bsCode, string qty,
                double pri,
                string aeNo,
                string sigData, string sigMsg, string cano, string idno
            )
        {
            // Order matters: the header, then the body, then the tail, then serialization. Reusing
            // the instance repeats the same WorkID and keeps stale tags such as 41 and 37.
            SetMessageHeader();
            SetMessageOrder(brokerNo, accNo, commodityType, legType, symbolID, ordCond, offset, priceType, bsCode, qty, pri, aeNo);
            SetMessageTail(sigData, sigMsg, cano, idno);
            return ToString();
        }

        public string CancelOrder(
            string origID, string ordNo,
            string brokerNo, string accNo,
            string commodityType, string legType,
            string symbolID, string ordCond, string offset,
            string priceType, string bsCode, string qty,
            double pri,
            string aeNo,
            string sigData, string sigMsg, string cano, string idno
            )
        {
            SetMessageHeader();
            // Cancels add the original ID (41) and the order number (37) before the shared order
            // body is written.
            this["41"] = origID;
            this["37"] = ordNo;
            SetMessageOrder(brokerNo, accNo, commodityType, legType, symbolID, ordCond, offset, priceType, bsCode, qty, pri, aeNo);
            SetMessageTail(sigData, sigMsg, cano, idno);
            return ToString();
        }
    }

    /// <summary>
    /// 國外期貨交易訊息
    /// </summary>
    class RfMessage : TradeMessage
    {
        /// <summary>
        /// Writes the foreign order body for up to two legs, with price and stop price sent both as
        /// decimals and as numerator/denominator pairs.
        /// </summary>
        private void SetMessageOrder(
            MessageType msgType,
            string brokerNo, string accNo, string commodityType,
            string symbExchange, string legType,
            string strBSCode1, string symbMarket1, string symbol1, string deliveryYYYYMM1, double strikePrice1, string symbKind1,
            string strBSCode2, string symbMarket2, string symbol2, string deliveryYYYYMM2, double strikePrice2, string symbKind2,
            string priType, double pri, double priNumerator, int priDenominator,
            double stopPri, double stopPriNumerator, int stopPriDenominator,
            string qty, string dayTrade, string ordCond, string offset
            )
        {
            this["50"] = brokerNo;
            this["1"] = accNo;
            this["20025"] = commodityType;
            this["20026"] = symbExchange;
            this["20003"] = legType;
            this["20012"] = strBSCode1;
            this["20015"] = symbMarket1;
            this["20011"] = symbol1;
            this["20021"] = deliveryYYYYMM1;
            // double.ToString uses the current culture, so the decimal separator depends on the
            // machine's settings.
            this["20044"] = strikePrice1.ToString();
            this["20022"] = symbKind1;
            this["20017"] = strBSCode2;
            this["20020"] = symbMarket2;
            this["20016"] = symbol2;
            this["20023"] = deliveryYYYYMM2;
            this["20045"] = strikePrice2.ToString();
            this["20024"] = symbKind2;
            this["40"] = priType;
            // MKT and STP carry no limit price, so the price, its sign and its fraction pair are
            // all forced to zero or "+".
            if (priType == "MKT" || priType == "STP")
            {
                this["20004"] = "+";
                this["44"] = "0";
                this["20027"] = "0";
                this["20028"] = "0";
            }
            else
            {
                this["20004"] = pri < 0 ? "-" : "+";
                // The magnitude is written here and the sign goes separately in 20004; for
                // example, pri -1.5 gives "-" and "1.5".
                this["44"] = Math.Abs(pri).ToString();
                this["20027"] = priNumerator.ToString();
                this["20028"] = priDenominator.ToString();
            }
            // Only STP and SWL send a stop price. The stop price is written as an absolute value
            // with no separate sign field, and other price types send zeros.
            if (priType == "STP" || priType == "SWL")
            {
                this["99"] = Math.Abs(stopPri).ToString();
                this["20029"] = stopPriNumerator.ToString();
                this["20030"] = stopPriDenominator.ToString();
            }
            else
            {
                this["99"] = "0";
                this["20029"] = "0";
                this["20030"] = "0";
            }
            // The same qty value goes to a different tag depending on the message kind.
            if (msgType == MessageType.New)
                this["38"] = qty;
            else
                this["20046"] = qty;
            this["20032"] = dayTrade;
            this["59"] = ordCond;
            this["77"] = offset;
            // Tag 10000 is also written later by SetMessageTail, whose value wins because the tail
            // runs after this.
            this["10000"] = "R";
        }
        public string NewOrder(
                string brokerNo, string accNo, string commodityType,
                string symbExchange, string legType,
                string strBSCode1, string symbMarket1, string symbol1, string deliveryYYYYMM1, double strikePrice1, string symbKind1,
                string strBSCode2, string symbMarket2, string symbol2, string deliveryYYYYMM2, double strikePrice2, string symbKind2,
                string priType, double pri, double priNumerator, int priDenominator,
                double stopPri, double stopPriNumerator, int stopPriDenominator,
                string qty, string dayTrade, string ordCond, string offset,
                // -------------------
                string aeNo, string sigData, string sigMsg, string cano, string idno
            )
        {
            // Same header, body, tail, serialize sequence as FutMessage.NewOrder.
            SetMessageHeader();
            SetMessageOrder(MessageType.New,
                brokerNo, accNo, commodityType,
                symbExchange, legType,
                strBSCode1, symbMarket1, symbol1, deliveryYYYYMM1, strikePrice1, symbKind1,
                strBSCode2, symbMarket2, symbol2, deliveryYYYYMM2, strikePrice2, symbKind2,
                priType, pri, priNumerator, priDenominator,
                stopPri, stopPriNumerator, stopPriDenominator,
                qty, dayTrade, ordCond, offset
                );
            SetMessageTail(sigData, sigMsg, cano, idno);
            return ToString();
        }

        public string CancelOrder(
            string ordNo,
            string brokerNo, string accNo, string commodityType,
            string symbExchange, string legType,
            string strBSCode1, string symbMarket1, string symbol1, string deliveryYYYYMM1, double strikePrice1, string symbKind1,
            string strBSCode2, string symbMarket2, string symbol2, string deliveryYYYYMM2, double strikePrice2, string symbKind2,
            string priType, double pri, double priNumerator, int priDenominator,
            double stopPri, double stopPriNumerator, int stopPriDenominator,
            string qty, string dayTrade, string ordCond, string offset,
            // -------------
            string aeNo, string sigData, string sigMsg, string cano, string idno)
        {
            SetMessageHeader();
            // Only the order number (37) identifies the order here; unlike the domestic cancel, no
            // tag 41 is written.
            this["37"] = ordNo;
            SetMessageOrder(MessageType.Cancel,
                 brokerNo, accNo, commodityType,
                 symbExchange, legType,
                 strBSCode1, symbMarket1, symbol1, deliveryYYYYMM1, strikePrice1, symbKind1,
                 strBSCode2, symbMarket2, symbol2, deliveryYYYYMM2, strikePrice2, symbKind2,
                 priType, pri, priNumerator, priDenominator,
                 stopPri, stopPriNumerator, stopPriDenominator,
                 qty, dayTrade, ordCond, offset
                );
            SetMessageTail(sigData, sigMsg, cano, idno);
            return ToString();
        }
    }

    #endregion

    /// <summary>
    /// Supplies the log file paths collected for upload, read relative to the application's startup
    /// directory.
    /// </summary>
    public class ConcordLogUploadAttribute : LogUploadAttribute
    {
        public override IEnumerable<string> LogFiles
        {
            get
            {
                var app_root = Application.StartupPath;
                // A set, so the same path is listed only once.
                var log = new HashSet<string>();

                // Concord Client 原本就自己有 Log
                var concord_log = Directory.GetFiles(app_root, "ConcordLog.log", SearchOption.TopDirectoryOnly)
                                             .FirstOrDefault();

                // FirstOrDefault gives null when the file is absent, and File.Exists(null) returns
                // false, so nothing is added in that case.
                if (File.Exists(concord_log))
                    log.Add(concord_log);

                // 我們自己加的 log
                var searchPattern = "Log.log*";
                // Directory.GetFiles throws if the "logs" subfolder does not exist; the pattern
                // matches names starting with "Log.log", such as rotated files.
                var allFile = Directory.GetFiles(Path.Combine(app_root, "logs"), searchPattern, SearchOption.TopDirectoryOnly);
                // The matches are filtered by the base class helper with argument 3 before being
                // added.
                foreach (var item in FindLastDaysFiles(allFile, 3))
                    log.Add(item);

                return log;
            }
        }
    }

    /// <summary>
    /// Translates base order properties into the code strings placed into domestic order messages.
    /// </summary>
    public class ConcordOrder : Core.BaseBroker.Order
    {
        // 訊息交易編號
        public string WorkID;

        public virtual string OrdCond
        {
            // Limit maps to "R"; every other price type maps to "I".
            get { return O_PType == Core.BaseBroker.OrderPType.Limit ? "R" : "I"; }
        }

        public virtual string OffSet
        {
            get
            {
                // Close gives "2" and New gives "1"; any other entry type gives a single space.
                switch (O_EType)
                {
                    case Core.BaseBroker.OrderEType.Close: return "2";
                    case Core.BaseBroker.OrderEType.New: return "1";
                    default: return " ";
                }
            }
        }

        public virtual string LegType
        {
            get
            {
                // A second symbol side marks a combination: futures give "1", or "4" with a second
                // side; options give "2", or "3" with a second side; other categories give an
                // empty string.
                switch (Symbol.Cate)
                {
                    case Core.BaseBroker.CommodityCategory.Future:
                        if (Symbol.Side2 != Core.BaseBroker.BrokerSymbolSide2.Empty) return "4";
                        else return "1";
                    case Core.BaseBroker.CommodityCategory.Option:
                        if (Symbol.Side2 != Core.BaseBroker.BrokerSymbolSide2.Empty) return "3";
                        return "2";
                    default: return string.Empty;
                }
            }
        }

        public virtual string PriceType
        {
            get
            {
                // Anything other than Limit or Market gives an empty string. FutMessage treats
                // only "M" as market, so an empty code takes the priced branch.
                switch (O_PType)
                {
                    case Core.BaseBroker.OrderPType.Limit: return "L";
                    case Core.BaseBroker.OrderPType.Market: return "M";
                    default: return string.Empty;
                }
            }
        }

        public ConcordOrder()
            : base()
        {
            // The symbol's month is formatted as YYYYMMDD for these orders.
            Symbol.SetOMonthFormat(Core.BaseBroker.MonthFormat.YYYYMMDD);
        }

        public ConcordOrder(Core.BaseBroker.AccRec acc, Core.BaseBroker.Symbol symb, double pri, int qty, Core.BaseBroker.OrderPType ptype, Core.BaseBroker.OrderEType etype, Core.BaseBroker.TimeInForce tif, string logtxt)
            : base(acc, symb, pri, qty, ptype, etype, tif, logtxt)
        {
            Symbol.SetOMonthFormat(Core.BaseBroker.MonthFormat.YYYYMMDD);
        }
    }

    /// <summary>
    /// Overrides the code mappings with the values used by foreign futures messages.
    /// </summary>
    public class ConcordFrOrder : ConcordOrder
    {
        public string DayTradeFlag
        {
            get
            {
                // "Y" only for Close; every other entry type, including the Close_Yesterday and
                // Close_Auto variants, gives "N".
                return O_EType == Core.BaseBroker.OrderEType.Close ? "Y" : "N";
            }
        }

        public override string OrdCond
        {
            get
            {
                // Maps the symbol's exchange code to a condition code, with the "_ETS" variants
                // mapped separately from their base exchanges; an unknown exchange gives an empty
                // string.
                switch (Symbol.O_Exchange)
                {
                    case "CME":
                    case "CBT":
                    case "CMX":
                    case "TIM":
                    case "NYM":
                        {
                            return "1";
                        }

                    case "MAT":
                    case "TGE":
                    case "TCE":
                    case "REX":
                    case "OSE":
                    case "HKF":
                    case "LIF":
                        {
                            return "0";
                        }

                    case "OSE_ETS":
                    case "TGE_ETS":
                    case "TCE_ETS":
                    case "HKF_ETS":
                        {
                            return "7";
                        }

                    case "NYB":
                        {
                            return "5";
                        }

                    case "SMX":
                        {
                            return "3";
                        }

                    case "SMX_ETS":
                        {
                            return "6";
                        }

                    default:
                        {
                            return string.Empty;
                        }
                };
            }
        }

        public override string PriceType
        {
            get
            {
                switch (O_PType)
                {
                    case Core.BaseBroker.OrderPType.Limit: return "LMT";
                    case Core.BaseBroker.OrderPType.Market: return "MKT";
                    case Core.BaseBroker.OrderPType.StopLimit: return "SWL";
                    // Any price type other than Limit, Market or StopLimit falls through to "STP",
                    // which RfMessage treats as stop-only with no limit price.
                    default:
                        return "STP";
                }
            }
        }

        public override string OffSet
        {
            get
            {
                // Every close variant gives "Y" and New gives "N". Other types fall back to the
                // base property, which handles only Close and New itself, so they end up as a
                // single space.
                switch (O_EType)
                {
                    case Core.BaseBroker.OrderEType.Close:
                    case Core.BaseBroker.OrderEType.Close_Yesterday:
                    case Core.BaseBroker.OrderEType.Close_Auto:
                        return "Y";
                    case Core.BaseBroker.OrderEType.New:
                        return "N";
                    default:
                        return base.OffSet;
                }
            }
        }

        public override string LegType
        {
            // A fixed value, whatever the symbol category or second side.
            get { return "N"; }
        }

        /// <summary>
        /// The log text defaults to empty, and the month format is set by the ConcordOrder
        /// constructor.
        /// </summary>
        public ConcordFrOrder(Core.BaseBroker.AccRec acc, Core.BaseBroker.Symbol symb, double pri, int qty, Core.BaseBroker.OrderPType ptype, Core.BaseBroker.OrderEType etype, Core.BaseBroker.TimeInForce tif, string log = "")
            : base(acc, symb, pri, qty, ptype, etype, tif, log)
        {
        }
    }

    enum FutMarket
    {
        None,
        Fut,
        FrFut,
    }
}
