/*
 * Records a data-log layout from its three arguments and derives itemSize from the element type: 1
 * for INT16, 2 for INT32, FLOAT32 and VALUE.
 */
namespace ALVOTOR.Params
{
    public class DlogDef
    {
        public int Length, Count;
        public int itemSize;
        public DLOG_TYPE type;

        public DlogDef(int Length, int Count, DLOG_TYPE type)
        {
            this.Length = Length;
            this.Count = Count;
            this.type = type;

            // Any other DLOG_TYPE value leaves itemSize at 0.
            switch (type)
            {
                case DLOG_TYPE.INT16:
                    itemSize = 1;
                    break;
                case DLOG_TYPE.INT32:
                    itemSize = 2;
                    break;
                case DLOG_TYPE.FLOAT32:
                    itemSize = 2;
                    break;
                case DLOG_TYPE.VALUE:
                    itemSize = 2;
                    break;
            }
        }
    }
}
