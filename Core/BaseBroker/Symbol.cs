/*
 * Parses a symbol code into ID, month, strike and call/put when constructed. It then builds the
 * codes used when ordering: the month is written in the format chosen per instance, and options
 * get strike and C/P appended. The second-leg fields are never filled by the constructor and are
 * set only through their properties.
 */
using System.Globalization;

namespace Core.BaseBroker
{
    /// <summary>
    /// 商品。代碼格式為 "代號.年月"，選擇權加上 " 履約價 C/P"，例如 TXF.202612、TXO.202612 18000 C
    /// </summary>
    public class Symbol
    {
        /// <summary>
        /// Per instance; defaults to YYYYMM until SetOMonthFormat changes it.
        /// </summary>
        MonthFormat _oMonthFormat = MonthFormat.YYYYMM;

        public string SymbolCode { get; }
        public string SymbolName { get; }
        public MarketType Market { get; set; }
        public CommodityCategory Cate { get; set; }
        public string SymbolID { get; set; }
        public int YYYYMM { get; set; }
        public double OptStrikPrice { get; set; }
        public OptionType OptType { get; set; }
        public string M_Exchange { get; set; }

        public BrokerSymbolSide2 Side2 { get; set; }
        public CommodityCategory Cate2 { get; set; }
        public string SymbolID2 { get; set; }
        public int YYYYMM2 { get; set; }
        public double OptStrikPrice2 { get; set; }
        public OptionType OptType2 { get; set; }
        public string O_Code2 { get; set; }

        public Symbol(string code, string name, MarketType market, CommodityCategory cate)
        {
            SymbolCode = code ?? string.Empty;
            SymbolName = name;
            Market = market;
            Cate = cate;

            // For "TXO.202612 18000 C", the parts are the ID with month, the strike and "C":
            // SymbolID is TXO, YYYYMM is 202612, the strike is 18000 and the type is Call.
            string[] parts = SymbolCode.Split(' ');
            int dot = parts[0].IndexOf('.');
            SymbolID = dot < 0 ? parts[0] : parts[0].Substring(0, dot);
            // With no dot, or text after the dot that is not a number, YYYYMM stays 0.
            if (dot >= 0 && int.TryParse(parts[0].Substring(dot + 1), out int ym))
                YYYYMM = ym;
            // Needs at least three space-separated parts with a numeric second part, parsed in
            // invariant culture. A type other than "C" or "P" gives None.
            if (parts.Length >= 3 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double strike))
            {
                OptStrikPrice = strike;
                OptType = parts[2] == "C" ? OptionType.Call : parts[2] == "P" ? OptionType.Put : OptionType.None;
                // Overrides the category passed to the constructor, so a parsed option is always
                // an Option.
                Cate = CommodityCategory.Option;
            }
        }

        public bool IsOption => Cate == CommodityCategory.Option;

        /// <summary>
        /// 下單用交易所代碼
        /// </summary>
        public string O_Exchange => M_Exchange;

        /// <summary>
        /// 下單用商品代碼（代號 + 月份）
        /// </summary>
        public string O_Code => SymbolID + (_oMonthFormat == MonthFormat.YYYYMMDD && YYYYMM < 1000000 ? YYYYMM * 100 : YYYYMM);

        /// <summary>
        /// 下單用完整商品代碼，選擇權加上買賣權與履約價，例如 TXO2026120018000C
        /// </summary>
        public string O_SymbolCode => O_Code + (IsOption ? OptStrikPrice.ToString(CultureInfo.InvariantCulture) + (OptType == OptionType.Put ? "P" : "C") : "");

        /// <summary>
        /// With YYYYMMDD, O_Code multiplies a month value below 1000000 by 100: 123456 becomes
        /// 12345600, and larger values stay as they are. In O_SymbolCode, any option type except
        /// Put is written as "C".
        /// </summary>
        public void SetOMonthFormat(MonthFormat format)
        {
            _oMonthFormat = format;
        }

        public override string ToString()
        {
            return SymbolCode;
        }
    }
}
