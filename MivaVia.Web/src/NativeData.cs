/*
 * Wraps a value supplied by the native side and remembers whether code has replaced it, so callers
 * can tell an assigned value from the original.
 */
namespace MivaVia.Web
{
    internal class NativeData<T>
    {
        #region Private fields

            private T _data;
            private bool _setted;
            
        #endregion

        #region Constructors

            internal NativeData(T data)
            {
                _data = data;
            }

        #endregion

        #region Internal propertiess

            internal T Data
            {
                get
                {
                    return _data;
                }
                set
                {
                    // Any assignment counts as a change, even one that repeats the original value.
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
