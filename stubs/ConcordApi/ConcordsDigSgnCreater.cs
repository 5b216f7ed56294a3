/*
 * 替身（stub）：券商簽章元件 ConcordsDigSgnCreater 的簡化版，取代無法取得的簽章 SDK。
 * 憑證由 ConcordApiSim.cfg 的 cert= 列提供；簽章為 SHA256(憑證序號|身分證號|明文) 的 Base64。
 * 沒有憑證的身分證號載入失敗，未載入憑證就簽章會丟出例外。
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ConcordsDigSgn
{
    public class ConcordsDigSgnCreater
    {
        public string ClearText { get; private set; }
        public string CertNo { get; private set; }
        public string IDNO { get; private set; }

        public bool LoadCert(string caName, string idNo, out string err)
        {
            err = null;
            string certNo = Concord.API.Future.Client.SimConfig.Load().CertOf(idNo);
            if (string.IsNullOrEmpty(certNo))
            {
                err = string.Format("{0} 查無 {1} 的憑證", caName, idNo);
                return false;
            }
            CertNo = certNo;
            IDNO = idNo;
            return true;
        }

        public string Sign(string clearText)
        {
            if (string.IsNullOrEmpty(CertNo))
                throw new InvalidOperationException("未載入憑證");
            ClearText = clearText;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(CertNo + "|" + IDNO + "|" + clearText)));
        }
    }
}
