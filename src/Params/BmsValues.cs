/*
 * Holds a table of Count rows by Len 16-bit words, filled row by row from flat word arrays. It
 * reads an entry back as a 32-bit float built from two adjacent words, or as the low or high byte
 * of one word. Reads outside the table return 0 instead of throwing.
 */
namespace ALVOTOR.Params
{
    public class BmsValues
    {
        public short Index;
        public short Count;
        public short Len;
        public ushort[,] Value;

        public BmsValues(short Index, short Count, short Len)
        {
            this.Index = Index;
            this.Count = Count;
            this.Len = Len;
            Value = new ushort[Count, Len];
        }

        /// <summary>
        /// Only whole rows are copied: with Len 4 and 10 words, rows startIndex and startIndex+1
        /// are filled and the last 2 words dropped. startIndex plus the row count must not exceed
        /// Count, or the array index throws.
        /// </summary>
        public void AddData(int startIndex, ushort[] data)
        {
            int count = data.Length / Len;

            for (int i = 0; i < count; i++)
                for (int j = 0; j < Len; j++)
                    Value[startIndex + i, j] = data[i * Len + j];
        }

        public float GetFloat(uint index, ushort shift)
        {
            if ((index >= Count) || (shift + 1 >= Len))
                return 0;

            // The word at shift is the low half and shift+1 the high half, which is why shift+1
            // must be below Len.
            Value_ val = new Value_(((uint)Value[index, shift + 1] << 16) + Value[index, shift]);

            return val.Flt;
        }

        public byte GetByte1(uint index, ushort shift)
        {
            if ((index >= Count) || (shift >= Len))
                return 0;

            // For the word 0x1234, GetByte1 returns 0x34 and GetByte2 returns 0x12.
            return (byte)(Value[index, shift] & 0xff);
        }

        public byte GetByte2(uint index, ushort shift)
        {
            if ((index >= Count) || (shift >= Len))
                return 0;

            return (byte)(Value[index, shift] >> 8);
        }

    }
}
