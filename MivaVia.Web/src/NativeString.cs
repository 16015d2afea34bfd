/*
 * Lazy buffer for a string that native code fills. The first read of Data calls the getter, which
 * must pass Builder, sized to the native length, to native code; the text is then cached. Once
 * Data is assigned, the getter is never called, and Setted tells the owner to write the value
 * back.
 */
using System.Text;

namespace MivaVia.Web
{
    internal class NativeString
    {
        #region Private fields

            private StringBuilder _builder;
            private int _nativeLength;
            private string _data;
            private bool _setted;
            private bool _getted;
            private NativeGetter _getter;
                    
        #endregion

        #region Constructors

            internal NativeString(int nativeLength, NativeGetter getter)
            {
                _nativeLength = nativeLength;
                _getter = getter;
            }

        #endregion

        #region Internal propertiess

            internal int NativeLength
            {
                get
                {
                    return _nativeLength;
                }
            }

            internal StringBuilder Builder
            {
                get
                { 
                    // After an assignment with no earlier Builder access, this returns null.
                    if (!_setted && _builder == null)
                    {
                        _builder = new StringBuilder(_nativeLength);
                    }

                    return _builder;
                }
            }

            internal string Data
            {
                get
                {
                    if (!_setted && !_getted)
                    {
                        // The getter must have used Builder before this point; otherwise _builder
                        // is still null and ToString throws.
                        _getter.Invoke();
                        _data = _builder.ToString();
                        _getted = true;
                    }

                    return _data;
                }
                set
                {
                    _setted = true;
                    _data = value;
                }
            }

            internal bool Setted
            {
                get
                {
                    return _setted;
                }
            }

        #endregion
    }
}
