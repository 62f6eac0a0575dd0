/*
 * Holds a fixed-length word buffer, filled at an offset, that reads back as a float from two
 * adjacent words or as the low or high byte of one word. Reads past the end return 0.
 */
namespace ALVOTOR.Params
{
    public class FpgaValues
    {
        public short Index;
        public ushort[] Value;

        public FpgaValues(short Index, short Len)
        {
            this.Index = Index;
            Value = new ushort[Len];
        }

        /// <summary>
        /// There is no bounds check; startIndex plus data.Length must not exceed the length given
        /// to the constructor.
        /// </summary>
        public void AddData(int startIndex, ushort[] data)
        {
            for (int i = 0; i < data.Length; i++)
                Value[startIndex + i] = data[i];
        }

        public float GetFloat(uint index)
        {
            // The float spans Value[index] as its low half and Value[index+1] as its high half, so
            // both must exist.
            if (index + 1 >= Value.Length)
                return 0;

            Value_ val = new Value_(((uint)Value[index + 1] << 16) + Value[index]);

            return val.Flt;
        }

        public byte GetByte1(uint index)
        {
            if (index >= Value.Length)
                return 0;

            return (byte)(Value[index] & 0xff);
        }

        public byte GetByte2(uint index)
        {
            if (index >= Value.Length)
                return 0;

            return (byte)(Value[index] >> 8);
        }
    }
}
