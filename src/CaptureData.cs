/*
 * A read-only record of one capture event. Its fields are internal, so only code in this assembly
 * sets them, and callers read them through getter-only properties. A field that is never set keeps
 * its default, such as a null bitmap.
 */
using System.Drawing;

namespace MorFin_Auth
{
    public class CaptureData
    {
        internal Bitmap _AutoCaptureBitmap;
        public Bitmap AutoCaptureBitmap
        {
            get { return _AutoCaptureBitmap; }
        }

        internal int _ErrorCode;
        public int ErrorCode
        {
            get { return _ErrorCode; }
        }

        internal int _Quality;
        public int Quality
        {
            get { return _Quality; }
        }


        internal int _Nfiq;
        public int Nfiq
        {
            get { return _Nfiq; }
        }

        internal FINGER_POSITION _FingerPosition;
        public FINGER_POSITION FingerPosition
        {
            get { return _FingerPosition; }
        }

    }
}
