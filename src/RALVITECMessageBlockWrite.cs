/*
 * Builds a binary message by appending values to a growing byte buffer: each setter asks Size to
 * align the write position and make room, then copies the value in and advances the offset. Length
 * may set the first capacity, but only before the first write. Bytes returns the written part once
 * all values are appended.
 */
using System;
using System.Text;
using System.IO;

namespace RALVITEC
{
    public class RALVITECMessageBlockWrite
    {

        /// <summary>
        /// Allocated lazily on the first write; null until then.
        /// </summary>
        protected byte[] abData;

        /// <summary>
        /// Capacity of abData, or the requested first capacity while abData is still null.
        /// </summary>
        protected int iLength;

        /// <summary>
        /// Next write position; after each setter it is the count of bytes written so far.
        /// </summary>
        protected int iOffset;

        public RALVITECMessageBlockWrite(int _iLength = 0)
        {
            iLength = _iLength;
            iOffset = 0;
            abData = null;
        }

        /// <summary>
        /// Ignored once a write has allocated the buffer.
        /// </summary>
        public void Length(int _iLength)
        {
            if (abData == null)
            {
                iLength = _iLength;
            }
        }

        /// <summary>
        /// Pads the offset up to a multiple of iAligment, then grows the buffer if the value will
        /// not fit, keeping bytes already written. Example: offset 14, 8 bytes at alignment 8 gives
        /// 2 pad bytes; with capacity 16, 14+2+8=24 does not fit, so capacity becomes
        /// 16+((8+2+256)/256)*256 = 272 and the offset moves to 16. Returns false only when no new
        /// buffer results, and callers then write nothing.
        /// </summary>
        private bool Size(int iBytesNeeded, int iAligment)
        {
            if (abData != null)
            {
                int iAddOffset;
                if (0 != (iOffset % iAligment))
                {
                    iAddOffset = iAligment - (iOffset % iAligment);
                }
                else
                {
                    iAddOffset = 0;
                }

                if (iOffset + iAddOffset + iBytesNeeded <= iLength)
                {
                    iOffset += iAddOffset;
                    return true;
                }
                else
                {
                    // Adds whole 256-byte blocks, always at least one, to the current capacity.
                    iBytesNeeded = iLength + (((iBytesNeeded + iAddOffset + 256) / 256) * 256);
                    byte[] abNewData = new byte[iBytesNeeded];
                    if (abNewData != null)
                    {
                        // Only the first iOffset bytes are copied; the skipped pad bytes stay zero
                        // in the new array.
                        System.Buffer.BlockCopy(abData, 0, abNewData, 0, iOffset);
                        abData = abNewData;
                        iLength = iBytesNeeded;
                        iOffset += iAddOffset;
                        return true;
                    }
                    return false;
                }
            }
            else if (iBytesNeeded <= iLength)
            {
                abData = new byte[iLength];
                iOffset = 0;
                return abData != null;
            }
            else
            {
                // Example: requested capacity 0 and a 4-byte value give 0+((4+256)/256)*256 = 256.
                iLength += ((iBytesNeeded + 256) / 256) * 256;
                abData = new byte[iLength];
                iOffset = 0;
                return abData != null;
            }
        }

        // Boolean
        public void BooleanSet(bool Value)
        {
            if (Size(1, 1))
            {
                // BitConverter yields one byte for a bool, 1 or 0.
                byte[] abValue = BitConverter.GetBytes(Value);
                System.Buffer.BlockCopy(abValue, 0, abData, iOffset, 1);
                iOffset += 1;
            }
        }

        public void ByteSet(byte ucValue)
        {
            if (Size(1, 1))
            {
                abData[iOffset] = ucValue;
                iOffset += 1;
            }
        }

        public void IntegerSet(int Value)
        {
            if (Size(4, 4))
            {
                // Bytes come in the machine's byte order from BitConverter.
                byte[] abValue = BitConverter.GetBytes(Value);
                System.Buffer.BlockCopy(abValue, 0, abData, iOffset, 4);
                iOffset += 4;
            }
        }

        public void UnsignedIntegerSet(UInt32 Value)
        {
            if (Size(4, 4))
            {
                byte[] abValue = BitConverter.GetBytes(Value);
                System.Buffer.BlockCopy(abValue, 0, abData, iOffset, 4);
                iOffset += 4;
            }
        }

        public void DoubleSet(double Value)
        {
            if (Size(8, 8))
            {
                byte[] abValue = BitConverter.GetBytes(Value);
                System.Buffer.BlockCopy(abValue, 0, abData, iOffset, 8);
                iOffset += 8;
            }
        }

        /// <summary>
        /// Writes the text in Encoding.Default followed by one zero byte as terminator; Size
        /// reserves room for both.
        /// </summary>
        public void StringSet(string Value)
        {
            byte[] abValue = Encoding.Default.GetBytes(Value);
            if (Size(abValue.Length + 1, 1))
            {
                System.Buffer.BlockCopy(abValue, 0, abData, iOffset, abValue.Length);
                iOffset += abValue.Length;
                abData[iOffset] = 0;
                iOffset++;
            }
        }

        /// <summary>
        /// Eight bytes: day, month, year low byte, year high byte, hour, minute, second, then 0;
        /// e.g. year 2020 (0x07E4) gives E4 then 07. DateTime.MinValue is written as eight zero
        /// bytes.
        /// </summary>
        public void DateTimeSet(DateTime Value)
        {

            if (Size(8, 8))
            {
                if (Value != DateTime.MinValue)
                {
                    abData[iOffset++] = (byte)Value.Day;
                    abData[iOffset++] = (byte)Value.Month;
                    abData[iOffset++] = (byte)(Value.Year & 0xff);
                    abData[iOffset++] = (byte)((Value.Year >> 8) & 0xff);
                    abData[iOffset++] = (byte)Value.Hour;
                    abData[iOffset++] = (byte)Value.Minute;
                    abData[iOffset++] = (byte)Value.Second;
                    abData[iOffset++] = 0;
                }
                else
                {
                    System.Array.Clear(abData, iOffset, 8);
                    iOffset += 8;
                }

            }
        }

        /// <summary>
        /// Writes a 4-byte length prefix, then the stream's content read from position 0; an empty
        /// stream writes nothing, not even the prefix. The first Size call reserves room for the
        /// prefix and data together, so the prefix's own Size call does not need to grow the
        /// buffer.
        /// </summary>
        public void StreamSet(Stream Value)
        {
            int iLength = (int)Value.Length;
            if (iLength > 0 && Size(4 + iLength, 4))
            {
                UnsignedIntegerSet((uint)iLength);
                Value.Position = 0;
                Value.Read(abData, iOffset, iLength);
                iOffset += iLength;
            }
        }

        /// <summary>
        /// Null when nothing has been written; returns the internal array itself if it is exactly
        /// full, otherwise a copy trimmed to iOffset bytes.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                if (abData != null && iOffset > 0)
                {
                    if (abData.Length == iOffset)
                    {
                        return abData;
                    }
                    else
                    {
                        byte[] abNewData = new byte[iOffset];
                        System.Buffer.BlockCopy(abData, 0, abNewData, 0, iOffset);
                        return abNewData;
                    }
                }
                return null;
            }
        }
    }
}
