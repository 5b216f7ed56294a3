/*
 * Decides whether a signal may run and answers with a random eight-digit code: a success code
 * always contains a digit 1 and a failure code never does. Process first decides, under a lock,
 * whether to download: on the first call, every two hours while healthy, or every 30 seconds after
 * a failure. A download reads the account from the current user's registry, posts it XOR-encrypted
 * and Base64-encoded, and stores a successful reply in the registry. Unless the error limit has
 * been hit, each call then rereads the stored reply, parses it into records keyed by strategy
 * class and checks the signal's date window. _errorCount and _firstErrorTime persist across calls
 * and control both the retry rate and the forced failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Resources;
using System.Net.NetworkInformation;
using System.Management;
using WebUrl45;

namespace NorvaBex
{
	public class AuthChecker : ACydaDorprocessor
	{
		private const string _FENVIVIA_DOMAIN = "www.auth-server.example";
		/// <summary>
		/// XOR key shared by outgoing requests, decoded replies and the stored volume serial
		/// number.
		/// </summary>
		private const string _FENVIVIA_KEY = "YOUR_XOR_KEY";

        /// <summary>
        /// Count of download failures since the last successful reply; GetOEMStrategy resets it to
        /// 0 only on a "success" reply.
        /// </summary>
        private int _errorCount=0;
        /// <summary>
        /// Stamped inside the lock when a download is chosen, before it runs, so callers arriving
        /// in the same window skip downloading.
        /// </summary>
        DateTime _lastDownloadTime;
        private Random _rand = new Random();
        /// <summary>
        /// Digits a FailedCode may use; 1 is left out, so a failure code never contains a 1.
        /// </summary>
        private int[] failedInts = new int[] {0, 2,3,4,5,6,7,8,9 };
        /// <summary>
        /// Guards only the download decision; the download and the registry reads run outside it.
        /// </summary>
        private readonly object _checkLock = new object();


        /// <summary>
        /// Set when _errorCount moves from 0 to 1, and measured against the 30-minute limit in
        /// Process.
        /// </summary>
        DateTime _firstErrorTime;


        protected override string LogChannel
        {
            get { return "AuthChecker"; }
        }

        public AuthChecker()
        {
            WriteLog("AuthChecker建立");
        }


		protected string StrategyUrl
		{ 
			get { return $"https://{_FENVIVIA_DOMAIN}/DRMManager/http/DRMExecute.aspx"; }
		}

		/// <summary>
		/// Stores the account as binary AES ciphertext under HKCU\SOFTWARE plus the vendor's path,
		/// keyed with the full broker key string; CreateSubKey opens or creates that path.
		/// </summary>
		private void SetDataFeedsAccount(string vendor, string account)
		{
			byte[] bAccount = Encoding.UTF8.GetBytes( account );
			String regPath = GetDataFeedRegPath( vendor );
			String brokerKey = GetBrokerKey( vendor );
			var skey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
			var okay = skey.CreateSubKey(regPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
			okay.SetValue("Account", DataFeed_AESEncrypt(bAccount, brokerKey), RegistryValueKind.Binary);
		}

		
		/// <summary>
		/// Returns the decrypted account, using only the text before the first comma of the broker
		/// key as the password. Returns "No Data" when the value is missing or is not binary,
		/// because the "" default cast with as gives null. Returns an empty string when any step
		/// throws, including a failed decryption.
		/// </summary>
		private string GetDataFeedsAccount(string vendor)
		{
			try
			{
				var brokerKey = GetBrokerKey( vendor );
				String brokerName = brokerKey.Split(',')[0];
				var skey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);
				var okay = skey.CreateSubKey(GetDataFeedRegPath( vendor ), RegistryKeyPermissionCheck.ReadWriteSubTree);

				var bAccount = okay.GetValue("Account", "", RegistryValueOptions.None) as byte[];

				if (bAccount == null)
				{
					return "No Data";
				}
				else
				{
					var bDecrypt = DataFeed_AESDecrypt(bAccount, brokerName);
					return Encoding.Default.GetString(bDecrypt, 0, bDecrypt.Length);
				}

			}
			catch (Exception ex)
			{
				WriteLog( "找不到資傳帳號:msg=" + ex.Message);
				return String.Empty;
			}
		}

		/// <summary>
		/// The MD5 of the UTF-8 password gives 16 bytes, which serve as both key and IV for
		/// RijndaelManaged with its default mode and padding; DataFeed_AESEncrypt mirrors this.
		/// </summary>
		private byte[] DataFeed_AESDecrypt(byte[] byte_ciphertext, String _pwd)
		{
			byte[] bPwd = Encoding.UTF8.GetBytes(_pwd);

			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] byteKey = md5.ComputeHash(bPwd);

			RijndaelManaged aesAlg = new RijndaelManaged();
			ICryptoTransform decryptor = aesAlg.CreateDecryptor(byteKey, byteKey);


			return decryptor.TransformFinalBlock(byte_ciphertext, 0, byte_ciphertext.Length);



		}

		private byte[] DataFeed_AESEncrypt(byte[] _secretContent, String _pwd)
		{
			byte[] byte_secret = _secretContent;
			byte[] bPwd = Encoding.UTF8.GetBytes(_pwd);

			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] byteKey = md5.ComputeHash(bPwd);


			RijndaelManaged aesAlg = new RijndaelManaged();
			ICryptoTransform encryptor = aesAlg.CreateEncryptor(byteKey, byteKey);
			return encryptor.TransformFinalBlock(byte_secret, 0, byte_secret.Length);
		}

		/// <summary>
		/// Reverses Encrypt; spaces and "%20" become '+' again, since form or URL handling can turn
		/// the Base64 '+' into a space before the text arrives.
		/// </summary>
		private string Decrypt(string key, string cipherText)
		{
			byte[] _key = Encoding.UTF8.GetBytes(key);
			byte[] _srt = Convert.FromBase64String(cipherText.Replace(" ", "+").Replace("%20" , "+"));
			byte[] _result = PerformXOR(_key, _srt);
			return Encoding.UTF8.GetString(_result);
		}

		private string Encrypt(string key, string plainText)
		{
			byte[] _key = Encoding.UTF8.GetBytes(key);
			byte[] _srt = Encoding.UTF8.GetBytes(plainText);
			byte[] _result = PerformXOR(_key, _srt);
			return Convert.ToBase64String(_result);

		}

		/// <summary>
		/// XORs each byte with the key repeated cyclically, so the same routine encrypts and
		/// decrypts; with a 3-byte key, content byte 4 uses key[1] (4 % 3). A null key or null
		/// content returns content unchanged.
		/// </summary>
		private byte[] PerformXOR(byte[] key, byte[] content)
		{
			List<byte> bytes = new List<byte>();

			if (key != null && content != null)
			{
				for (int i = 0; i < content.Length; i++)
				{
					int index = i % key.Length;

					byte b = (byte)(content[i] ^ key[index]);

					bytes.Add(b);
				}

				byte[] byteResult = bytes.ToArray();

				return byteResult;
			}
			else
			{
				return content;
			}
		}

		/// <summary>
		/// Sends "ctype=TS,regname=&lt;user&gt;" (SA when isSchool), encrypted and prefixed with
		/// "robot1@", as the form field Username. The reply must decode to text starting
		/// "success\t"; the text after that first tab is returned. Any other outcome is logged,
		/// counted in _errorCount and returns an empty string.
		/// </summary>
		public string GetOEMStrategy(string MCUser, bool isSchool = false)
		{
			try
			{

				String rUrl = StrategyUrl;

				String key = _FENVIVIA_KEY;
				string sdata = "ctype=" + ((isSchool) ? "SA" : "TS") + ",regname=" + MCUser;

				sdata = Encrypt(key, sdata);

				// HttpAgent reads this timeout as seconds.
				HttpAgent d = new HttpAgent(rUrl, 100, HttpAgent.EHttpContentType.FormUrlEncodedContent);
				d.WithData("Username", "robot1@" + sdata);

				d.ExecPost();

				if (d.ResponseCode == 200)
				{
					var resBase64 = d.ResponseContent;

					var resPure = Decrypt(key, resBase64);

					if (resPure.StartsWith("success\t"))
					{
						int iA = resPure.IndexOf('\t');
						_errorCount = 0;
						return resPure.Substring(iA+1);
					}
					else
					{
						WriteLog( "查詢策略資料失敗，原因:" + resPure);
					}
				}
				else
				{
					WriteLog( String.Format("查詢策略資料失敗，原因:rspCode={0}", d.ResponseCode));
				}
			}
			catch (Exception ex)
			{
				WriteLog(  "查詢策略資料失敗，原因:" + ex.Message);
			}
			if (_errorCount == 0)
				_firstErrorTime = DateTime.Now;
			_errorCount++;
			return string.Empty;
		}

		/// <summary>
		/// Reads drive C:'s volume serial number through the WMI Win32_LogicalDisk class.
		/// </summary>
		private static string GetVolumeSerialNumber()
		{
			string diskProperty;
			string vlm = "C:";
			string qry = "Win32_LogicalDisk";

			ManagementObject vlmProperty = new ManagementObject(qry + ".DeviceID=\"" + vlm + "\"");
			diskProperty = vlmProperty.GetPropertyValue("VolumeSerialNumber").ToString().Trim();
			return diskProperty;
		}

		/// <summary>
		/// Saves the encrypted volume serial as strategyNumber and the raw reply as
		/// strategyProfile. Nothing is written when the trading-server key does not exist. The
		/// serial lookup sits outside the try, so its exceptions reach Process.
		/// </summary>
		public void SaveStrategyForMC(string vendor, String httpData)
		{

			String key = _FENVIVIA_KEY;
			var serialNumber = GetVolumeSerialNumber();
			var anotherKey = Encrypt(key, serialNumber);
			try
			{

				using (var skey = Registry.CurrentUser.OpenSubKey(GetTradingServerRegPath( vendor ), true))
				{
					if (skey != null)
					{
						skey.SetValue("strategyNumber", anotherKey);
						skey.SetValue("strategyProfile", httpData);
					}

				}
			}
			catch (Exception ex)
			{
				WriteLog( "存入策略失敗，原因:" + ex.Message);

			}
		}

		/// <summary>
		/// Returns the stored strategyProfile; a missing key, or a missing value (whose ToString
		/// throws and is caught), gives an empty string.
		/// </summary>
		private string GetStrategyForMC( string vendor)
		{
			try
			{
				using (var skey = Registry.CurrentUser.OpenSubKey(GetTradingServerRegPath( vendor ), true))
				{
					if (skey != null)
					{
						return skey.GetValue("strategyProfile").ToString();
					}
					else
					{
						WriteLog( "讀取策略失敗，讀不到本機檔案");
						return string.Empty;
					}
				}

			}
			catch
			{
				WriteLog("讀取策略失敗，讀不到本機檔案");
				return string.Empty;
			}
		}

		Dictionary<string, StrategyRecord> _strategies = new Dictionary<string, StrategyRecord>();
		/// <summary>
		/// Rows are tab-separated, and the dictionary is replaced, not merged; invalid rows are
		/// dropped, and a later row with the same class overwrites an earlier one. An empty string
		/// gives one invalid row and an empty dictionary.
		/// </summary>
		private void UpdateStrategies(string rowData)
		{

			var strs = rowData.Split('\t');
			_strategies = new Dictionary<string, StrategyRecord>();
			foreach (var str in strs)
			{
				var record = new StrategyRecord(str);

				if (record.Valid)
				{
					_strategies[record.StrategyClass] = record;
				}
			}
		}

		/// <summary>
		/// One row of six comma-separated name=value fields in fixed order, e.g.
		/// "r=u,id=7,code=X,s=2024/01/01,e=2024/12/31,cls=A"; only the value part of each field is
		/// kept.
		/// </summary>
		class StrategyRecord
		{

			public string RegName { get; set; }
			public String StrategyID { get; set; }
			public String StrategyCode { get; set; }
			public DateTime StartDate { get; set; }
			public DateTime EndDate { get; set; }

			public string StrategyClass { get; set; }

			public bool Valid { get; private set; }

			public String originalString = "";

			public string ErrMsg = string.Empty;


			/// <summary>
			/// A missing field (index out of range) or an unparsable date sets Valid to false and
			/// keeps the message; fields after the sixth are ignored.
			/// </summary>
			public StrategyRecord(String dataStr)
			{
				originalString = dataStr;

				try
				{
					var fields = dataStr.Split(',');
					RegName = new FieldPair(fields[0]).Value;
					StrategyID = new FieldPair(fields[1]).Value;
					StrategyCode = new FieldPair(fields[2]).Value;

					var sDate = new FieldPair(fields[3]).Value;

					// With a null provider the current culture is used, and "/" in the format
					// means that culture's date separator.
					StartDate = DateTime.ParseExact(sDate, "yyyy/MM/dd", null);

					var eDate = new FieldPair(fields[4]).Value;

					EndDate = DateTime.ParseExact(eDate, "yyyy/MM/dd", null);


					StrategyClass = new FieldPair(fields[5]).Value;

					Valid = true;
				}
				catch (Exception ex)
				{
					ErrMsg = ex.Message;

					Valid = false;
				}


			}

			/// <summary>
			/// Text without '=' becomes the Name with an empty Value; text with two or more '='
			/// leaves both parts empty, so "a=b=c" yields no value.
			/// </summary>
			struct FieldPair
			{
				public String Name;
				public String Value;

				public FieldPair(String dataStr)
				{
					var result = dataStr.Split('=');

					if (result.Length == 2)
					{
						Name = result[0];
						Value = result[1];
					}
					else if (result.Length == 1)
					{
						Name = result[0];
						Value = string.Empty;
					}
					else
					{
						Name = string.Empty;
						Value = string.Empty;
					}
				}

			}
		}




		/// <summary>
		/// Multiplies by 10 pow times; pow of 0 or less gives 1, and the callers pass at most 7.
		/// </summary>
		public int PowerOf10(int pow)
		{
			int result = 1;

			for (int i = 0; i < pow; i++)
			{
				result *= 10;
			}

			return result;
		}

		/// <summary>
		/// Digit i is weighted by 10^i; the top digit is drawn from 1–9, so the code always has
		/// eight digits. One random position is then forced to 1. Digits [3,0,5,7,2,9,4,8] with
		/// position 2 forced give 84927103.
		/// </summary>
		public int SuccessCode
		{
			get
			{
				int resultInt = 0;
				int[] successInts = new int[8];

				int successPos = _rand.Next(0, 8);

				for (int i = 0; i < 8; i++)
				{
					var randInt = _rand.Next( (i == 7? 1: 0), 10);
					successInts[i] = randInt;
				}

				successInts[successPos] = 1;

				for (int i = 0; i < 8; i++)
				{
					resultInt += successInts[i] * PowerOf10(i);
				}
				return resultInt;
			}
		}

		/// <summary>
		/// The top digit takes failedInts indexes 1–8 (values 2–9), so the code also has eight
		/// digits and never contains a 1.
		/// </summary>
		public int FailedCode
		{
			get
			{
				int resultInt = 0;
				int[] failedInts8 = new int[8];

				for (int i = 0; i < 8; i++)
				{

					var randInt = failedInts[_rand.Next((i == 7 ? 1 : 0), failedInts.Length)];
					failedInts8[i] = randInt;
				}

				for (int i = 0; i < 8; i++)
				{
					resultInt += failedInts8[i] * PowerOf10(i);
				}
				return resultInt;
			}
		}


		/// <summary>
		/// Looks the signal up as a StrategyClass, and succeeds only when the local time lies
		/// strictly between StartDate and EndDate.
		/// </summary>
		private int ReturnCodeBySignal(string signal)
		{
			if (!_strategies.ContainsKey(signal))
			{
				WriteLog( "驗證策略["+ signal + "]失敗:沒有這個策略");

				return FailedCode;
			}

			var sRec = _strategies[signal];

			if ((DateTime.Now > sRec.StartDate) && (DateTime.Now < sRec.EndDate))
			{
				return SuccessCode;
			}


				WriteLog( "驗證策略[" + signal + "]失敗:這個策略不在有效期內");
			return FailedCode;
		}


		private bool _firstEnter = true;

		public override int Process(string vendor, string signal)
		{
			bool isDownload;

            lock (_checkLock)
            {
                // After a failure at 10:00:00 the next download may start at 10:00:30; while
                // healthy, the gap is two hours.
                if (_firstEnter || (_errorCount == 0 && ((DateTime.Now - _lastDownloadTime).TotalHours >= 2))
                    || (_errorCount >= 1 && (DateTime.Now - _lastDownloadTime).TotalSeconds >= 30))
                {
                    isDownload = true;
                }
                else
                {
                    isDownload = false;
                }
                _firstEnter = false;
                if (isDownload)
                    _lastDownloadTime = DateTime.Now;
            }


            if ( isDownload)
            {

                WriteLog( "站台策略資料下載:vendor=" + vendor + ",signal=" + signal);
                var account = GetDataFeedsAccount( vendor );

                var strategies = GetOEMStrategy( account );
				// Only a successful download overwrites the stored profile, so a failed fetch
				// leaves the previous profile in use.
				if (_errorCount == 0)
					SaveStrategyForMC(vendor, strategies );
            }

			if (_errorCount >= 1)
			{
				// With 30-second retries, 60 failures take about 30 minutes; whichever limit comes
				// first forces failure until a download succeeds.
				if (_errorCount >= 60 || ((DateTime.Now - _firstErrorTime).TotalMinutes > 30))
				{
					WriteLog("已達下載失敗60次或超過30分鐘，驗證失敗");
					return FailedCode;
				}
			}

			// Rereads and reparses the registry on every call, even when no download ran.
			var strategies2 = GetStrategyForMC( vendor);


			UpdateStrategies(strategies2);

			return ReturnCodeBySignal( signal);
		}


		/// <summary>
		/// Logs when the runtime finalizes the instance.
		/// </summary>
		~AuthChecker()
		{
			WriteLog("被Multicharts解構");
		}



	}
}
