/*
 * Forwards each header/value pair to the Kagic COM wrapper after appending the account info and
 * order group looked up in MCProcessGlobalStrategySymbolAccount. Process returns 0 whether it
 * pushed, failed to start, or threw.
 */
using KagicLib;
using System;

namespace NorvaBex
{
    public class FenviviaSignal : ACydaDorprocessor
    {
        protected override string LogChannel
        {
            get
            {
                return "FenviviaSignal";
            }
        }

        private readonly object _pushDataLocker = new object();

        /// <summary>
        /// Static, so all FenviviaSignal instances share one wrapper, while each instance has its
        /// own _pushDataLocker.
        /// </summary>
        private static Kagic _kagic = null;

        public override int Process(string header, string value)
        {
            lock (_pushDataLocker)
            {
                try
                {
                    if (_kagic == null)
                        _kagic = new Kagic();

                    if (!_kagic.Initialized)
                    {
                        int hResult = 0;
                        _kagic.Start(out hResult);
                        if (hResult < 0)
                        {
                            WriteLog("Kagic啟動失敗");
                            return 0;
                        }
                    }

                    char split = (char)0x1F;

                    // The header needs at least three fields separated by character 0x1F. Fields 1
                    // and 2, joined by "_", form the lookup key; fields "x", "S1" and "X" give
                    // "S1_X".
                    string[] datas = header.Split(split);
                    value += "&AccountInfo=" + MCProcessGlobalData.MCProcessGlobalStrategySymbolAccount.LoadAccountInfoData(datas[1] + "_" + datas[2]);
                    value += "&OrderGroup=" + MCProcessGlobalData.MCProcessGlobalStrategySymbolAccount.LoadOrderGroupData(datas[1] + "_" + datas[2]);

                    _kagic.PushData(header, value);
                }
                catch (Exception ex)
                {
                    WriteLog("Kagic操作失敗.. 原因:" + ex.Message + "|" + ex.StackTrace);
                    // Dropping the reference makes the next call create and start a new wrapper.
                    _kagic = null;
                }
            }

            return 0;
        }
    }
}
