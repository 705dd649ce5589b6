/*
 * Reads typed values in sequence from a byte array, with a cursor that each successful read
 * advances. Integer reads first pad the cursor to a multiple of 4 and double reads to a multiple
 * of 8, and strings end at a zero byte. Each method returns false and a default value when the
 * bytes run out, so callers check every result in order. Init resets the cursor and can reload the
 * object with new data.
 */
using System;
using System.Text;

namespace RALVITEC
{
    public class RALVITECMessageBlockRead
    {
        protected byte[] abData;
        protected int iLength;
        protected int iOffset;

        public RALVITECMessageBlockRead(byte[] _abData = null)
        {
            Init(_abData);
        }

        public void Init(byte[] _abData)
        {
            abData = _abData;

            // A null array counts as empty, so every read then fails.
            if (abData != null ) iLength = abData.Length; 
            else iLength = 0;

            iOffset = 0;
        }

        /// <summary>
        /// Moves the cursor up to the next multiple of iAlignment. For example, offset 5 with
        /// alignment 4 gives padding 3 and offset 8, and this fails if 8 is past the length.
        /// Alignment 1 never moves the cursor.
        /// </summary>
        private bool Align(int iAlignment)
        {
            if (iOffset % iAlignment != 0)
            {
                int iOffsetInc = iAlignment - iOffset % iAlignment;
                if (iOffset + iOffsetInc <= iLength)
                {
                    iOffset += iOffsetInc;
                    return true;
                }
                return false;
            }
            return true;
        }

        public bool BooleanGet(out bool oValue)
        {
            if (Align(1) && (iOffset + 1 <= iLength))
            {
                oValue = BitConverter.ToBoolean(abData, iOffset);
                iOffset += 1;
                return true;
            }
            oValue = false;
            return false;
        }

        public bool ByteGet(out byte ucValue)
        {
            if (Align(1) && (iOffset + 1 <= iLength))
            {
                ucValue = abData[iOffset];
                iOffset += 1;
                return true;
            }
            ucValue = 0;
            return false;
        }


        public bool IntegerGet(out int iValue)
        {
            // Padding done by Align is kept even when the four value bytes are then missing: with
            // length 9 and offset 5, the read fails and the cursor stays at 8.
            if (Align(4) && (iOffset + 4 <= iLength))
            {
                iValue = BitConverter.ToInt32(abData, iOffset);
                iOffset += 4;
                return true;
            }
            iValue = 0;
            return false;
        }

        public bool UnsignedIntegerGet(out uint uiValue)
        {
            if (Align(4) && (iOffset + 4 <= iLength))
            {
                uiValue = BitConverter.ToUInt32(abData, iOffset);
                iOffset += 4;
                return true;
            }
            uiValue = 0;
            return false;
        }

        public bool DoubleGet(out double dValue)
        {
            if (Align(8) && (iOffset + 8 <= iLength))
            {
                dValue = BitConverter.ToDouble(abData, iOffset);
                iOffset += 8;
                return true;
            }
            dValue = Double.NaN; return false;
        }

        public bool StringGet(out string sValue)
        {
            if (Align(1))
            {
                if (iOffset < iLength)
                {
                    int iOld = iOffset;

                    while (iOffset < iLength && abData[iOffset] != 0) iOffset++;

                    // If no zero byte comes before the end, the read fails and the cursor stays at
                    // the end. A zero byte right at the cursor yields an empty string and
                    // succeeds.
                    if (iOffset < iLength)
                    {
                        sValue = System.Text.Encoding.Default.GetString(abData, iOld, iOffset - iOld);
                        iOffset++;
                        return true;
                    }
                }
            }
            sValue = "";
            return false;
        }
    }
}
