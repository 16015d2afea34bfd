/*
 * Gives handlers a raw byte block of the notification. GetData reads it from the native context on
 * demand, SetData replaces it, and Update writes a replacement back before the base class runs.
 */
using System;

namespace MivaVia.Web
{
    public class RawDataEvent : ContextEvent
    {
        #region Private fields

            private byte[] _data;
            private int _length;
            private bool _setted;

        #endregion

        #region Constructors

            internal RawDataEvent(NativeContext nativeContext, int rawLength) : base(nativeContext)
            {
                _length = rawLength;
            }

        #endregion

        #region Public methods

            public byte[] GetData()
            {
                // Reads exactly the length given at construction, and only once; after SetData the
                // replacement is returned instead.
                if (!_setted && _data == null)
                {
                    _data = new byte[_length];
                    NativeMethods.ReadRaw(NativeContext, _data);
                }

                return _data;
            }

            public void SetData(byte[] data)
            {
                if (data == null)
                {
                    throw new ArgumentNullException("data", "The data cannot be null");
                }

                _setted = true;
                _data = data;
            }

        #endregion

        #region Internal methods

            internal override FilterStatus Update()
            {
                // Unchanged data is never written back, even if GetData was called.
                if (_setted)
                {
                    NativeMethods.WriteRaw(NativeContext, _data);
                }

                return base.Update();
            }
        #endregion
    }
}
