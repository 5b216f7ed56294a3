/*
 * Wraps a COM object created through CoCreateInstance and exposes its Flag property, its PushData
 * call and its OnDataTriggered event. One of the Start overloads must succeed first, because every
 * other member reaches the object through _instance. Dispose only detaches the event handler, and
 * only when the object exists.
 */
using System;
using KagicCOM;

namespace KagicLib
{
    /// <summary>
    /// Kagic
    /// </summary>
    public class Kagic : IDisposable
    {
        /// <summary>
        /// The event is attached and detached through this dynamic reference. It stays null until a
        /// Start call succeeds, which is what Initialized reports.
        /// </summary>
        private dynamic _instance;
        public bool Initialized { get { return _instance != null; } }

        private IKagicCOM _kagic { get { return (IKagicCOM)_instance; } }

        private OnDataTriggeredHandler _onDataTriggered;
        public OnDataTriggeredHandler OnDataTriggered
        {
            get { return _onDataTriggered; }
            // Each assignment first detaches any previous handler and then attaches the new one,
            // between the SetRegedEventLocal and SetRegedEventGlobal calls. Assigning null only
            // detaches.
            set
            {
                _kagic.SetRegedEventLocal();
                if (_onDataTriggered != null)
                    _instance.OnDataTriggered -= _onDataTriggered;
                _onDataTriggered = value;
                if (_onDataTriggered != null)
                    _instance.OnDataTriggered += _onDataTriggered;

                _kagic.SetRegedEventGlobal();
            }
        }

        public string Flag
        {
            get { return _kagic.Flag; }
            set { _kagic.Flag = value; }
        }

        public void PushData(string header, string value)
        {
            _kagic.PushData(header, value);
        }


        public void Start()
        {
            object o;
            var hResult = COMSupport.Ole32.CoCreateInstance(Kagic_GUIDs.Constants.KagicCom_Guid, IntPtr.Zero, 4u, typeof(IKagicCOM).GUID, out o);

            // This overload throws on a negative HRESULT and leaves _instance unchanged. The out
            // overload returns the code instead.
            if (hResult < 0)
            {
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hResult);
            }

            _instance = (IKagicCOM)o;
        }


        public void Start(out int hResult)
        {
            object o;
            hResult = COMSupport.Ole32.CoCreateInstance(Kagic_GUIDs.Constants.KagicCom_Guid, IntPtr.Zero, 4u, typeof(IKagicCOM).GUID, out o);

            if (hResult < 0)
            {
                return;
            }

            _instance = (IKagicCOM)o;
        }

        public void Dispose()
        {
            if (Initialized)
                OnDataTriggered = null;
        }
    }
}
