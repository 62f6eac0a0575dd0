/*
 * Sharp7 constants grouped by target: an S7 data-block area code and word lengths, then
 * word-length codes for drive and NCK access. The drive and NCK groups each carry a tag struct
 * whose fields address one item to transfer. S7Consts.S7WLByte is defined through S7DrvConsts, so
 * the two always share a value, and the NCK byte code is given the same value.
 */
namespace Sharp7
{
    public static class S7Consts
    {
        // Area ID
        public const int S7AreaDB = 0x84;
        // Word Lengths (the byte length is the one S7DrvConsts holds)
        public const int S7WLByte = S7DrvConsts.S7WLByte;
    }

    public static class S7DrvConsts
    {
        // Word Lengths
        public const int S7WLByte = 0x02;
        public const int S7WLWord = 0x04;
        public const int S7WLInt = 0x5;
        public const int S7WLDWord = 0x06;
        public const int S7WLDInt = 0x07;
        public const int S7WLReal = 0x08;

        /// <summary>
        /// Addresses one drive item by DO and parameter number, plus a start, an element count and
        /// a word-length code from the constants above.
        /// </summary>
        public struct S7DrvTag
        {
            public int DONumber;
            public int ParameterNumber;
            public int Start;
            public int Elements;
            public int WordLen;
        }
    }

    public static class S7NckConsts
    {
        // Word Lengths
        public const int S7WLBit = 0x01;
        public const int S7WLByte = 0x02;
        public const int S7WLChar = 0x03;
        public const int S7WLWord = 0x04;
        public const int S7WLInt = 0x05;
        public const int S7WLDWord = 0x06;
        public const int S7WLDInt = 0x07;
        public const int S7WLDouble = 0x1A;
        public const int S7WLString = 0x1B;

        /// <summary>
        /// Like the drive tag, but the item is located by NCK area, unit and module before the
        /// parameter number.
        /// </summary>
        public struct S7NckTag
        {
            public int NckArea;
            public int NckUnit;
            public int NckModule;
            public int ParameterNumber;
            public int Start;
            public int Elements;
            public int WordLen;
        }
    }
}
