/*
 * Writes one row of strategy performance values to a MySQL database per call by running the
 * update_PerfReport stored procedure. Process parses the connection settings from the header and
 * the values and date from the underscore-separated value. It then gets or opens a cached
 * connection keyed by those settings and calls WriteDB. Connections are reused across calls; one
 * that fails to open is disposed and dropped from the cache. Errors are logged, and Process
 * returns 0 either way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.Data;

namespace NorvaBex
{
    public class StrategyDataBaseSender : ACydaDorprocessor
    {
        private const string STOREDPROCEDURE_NAME = "update_PerfReport";

        /// <summary>
        /// Key for the connection cache. Equality and hash use only ConnectionString, so settings
        /// with the same server, user, password and database share one connection.
        /// </summary>
        private struct DBConnectionSetting
        {
            public string ConnectionString;
            public string LogString;
            public DBConnectionSetting(string ip, string user, string pwd, string database)
            {
                ConnectionString = string.Format("server={0};port=3306;user id={1};password={2};database={3};charset=utf8;", ip, user, pwd, database);
                // Same text as ConnectionString minus the password, so it can be logged.
                LogString = string.Format("server={0};port=3306;user id={1};database={2};charset=utf8;", ip, user, database);
            }
            public override int GetHashCode()
            {
                return ConnectionString.GetHashCode();
            }
            public override bool Equals(object obj)
            {
                // Any object that is not a boxed DBConnectionSetting becomes null here and
                // compares unequal.
                DBConnectionSetting? setting = obj as DBConnectionSetting?;
                if (null == setting)
                    return false;

                return this.ConnectionString == setting.Value.ConnectionString;
            }
        }

        protected override string LogChannel
        {
            get
            {
                return "StrategyDataBaseSender";
            }
        }

        private object _pushDataLocker = new object();

        /// <summary>
        /// GetSqlConnection is called from Process inside _pushDataLocker, so its check-then-add on
        /// this cache never runs twice at once for the same instance.
        /// </summary>
        private ThreadSafeDictionary<DBConnectionSetting, MySqlConnection> _sqlConnections = new ThreadSafeDictionary<DBConnectionSetting, MySqlConnection>();

        private void WriteDB(MySqlConnection sqlConnection,
            string _StrategyID,
            string _NP,
            string _RR,
            string _MDD,
            string _MD,
            string _PL,
            string _PF,
            string _TT,
            string _WR,
            string _AP,
            string _AR,
            string _TP,
            string _ED,
            string _DataDate)
        {
            using (MySqlCommand schCommand = new MySqlCommand(STOREDPROCEDURE_NAME, sqlConnection))
            {
                schCommand.CommandType = CommandType.StoredProcedure;

                schCommand.Parameters.AddWithValue("_StrategyID", _StrategyID);
                schCommand.Parameters.AddWithValue("_NP", _NP);
                schCommand.Parameters.AddWithValue("_RR", _RR);
                schCommand.Parameters.AddWithValue("_MDD", _MDD);
                schCommand.Parameters.AddWithValue("_MD", _MD);
                schCommand.Parameters.AddWithValue("_PL", _PL);
                schCommand.Parameters.AddWithValue("_PF", _PF);
                schCommand.Parameters.AddWithValue("_TT", _TT);
                schCommand.Parameters.AddWithValue("_WR", _WR);
                schCommand.Parameters.AddWithValue("_AP", _AP);
                schCommand.Parameters.AddWithValue("_AR", _AR);
                schCommand.Parameters.AddWithValue("_TP", _TP);
                schCommand.Parameters.AddWithValue("_ED", _ED);
                schCommand.Parameters.AddWithValue("_DataDate", _DataDate);

                // ExecuteReader runs the procedure. The reader is disposed at once without reading
                // any results.
                using (schCommand.ExecuteReader())
                {
                }
            }
        }

        private string GetParametersString(MySqlCommand command)
        {
            // Builds "name=value, " for each parameter and keeps the trailing separator.
            if (command.Parameters.Count == 0)
                return string.Empty;

            StringBuilder sb = new StringBuilder();

            foreach (MySqlParameter p in command.Parameters)
                sb.Append(string.Format("{0}={1}, ", p.ParameterName, p.Value));

            return sb.ToString();
        }

        private DateTime ConvertFromCustomFormat(int customDate)
        {
            // 提取年份、月份和日期
            int year = customDate / 10000;
            // 1240315 splits into 124, 3 and 15, giving year 2024, month 3, day 15. An
            // out-of-range month or day, such as 0, makes the DateTime constructor throw.
            int month = (customDate % 10000) / 100;
            int day = customDate % 100;

            // 1900年的偏移量是由MQL4自定義的，不需在作計算
            year += 1900;

            // 创建 DateTime
            return new DateTime(year, month, day);
        }

        private MySqlConnection GetSqlConnection(DBConnectionSetting dBConnectionSetting)
        {
            MySqlConnection sqlConnection = null;
            try
            {
                WriteLog("DB_Init:" + dBConnectionSetting.LogString);
                if (!_sqlConnections.ContainsKey(dBConnectionSetting))
                    _sqlConnections.Add(dBConnectionSetting, new MySqlConnection(dBConnectionSetting.ConnectionString));

                sqlConnection = _sqlConnections[dBConnectionSetting];

                // A broken connection is closed first so that the Closed check below reopens it.
                // Any state other than Open after that throws into the catch.
                if (sqlConnection.State == ConnectionState.Broken)
                    sqlConnection.Close();
                if (sqlConnection.State == ConnectionState.Closed)
                    sqlConnection.Open();
                if (sqlConnection.State != ConnectionState.Open)
                    throw new Exception("嘗試重新連接DB但是仍然失敗");
            }
            catch (Exception ex)
            {
                WriteLog("連結資料庫失敗，原因:" + ex.Message);
                // On any failure the cached connection is disposed and removed, so the next call
                // builds a fresh one. The null return is turned into an exception by Process.
                if (_sqlConnections.ContainsKey(dBConnectionSetting))
                {
                    _sqlConnections[dBConnectionSetting].Dispose();
                    _sqlConnections.Remove(dBConnectionSetting);
                }
                sqlConnection = null;
            }

            return sqlConnection;
        }

        public override int Process(string header, string value)
        {
            lock (_pushDataLocker)
            {
                try
                {
                    char split = (char)0x1F;
                    // The value must split on '_' into at least 13 fields. Fields 0 to 11 go to
                    // the procedure unchanged and in order, and field 12 is the packed date
                    // integer.
                    string[] datas = value.Split('_');
                    // The first 5 characters of the header are skipped. The rest, split on 0x1F,
                    // gives server, user, password and database at indexes 0 to 3 and the strategy
                    // ID at index 4.
                    string[] settingDatas = header.Substring(5, header.Length - 5).Split(split);
                    DBConnectionSetting dBConnectionSetting = new DBConnectionSetting(settingDatas[0], settingDatas[1], settingDatas[2], settingDatas[3]);
                    MySqlConnection sqlConnection = GetSqlConnection(dBConnectionSetting);

                    if (sqlConnection == null)
                        throw new Exception("沒有可供使用的DB連線實體");
                    DateTime dbTime = ConvertFromCustomFormat(int.Parse(datas[12]));
                    // The procedure receives the date as text, so 1240315 arrives as "20240315".
                    String dateString = dbTime.ToString("yyyyMMdd"); // 轉成yyyyMMdd格式

                    WriteDB(sqlConnection, settingDatas[4]
                        , datas[0], datas[1], datas[2], datas[3], datas[4]
                        , datas[5], datas[6], datas[7], datas[8], datas[9]
                        , datas[10], datas[11], dateString);
                }
                catch (Exception ex)
                {
                    WriteLog("寫入DB發生錯誤 Msg = " + ex.Message + "|StackTrace = " + ex.StackTrace);
                }
            }

            return 0;
        }
    }
}
