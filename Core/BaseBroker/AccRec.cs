/*
 * Keeps a single shared AccRec for each account key in a static dictionary. The record is created
 * on the first request and the same object is returned after that. GenerateAccKey builds the key,
 * and FetchAccRec splits it back into branch and account numbers. A record can sign orders only
 * after LoadDigSgnCreater succeeds.
 */
using System;
using System.Collections.Generic;

namespace Core.BaseBroker
{
    /// <summary>
    /// 交易帳號。同一帳號鍵值只有一份記錄（FetchAccRec）
    /// </summary>
    public class AccRec
    {
        /// <summary>
        /// Process-wide and shared across threads; FetchAccRec locks on this dictionary for both
        /// the lookup and the insert.
        /// </summary>
        static readonly Dictionary<string, AccRec> _allAccRecs = new Dictionary<string, AccRec>();

        public string AccKey { get; private set; }
        public string BranchNo { get; private set; }
        public string AccNo { get; private set; }
        public string ID { get; set; }
        public string AccName { get; set; }
        public AccMarket AccMarket { get; set; }

        /// <summary>
        /// 券商的簽章元件，由 LoadDigSgnCreater 載入憑證後設定
        /// </summary>
        public dynamic DigSgnCreater { get; private set; }

        public static string GenerateAccKey(string branchNo, string accNo, string subAccNo)
        {
            // For example, "01", "123" and null give "01-123", while sub-account "7" gives
            // "01-123-7".
            return string.IsNullOrEmpty(subAccNo) ? branchNo + "-" + accNo : branchNo + "-" + accNo + "-" + subAccNo;
        }

        public static AccRec FetchAccRec(string accKey)
        {
            lock (_allAccRecs)
            {
                if (!_allAccRecs.TryGetValue(accKey, out AccRec acc))
                {
                    // A key of "01-123-7" yields BranchNo "01" and AccNo "123" and drops the
                    // sub-account part; a key with no dash leaves AccNo empty.
                    string[] keys = accKey.Split('-');
                    acc = new AccRec { AccKey = accKey, BranchNo = keys[0], AccNo = keys.Length > 1 ? keys[1] : string.Empty };
                    _allAccRecs.Add(accKey, acc);
                }
                return acc;
            }
        }

        /// <summary>
        /// 以券商的簽章元件載入此帳號（身分證號 idNo）在憑證中心 caName 的憑證，成功才可下單
        /// </summary>
        public bool LoadDigSgnCreater(object signer, string caName, string idNo, out string err)
        {
            err = null;
            try
            {
                // LoadCert is bound at run time, so a signer that lacks it ends in the catch. On a
                // false result, err keeps the signer's own message and DigSgnCreater stays as it
                // was.
                if (!((dynamic)signer).LoadCert(caName, idNo, out err))
                    return false;
            }
            catch (Exception ex)
            {
                err = string.Format("[{0}] 憑證載入失敗: {1}", AccKey, ex.Message);
                return false;
            }
            DigSgnCreater = signer;
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", AccKey, AccName, AccMarket);
        }
    }

    /// <summary>
    /// The ref parameter lets callers swap their record for the list's instance with the same key;
    /// matching is by AccKey string, and the first hit wins.
    /// </summary>
    public class AccRecs : List<AccRec>
    {
        /// <summary>
        /// 清單中已有同鍵值帳號時，以清單中的記錄取代 acc 並傳回 true
        /// </summary>
        public bool GetAccRec(ref AccRec acc)
        {
            string key = acc.AccKey;
            AccRec found = Find(a => a.AccKey == key);
            if (found == null)
                return false;
            acc = found;
            return true;
        }
    }
}
