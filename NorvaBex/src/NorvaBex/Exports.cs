/*
 * Exposes one entry point that takes two ANSI string pointers and routes each call by the vendor's
 * first four characters: "#KWS", "#KSM", or anything else, which goes to AuthChecker. It returns
 * that processor's integer code. The three processors are static, so their state lasts across
 * calls.
 */
using System;
using System.Runtime.InteropServices;


namespace NorvaBex
{
    public class Exports
    {
        static AuthChecker AuthChecker { get; set; } = new AuthChecker();
        static FenviviaSignal FenviviaSignal { get; set; } = new FenviviaSignal();
        static StrategyDataBaseSender StrategyDataBaseSender { get; set; } = new StrategyDataBaseSender();
        public static int SignalAuth(IntPtr vendor, IntPtr signal)
        {
            var strVendor = Marshal.PtrToStringAnsi(vendor);
            var strSignal = Marshal.PtrToStringAnsi(signal);


            ACydaDorprocessor processor;
            // Prefixes are matched case-sensitively, and vendors shorter than four characters go
            // to AuthChecker.
            if (strVendor.Length >= 4 && strVendor.Substring(0, 4) == "#KWS")
                processor = FenviviaSignal;
            else if (strVendor.Length >= 4 && strVendor.Substring(0, 4) == "#KSM")
                processor = StrategyDataBaseSender;
            else
                processor = AuthChecker;
            return processor.Process(strVendor, strSignal);
        }
    }
}
